using RALVALIA.Core.Prompter;

#pragma warning disable CS8632 // Nullable annotations are used without a nullable context.

namespace RALVALIA.Core.Pace;

// The stage pace wing: one selection rule for which surface draws the pace cue.
public static class StagePaceWing
{
    // M9 owns the wing while its pacing is on, legacy keeps it otherwise, and
    // neither shows a band without a cue present.
    public static StagePaceWingChoice Choice(bool kitM9On, bool tracking, bool holding, bool kitM9HasCue, bool legacyHasCue)
    {
        // Nothing draws while tracking is off or a hold is in place, whatever cue either surface
        // has.
        if (!tracking || holding)
        {
            return StagePaceWingChoice.None;
        }

        if (kitM9On)
        {
            // While M9 pacing is on, the legacy cue is never shown, even if M9 has no cue.
            return kitM9HasCue ? StagePaceWingChoice.KitM9 : StagePaceWingChoice.None;
        }

        return legacyHasCue ? StagePaceWingChoice.Legacy : StagePaceWingChoice.None;
    }

    // The armed eta wording: the estimate itself, and otherwise a target waiting to arm.
    public static string ArmedText(string? etaText, double? targetSeconds) =>
        targetSeconds is { } seconds ? etaText ?? PaceCopy.Armed(seconds) : etaText!;

    // The armed estimate's wording: the p50, then the p90 as the bound it is.
    public static string EtaText(PaceEta? eta) =>
        eta is { } value ? ClockText(value.P50Remaining) + " ≤" + ClockText(value.P90Remaining) : "—";

    // A second count as minutes:seconds, clamped at zero.
    public static string ClockText(double seconds)
    {
        // Truncates then clamps: -3 s shows "0:00", 125.9 s shows "2:05"; the upper clamp keeps
        // the cast inside long.
        var total = double.IsFinite(seconds) ? (long)Math.Max(0, Math.Min(Math.Truncate(seconds), 4.611686018427388e18)) : 0;
        return FormattableString.Invariant($"{total / 60}:{total % 60:D2}");
    }
}

// The estimated time remaining: the median and the 90th percentile.
public sealed record PaceEta(double P50Remaining, double P90Remaining);

// An estimate source that never has an estimate.
public sealed class NoPaceEta : IPaceEtaSource
{
    public PaceEta? Current => null;
}

// The reading eta's own state rule. It shows only while the wing is on or a target is armed,
// voice tracking runs, and words of the script remain ahead of the visible one.
public static class PaceWingRules
{
    /// <summary>
    /// scriptWordCount &gt; visibleWordIndex hides the island once the last word is visible, e.g.
    /// 300 words with index 299 still shows.
    /// </summary>
    public static bool EtaIslandShows(bool etaWingOn, double? armedTarget, TalkPhase phase, int scriptWordCount, int visibleWordIndex) =>
        (etaWingOn || armedTarget != null) && phase == TalkPhase.VoiceTracking && scriptWordCount > visibleWordIndex;

    // The reading eta's describe text: the armed estimate, or the armed target waiting.
    public static string EtaIslandText(PaceEta? eta, double? armedTarget) => StagePaceWing.ArmedText(eta == null ? null : StagePaceWing.EtaText(eta), armedTarget) ?? StagePaceWing.EtaText(eta);
}
