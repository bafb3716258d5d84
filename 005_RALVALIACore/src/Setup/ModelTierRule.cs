namespace RALVALIA.Core.Setup;

/// <summary>
/// The device tier rule: the standard model while it keeps up; the light model when Automatic
/// finds the standard one behind and the light one present; a warning at most, on the standard
/// model again, when even the light one cannot keep up. Speeds are measured multiples of real time.
/// </summary>
public static class ModelTierRule
{
    /// <summary>Below this a model falls behind the voice.</summary>
    public const double BehindSpeed = 1.0;

    /// <summary>Below this a model keeps up with little to spare.</summary>
    public const double TightSpeed = 1.5;

    /// <summary>Only Automatic may be switched under the reader, and only where it may use the light model.</summary>
    public static bool StepDownAllowed(ModelTierPreference preference, bool automaticMayUseLight) =>
        preference is ModelTierPreference.Automatic && automaticMayUseLight;

    public static ModelTierDecision DecideFromBench(ModelTierPreference preference, double? standardSpeed,
        double? lightSpeed, bool lightPresent, bool runtimeStepDown, bool automaticMayUseLight)
    {
        var standard = new ModelTierDecision(ModelTier.Standard, Warning(standardSpeed), null);
        if (preference is ModelTierPreference.Standard) return standard with { Reason = "chosen in Settings" };
        if (preference is ModelTierPreference.Light)
            return lightPresent
                ? new(ModelTier.Light, Warning(lightSpeed), "chosen in Settings")
                : standard with { Reason = "the light model is not on this PC yet", NeedsLightModel = true };

        var behind = runtimeStepDown || standardSpeed is < BehindSpeed;
        if (!behind || !automaticMayUseLight) return standard with { Reason = behind ? "the standard model is behind" : null };
        if (!lightPresent) return standard with { Reason = "the standard model is behind", NeedsLightModel = true };
        return lightSpeed is < BehindSpeed
            ? standard with { Warning = ModelTierWarning.TooSlow, Reason = "even the light model is behind" }
            : new(ModelTier.Light, Warning(lightSpeed), "the standard model is behind");
    }

    private static ModelTierWarning Warning(double? speed) => speed switch
    {
        < BehindSpeed => ModelTierWarning.TooSlow,
        < TightSpeed => ModelTierWarning.Tight,
        _ => ModelTierWarning.None,
    };
}
