using RALVALIA.Engine;

namespace RALVALIA.Core.Setup;

/// <summary>
/// The first read's own input indicator, fed straight from the capture's raw blocks so it works
/// whether or not the prompter is open. It keeps the last seconds in 0.1 s blocks; a block is
/// voiced when it stands at least 6 dB over the quietest tenth of what is kept.
/// </summary>
public sealed class SetupInputMeter(TimeProvider clock) : IInputSignal
{
    public const double BlockSeconds = 0.1;

    /// <summary>How many blocks are kept: the longest window a caller asks about.</summary>
    private const int KeptBlocks = 30;

    /// <summary>How long after the last block the input still counts as arriving.</summary>
    public static readonly TimeSpan ArrivingWithin = TimeSpan.FromSeconds(0.5);

    private readonly Lock _gate = new();
    private readonly Queue<(double Db, bool AllZero)> _blocks = new();
    private double _sum;
    private int _frames, _zeros, _rate, _channels;
    private long _lastBlockAt = -1;

    public void Ingest(ReadOnlySpan<float> samples, AudioFormat format)
    {
        if (format.Channels <= 0 || format.SampleRate <= 0) return;
        using var scope = _gate.EnterScope();
        _lastBlockAt = clock.GetTimestamp();
        if (_rate != format.SampleRate || _channels != format.Channels)
        {
            // Blocks of another format measure another span, so they are dropped.
            _blocks.Clear();
            _sum = 0; _frames = 0; _zeros = 0;
            _rate = format.SampleRate;
            _channels = format.Channels;
        }
        var blockFrames = Math.Max(1, format.SampleRate / 10);
        for (var index = 0; index + format.Channels <= samples.Length; index += format.Channels)
        {
            double mono = 0;
            var zero = true;
            for (var channel = 0; channel < format.Channels; channel++)
            {
                var value = samples[index + channel];
                mono += value;
                if (value != 0) zero = false;
            }
            mono /= format.Channels;
            _sum += mono * mono;
            if (zero) _zeros++;
            if (++_frames < blockFrames) continue;
            _blocks.Enqueue((10 * Math.Log10(Math.Max(_sum / _frames, 1e-20)), _zeros == _frames));
            while (_blocks.Count > KeptBlocks) _blocks.Dequeue();
            _sum = 0; _frames = 0; _zeros = 0;
        }
    }

    public bool IsArriving()
    {
        using var scope = _gate.EnterScope();
        return _lastBlockAt >= 0 && clock.GetElapsedTime(_lastBlockAt) <= ArrivingWithin;
    }

    public double? VoicedShare(double lastSeconds, bool excludingZeroBlocks)
    {
        using var scope = _gate.EnterScope();
        if (_blocks.Count == 0) return null;
        var sorted = _blocks.Where(b => !b.AllZero).Select(b => b.Db).Order().ToArray();
        var floor = sorted.Length == 0 ? double.PositiveInfinity : sorted[(int)Math.Floor(0.1 * (sorted.Length - 1))];
        var count = Math.Clamp((int)Math.Round(lastSeconds / BlockSeconds), 1, KeptBlocks);
        var window = _blocks.Skip(Math.Max(0, _blocks.Count - count))
            .Where(b => !excludingZeroBlocks || !b.AllZero).ToArray();
        if (window.Length == 0) return null;
        return window.Count(b => !b.AllZero && b.Db >= floor + 6) / (double)window.Length;
    }

    public double DigitalSilenceSeconds()
    {
        using var scope = _gate.EnterScope();
        var run = 0;
        foreach (var block in _blocks) run = block.AllZero ? run + 1 : 0;
        return run * BlockSeconds;
    }
}
