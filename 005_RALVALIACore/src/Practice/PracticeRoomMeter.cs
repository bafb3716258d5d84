namespace RALVALIA.Core.Practice;

// The room level over the last second, in 0.1 s windows: the shell
// feeds PCM chunks in and reads the two numbers back.
public sealed class PracticeRoomMeter
{
    // Ingest and Read may run on different threads; one lock guards
    // the state.
    private readonly Lock _gate = new();

    private readonly Queue<double> _windows = new();
    private double _sum;
    private int _frames;
    private int _rate;

    // Fold one chunk in. A rate change re-arms the windows; a torn
    // frame or an empty format contribute nothing.
    public void Ingest(ReadOnlySpan<float> samples, RALVALIA.Engine.AudioFormat format)
    {
        if (format.Channels <= 0 || format.SampleRate <= 0)
        {
            return;
        }
        using var scope = _gate.EnterScope();
        // Windows from the old rate would measure a different span, so all history is dropped and
        // a partial window restarts.
        if (_rate != format.SampleRate)
        {
            _windows.Clear();
            _sum = 0;
            _frames = 0;
            _rate = format.SampleRate;
        }
        // One window is a tenth of a second of frames, at least one frame; at 48000 Hz that is
        // 4800 frames.
        var frames = Math.Max(1, format.SampleRate / 10);
        // A trailing partial frame is skipped rather than read past the end of the span.
        for (var index = 0; index + format.Channels <= samples.Length; index += format.Channels)
        {
            double mono = 0;
            for (var channel = 0; channel < format.Channels; channel++)
            {
                mono += samples[index + channel];
            }
            mono /= format.Channels;
            _sum += mono * mono;
            if (++_frames >= frames)
            {
                // Mean power in decibels; the 1e-20 floor turns silence into -200 dB instead of
                // negative infinity.
                _windows.Enqueue(10 * Math.Log10(Math.Max(_sum / _frames, 1e-20)));
                // Ten 0.1 s windows keep the last second.
                while (_windows.Count > 10)
                {
                    _windows.Dequeue();
                }
                _sum = 0;
                _frames = 0;
            }
        }
    }

    // The two numbers, or nulls until a window closes: the
    // 10th-percentile floor and the room now.
    public (double? NoiseFloor, double? RoomNow) Read()
    {
        using var scope = _gate.EnterScope();
        if (_windows.Count == 0)
        {
            return (null, null);
        }
        var sorted = _windows.Order().ToArray();
        // With ten windows the floor index is floor(0.9) = 0, the quietest window; the room now is
        // the newest window.
        return (sorted[(int)Math.Floor(0.1 * (sorted.Length - 1))], _windows.Last());
    }
}
