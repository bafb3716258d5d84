namespace RALVALIA.Core.Reading;

/// <summary>REQ-RVW-023(d)'s shape settle window, as pure logic. After a device change the loop holds
/// until the shape has held one value for <see cref="QuietSeconds"/>, and never longer than
/// <see cref="MaximumSeconds"/>. Any change of shape, or a missing shape, restarts the quiet period.</summary>
public sealed class KeepTalkSettle(double startedAt)
{
    public enum Decision { Wait, Settled, TimedOut }

    public const double QuietSeconds = 0.2, PollSeconds = 0.05, MaximumSeconds = 2.0;

    private MicShape? _lastShape;
    private double? _heldSince;

    public Decision Note(MicShape? shape, double t)
    {
        // A shape counts as settled once the same non-null shape has been seen for 0.2 s, for
        // example first at 1.00 and again at 1.20.
        if (shape is { } s && s == _lastShape && _heldSince is { } held) { if (t - held >= QuietSeconds) return Decision.Settled; }
        else { _lastShape = shape; _heldSince = shape is null ? null : t; }
        // The 2 s limit is measured from the start of the window, not from the last shape change.
        return t - startedAt >= MaximumSeconds ? Decision.TimedOut : Decision.Wait;
    }
}
