using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>
/// Shared capture of one Windows endpoint (the default communications input when no id is given),
/// handing each captured packet on as interleaved float frames in the device's own format.
/// </summary>
internal sealed class WasapiCapturePump(string? deviceId)
{
    private WasapiCapture? _capture;

    public event Action<ReadOnlySpan<float>, WaveFormat, long>? Frames;
    public event Action<Exception>? Failed;

    public WaveFormat? Format => _capture?.WaveFormat;

    public string Start()
    {
        if (_capture is not null) return _capture.WaveFormat.ToString();
        using var devices = new MMDeviceEnumerator();
        MMDevice device = deviceId is null
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : devices.GetDevice(deviceId);
        var capture = new WasapiCapture(device);
        capture.DataAvailable += (_, e) => OnData(capture.WaveFormat, e.Buffer, e.BytesRecorded);
        capture.RecordingStopped += (_, e) => { if (e.Exception is not null) Failed?.Invoke(e.Exception); };
        _capture = capture;
        capture.StartRecording();
        return $"{device.FriendlyName}, {capture.WaveFormat}";
    }

    public void Stop()
    {
        var capture = _capture;
        _capture = null;
        if (capture is null) return;
        capture.StopRecording();
        capture.Dispose();
    }

    private void OnData(WaveFormat format, byte[] buffer, int bytes)
    {
        long qpc = System.Diagnostics.Stopwatch.GetTimestamp();
        if (format.Encoding == WaveFormatEncoding.IeeeFloat
            || format is WaveFormatExtensible { SubFormat: var sub } && sub == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)
        {
            Frames?.Invoke(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, bytes)), format, qpc);
            return;
        }
        // Otherwise 16-bit PCM, the only other shared-mode format Windows hands out.
        var samples = new float[bytes / 2];
        for (int index = 0; index < samples.Length; index++)
            samples[index] = BitConverter.ToInt16(buffer, index * 2) / 32768f;
        Frames?.Invoke(samples, format, qpc);
    }
}
