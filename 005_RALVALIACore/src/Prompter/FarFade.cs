using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// The far text's fade durations: 200ms ordinarily and 400ms for a lingering
/// hide. This is the one place they live.
/// </summary>
public static class FarFade
{
    /// <summary>
    /// Both hide durations live here; FarPresentation.FadeSeconds repeats the ordinary value and
    /// has to be kept equal to it.
    /// </summary>
    public const double TodaySeconds = 0.2;
    public const double LingerSeconds = 0.4;

    /// <summary>
    /// The fade for a hide: the lingering duration when the continuation
    /// landed or lingered out, the ordinary duration for every other reason
    /// and for a hide with no reason.
    /// </summary>
    public static double Seconds(FarHideReason? reason) =>
        reason is FarHideReason.ContinuationLanded or FarHideReason.LingeredOut
            ? LingerSeconds
            : TodaySeconds;
}
