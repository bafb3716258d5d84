using NAudio.Wave;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>
/// The microphone for engines that take 16 kHz mono only: captured frames are mixed down to one
/// channel, resampled linearly and handed on in blocks of <see cref="IAudioSource.BlockFrames"/>.
/// </summary>
public sealed class WasapiAudioSource : IAudioSource
{
    private readonly WasapiCapturePump _pump;
    private readonly float[] _block = new float[IAudioSource.BlockFrames];
    private int _filled;
    private double _position;
    private float _last;

    public WasapiAudioSource(string? deviceId)
    {
        _pump = new WasapiCapturePump(deviceId);
        _pump.Frames += OnFrames;
        _pump.Failed += exception => Failed?.Invoke(exception);
    }

    public event AudioBlockHandler? BlockReady;
    public event Action<Exception>? Failed;

    public void Start() => _pump.Start();

    public void Stop() => _pump.Stop();

    public void Dispose() => Stop();

    private void OnFrames(ReadOnlySpan<float> interleaved, WaveFormat format, long qpc)
    {
        int channels = format.Channels;
        int frames = interleaved.Length / channels;
        double step = (double)format.SampleRate / IAudioSource.SampleRate;
        // _position is the read point in this packet's frames; -1..0 interpolates from the last
        // frame of the previous packet.
        for (; _position < frames - 1; _position += step)
        {
            int at = (int)Math.Floor(_position);
            float left = at < 0 ? _last : Mono(interleaved, at, channels);
            float right = Mono(interleaved, at + 1, channels);
            _block[_filled++] = left + (right - left) * (float)(_position - at);
            if (_filled == _block.Length)
            {
                BlockReady?.Invoke(_block, AudioFormat.Mono16k, qpc);
                _filled = 0;
            }
        }
        if (frames > 0)
        {
            _last = Mono(interleaved, frames - 1, channels);
            _position -= frames;
        }
    }

    private static float Mono(ReadOnlySpan<float> interleaved, int frame, int channels)
    {
        float sum = 0;
        for (int channel = 0; channel < channels; channel++)
            sum += interleaved[frame * channels + channel];
        return sum / channels;
    }
}
