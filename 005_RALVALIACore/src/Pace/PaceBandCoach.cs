namespace RALVALIA.Core.Pace;

/// <summary>One band instruction: which way the reading is off the target, and the band's edges in rounded seconds.</summary>
public sealed record PaceBandCue(double T, bool Ahead, long LowerSeconds, long UpperSeconds);

/// <summary>
/// The coaching policy, apart from time and audio: where the estimated finish band stands against the target, and whether
/// the presenter should hear about it. A band that holds the target, or misses it by less than the dead zone, is on time;
/// a band wholly before or after the target is announced, unless it repeats the last instruction too soon or too closely.
/// </summary>
public sealed class PaceBandCoach
{
    /// <summary>The floor of the threshold, in seconds.</summary>
    public const double MinimumThreshold = 10;

    /// <summary>The share of the target a missed band edge must reach before it is reported.</summary>
    public const double ThresholdFraction = 0.03;

    /// <summary>The smallest interval between two announced cues, in seconds.</summary>
    public const double MinimumGap = 60;

    /// <summary>How far the band must move before a cue in the same direction is announced again.</summary>
    public const double Move = 10;

    /// <summary>Band edges are rounded to multiples of this before they are spoken.</summary>
    public const double Rounding = 5;

    /// <param name="target">The requested duration, in seconds.</param>
    public PaceBandCoach(double target) => Target = target;

    /// <summary>The requested duration, in seconds.</summary>
    public double Target { get; }

    /// <summary>What was last announced: the time of the cue, and the signed band edge it named.</summary>
    public (double T, long Delta)? Last { get; private set; }

    /// <summary>Whether the last look found the band holding the target within the dead zone.</summary>
    public bool OnTime { get; private set; }

    /// <summary>The dead zone: a drift smaller than this many seconds is not reported.</summary>
    public double Threshold => System.Math.Max(MinimumThreshold, ThresholdFraction * Target);

    /// <summary>An independent copy, for a look at a projected time that must not disturb what was announced.</summary>
    public PaceBandCoach Clone() => new(Target) { Last = Last, OnTime = OnTime };

    /// <summary>
    /// Grades the band at <paramref name="t"/> against the target and returns the cue to announce, or <c>null</c> when
    /// there is nothing to say. A target outside [1, 14400] seconds or an unusable band gives no cue.
    /// </summary>
    /// <param name="t">The time of this look.</param>
    /// <param name="elapsed">Seconds elapsed in the reading.</param>
    /// <param name="p50Remaining">The earlier band mark's remaining seconds.</param>
    /// <param name="p90Remaining">The later band mark's remaining seconds.</param>
    public PaceBandCue? Step(double t, double elapsed, double? p50Remaining, double? p90Remaining)
    {
        // The pattern checks also bind the two remainings; IsUsableBand has already ruled out
        // null, so they only unwrap here.
        if (!double.IsFinite(t) || t < 0 || !double.IsFinite(Target) || Target < 1 || Target > 14400
            || !IsUsableBand(elapsed, p50Remaining, p90Remaining) || p50Remaining is not double a || p90Remaining is not double b)
        {
            return null;
        }

        // A look at a time before the last announcement cannot replace it.
        if (Last is { } last && t < last.T)
        {
            return null;
        }

        // The marks are not assumed ordered: whichever remaining is smaller gives the early edge.
        // Example: elapsed 100, a 250, b 200 gives a band of 300 to 350.
        var lower = elapsed + System.Math.Min(a, b);
        var upper = elapsed + System.Math.Max(a, b);

        // Ahead means the late edge still finishes before the target; a band touching the target
        // at either edge falls through to on time.
        var ahead = Target > upper;
        double breachedEdge;
        double otherEdge;
        if (ahead)
        {
            // The whole band finishes before the target.
            breachedEdge = Target - upper;
            // Example: target 600, band 500 to 540 gives a breached edge of 60 and an other edge
            // of 100.
            otherEdge = Target - lower;
        }
        else if (Target < lower)
        {
            // The whole band finishes after the target.
            breachedEdge = lower - Target;
            // The breached edge is always the edge nearer the target, so it never exceeds the
            // other edge.
            otherEdge = upper - Target;
        }
        else
        {
            // Marking on time lets a later cue in the old direction be announced even if the band
            // barely moved.
            OnTime = true;
            return null;
        }

        // Both edges are rounded once, and the band must still be a band afterwards.
        if (RoundedEdge(breachedEdge) is not { } roundedLower
            || RoundedEdge(otherEdge) is not { } roundedUpper
            || roundedUpper <= roundedLower)
        {
            // Two edges close enough to round to the same multiple of 5 give no cue, and neither
            // does an edge that overflows a long.
            return null;
        }

        // Guards against a drift inside the dead zone, or a cue that would name zero.
        var bandDelta = ahead ? roundedLower : -roundedLower;
        // The dead zone is judged on the unrounded edge. Example: target 600 gives a threshold of
        // max(10, 18) = 18, so a breach of 15 stays silent.
        if (breachedEdge < Threshold || bandDelta == 0)
        {
            OnTime = true;
            return null;
        }

        // And against one that repeats the last instruction too soon, or with the band barely moved in the same direction.
        if (Last is { } prior
            && (t - prior.T < MinimumGap
                || (!OnTime && ahead == prior.Delta > 0 && System.Math.Abs(bandDelta - prior.Delta) < Move)))
        {
            // A suppressed repeat leaves Last and OnTime untouched, so the gap is measured from
            // the last announced cue.
            return null;
        }

        // The sign of the stored delta records the direction: positive for ahead, negative for
        // behind.
        Last = (t, bandDelta);
        OnTime = false;
        return new PaceBandCue(t, ahead, roundedLower, roundedUpper);
    }

    /// <summary>
    /// Whether there is a band to grade: <paramref name="elapsed"/> and both remainings are finite and non-negative, and
    /// elapsed plus the later remaining stays well inside what the edge arithmetic can hold.
    /// </summary>
    public static bool IsUsableBand(double elapsed, double? p50Remaining, double? p90Remaining)
    {
        if (!double.IsFinite(elapsed) || elapsed < 0) return false;
        if (p50Remaining is not double a || !double.IsFinite(a) || a < 0) return false;
        if (p90Remaining is not double b || !double.IsFinite(b) || b < 0) return false;

        var latest = elapsed + System.Math.Max(a, b);
        // Half of long.MaxValue leaves room for the target subtraction and the rounding before the
        // cast.
        return double.IsFinite(latest) && latest <= long.MaxValue / 2;
    }

    /// <summary>Half away from zero, to the nearest multiple of <see cref="Rounding"/> — <c>null</c> when it overflows.</summary>
    private static long? RoundedEdge(double seconds)
    {
        var rounded = System.Math.Round(seconds / Rounding, System.MidpointRounding.AwayFromZero) * Rounding;
        // The upper bound is strict because long.MaxValue as a double rounds up past the largest
        // long.
        return double.IsFinite(rounded) && rounded >= long.MinValue && rounded < long.MaxValue ? (long)rounded : null;
    }
}
