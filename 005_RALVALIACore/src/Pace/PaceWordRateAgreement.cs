namespace RALVALIA.Core.Pace;

/// <summary>
/// Whether a pace cue agrees with the point tier's remaining time: the gap between the target's remaining time and the
/// point's must lean the cue's way by at least the dead zone.
/// </summary>
public static class PaceWordRateAgreement
{
    /// <summary>
    /// With no usable <paramref name="pointRemaining"/> there is nothing to disagree with, so the cue is allowed.
    /// <paramref name="threshold"/> is the same dead zone the cue's own grading applied.
    /// </summary>
    public static bool Allows(PaceBandCue cue, double? pointRemaining, double targetRemaining, double threshold)
    {
        // A missing, infinite or negative point remaining counts as no evidence, so the cue
        // stands.
        if (pointRemaining is not double pointRemainingSeconds || !double.IsFinite(pointRemainingSeconds) || pointRemainingSeconds < 0)
        {
            return true;
        }

        if (!double.IsFinite(targetRemaining) || !double.IsFinite(threshold) || threshold < 0)
        {
            // Unlike a missing point, a broken target remaining or threshold blocks the cue.
            return false;
        }

        // Example: target remaining 300, point remaining 270 gives a gap of 30, allowing an ahead
        // cue when the threshold is 18.
        var gap = targetRemaining - pointRemainingSeconds;
        if (!double.IsFinite(gap)) return false;
        // A gap inside the dead zone allows neither direction.
        return cue.Ahead ? gap >= threshold : gap <= -threshold;
    }
}
