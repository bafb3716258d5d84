namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>
/// Captured float frames to the movie's 16-bit mono PCM: channels mixed down, the rate changed by
/// linear interpolation that carries its position across blocks.
/// </summary>
internal sealed class PcmConverter(int inputRate, int channels, int outputRate)
{
    private readonly double _step = (double)inputRate / outputRate;
    private double _position;
    private float _last;

    public int MaxOutputFrames(int inputFrames) => (int)Math.Ceiling((inputFrames + 1) / _step) + 1;

    public int Convert(ReadOnlySpan<float> interleaved, Span<short> output)
    {
        int frames = interleaved.Length / channels, written = 0;
        // -1..0 interpolates from the last frame of the previous block.
        for (; _position < frames - 1 && written < output.Length; _position += _step)
        {
            int at = (int)Math.Floor(_position);
            float left = at < 0 ? _last : Mono(interleaved, at);
            float right = Mono(interleaved, at + 1);
            float sample = left + (right - left) * (float)(_position - at);
            output[written++] = (short)Math.Clamp(sample * 32767f, short.MinValue, short.MaxValue);
        }
        if (frames > 0)
        {
            _last = Mono(interleaved, frames - 1);
            _position -= frames;
        }
        return written;
    }

    private float Mono(ReadOnlySpan<float> interleaved, int frame)
    {
        float sum = 0;
        for (int channel = 0; channel < channels; channel++)
            sum += interleaved[frame * channels + channel];
        return sum / channels;
    }
}
