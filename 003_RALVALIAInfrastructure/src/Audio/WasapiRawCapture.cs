using NAudio.Wave;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>
/// The microphone for the v1 engine, which converts for itself: captured packets are handed on
/// as they come, interleaved, at the device's own rate and channel count.
/// </summary>
public sealed class WasapiRawCapture : IAudioSource
{
    private readonly WasapiCapturePump _pump;
    private readonly string? _deviceId;

    public WasapiRawCapture(string? deviceId)
    {
        _deviceId = deviceId;
        _pump = new WasapiCapturePump(deviceId);
        _pump.Frames += (frames, format, qpc) =>
            BlockReady?.Invoke(frames, new AudioFormat(SampleRate: format.SampleRate, Channels: format.Channels), qpc);
        _pump.Failed += exception => Failed?.Invoke(exception);
    }

    public event AudioBlockHandler? BlockReady;
    public event Action<Exception>? Failed;
    /// <summary>The device and format that capture opened with.</summary>
    public event Action<string>? Opened;
    /// <summary>Anything about the capture worth a line in the log.</summary>
    public event Action<string>? Noted;

    public void Start()
    {
        if (_deviceId is null)
            Noted?.Invoke("no microphone chosen; the Windows default input is used");
        Opened?.Invoke(_pump.Start());
    }

    public void Stop() => _pump.Stop();

    public void Dispose() => Stop();
}
