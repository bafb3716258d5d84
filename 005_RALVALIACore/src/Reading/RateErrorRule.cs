namespace RALVALIA.Core.Reading;

/// <summary>
/// Compares the session's delivered sample rate against its own nominal rate and reports the relative error once
/// per generation, after a settle period and a full measurement window.
/// </summary>
public sealed class RateErrorRule
{
    public const double SettleSeconds = 2.0;

    public const double WindowSeconds = 10.0;

    public const double Limit = 0.005;

    private ulong? _generation;

    private double? _firstHost;

    private (long Sample, double Host)? _windowStart;

    private long? _lastSample;

    private bool _reported;

    /// <summary>The relative rate error to report, or null.</summary>
    /// <param name="sampleTime">Signed stream time.</param>
    public double? Note(long sampleTime, double hostSeconds, double rate, ulong generation)
    {
        if (_generation != generation)
        {
            _firstHost = null;
            _windowStart = null;
            _lastSample = null;
            _reported = false;
            _generation = generation;
        }
        // A non-positive rate would make the error meaningless or divide by zero, so it is
        // ignored.
        if (rate <= 0 || _reported) return null;

        // Stream time going backward restarts the window measurement.
        if (_lastSample is { } last && sampleTime < last) _windowStart = null;
        _lastSample = sampleTime;

        if (_firstHost is not { } first) { _firstHost = hostSeconds; return null; }
        if (hostSeconds - first < SettleSeconds) return null;
        if (_windowStart is not { } start) { _windowStart = (sampleTime, hostSeconds); return null; }

        double elapsed = hostSeconds - start.Host;
        if (elapsed < WindowSeconds) return null;

        // Dimensionless against this session's nominal rate.
        double error = (sampleTime - start.Sample) / elapsed / rate - 1.0;
        _windowStart = (sampleTime, hostSeconds); // the window slides on report too
        if (Math.Abs(error) <= Limit) return null;
        _reported = true; // report once per generation
        return error;
    }
}
