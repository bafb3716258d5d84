using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>REQ-NAV-013 item 3: input level rules. Pure, for the unit tests.</summary>
public static class MicLevelRules
{
    /// <summary>What a page that found the control too low asks of it.</summary>
    public const float DefaultRaisedVolume = 0.75f;

    // One step down multiplies the level by LowerStep, never going below LowerFloor.
    public const float LowerStep = 0.70f, LowerFloor = 0.10f;

    /// <summary>Raise to at least the target, capped at 1. A page that could not find the control (null)
    /// is treated as zero.</summary>
    public static float RaisedVolume(float? current, float target) => Math.Min(1f, Math.Max(current ?? 0f, target));

    /// <summary>One step down from a live value, or absent at the floor.</summary>
    public static float? LoweredVolume(float? current, float step = LowerStep, float floor = LowerFloor) =>
        current is float c && c > floor + 1e-3f ? Math.Max(floor, Math.Min(c, c * step)) : null;

    /// <summary>Comparisons carry a little slack: the control value is a driver reading, and
    /// one-hundredths of it are rounding rather than a refusal.</summary>
    public static bool RaiseReached(float after, float target) => after >= target - 0.01f;
    /// <summary>
    /// A lowering counts only if the level really dropped by more than a thousandth.
    /// </summary>
    public static bool LowerReached(float before, float after) => after < before - 0.001f;
}
