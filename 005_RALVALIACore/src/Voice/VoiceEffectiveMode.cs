namespace RALVALIA.Core.Voice;

/// <summary>
/// Resolves the effective voice gate mode from the launch argument, the saved
/// setting and the learning counts. Pure: it writes nothing and touches no
/// state.
/// </summary>
public static class VoiceEffectiveMode
{
    /// <summary>
    /// Whether enough talks on enough distinct days have been counted.
    /// </summary>
    public static bool IsReady(int countedTalks, int distinctDays,
        int minTalks, int minDays) =>
        countedTalks >= minTalks && distinctDays >= minDays;

    /// <summary>
    /// A launch argument wins; otherwise the setting decides, and Automatic
    /// follows readiness.
    /// </summary>
    public static VoiceSnapshot Resolve(
        VoiceGateMode? argument,
        VoiceRecognitionSetting setting,
        int countedTalks, int distinctDays,
        int minTalks = 5, int minDays = 2,
        bool reading = false,
        bool floorHoldsAutomatic = false, bool onHeldByFloor = true,
        bool hasVoice = false)
    {
        // Computed even when the launch argument wins, so the snapshot still reports readiness.
        var ready = IsReady(countedTalks, distinctDays, minTalks, minDays);
        VoiceGateMode mode;
        VoiceModeSource source;
        // A launch argument overrides both the saved setting and the floor.
        if (argument is { } held)
        {
            mode = held; source = VoiceModeSource.LaunchArgument;
        }
        else
        {
            switch (setting)
            {
                case VoiceRecognitionSetting.On:
                    // Held to automatic while the floor holds it.
                    mode = onHeldByFloor && floorHoldsAutomatic
                        ? VoiceGateMode.Shadow : VoiceGateMode.On;
                    source = VoiceModeSource.Setting;
                    break;
                case VoiceRecognitionSetting.Off:
                    mode = VoiceGateMode.Off; source = VoiceModeSource.Setting;
                    break;
                default:
                    // Automatic, gated on readiness.
                    mode = ready && !floorHoldsAutomatic
                        ? VoiceGateMode.On : VoiceGateMode.Shadow;
                    // Only this branch reports Rule; the home note depends on that source.
                    source = VoiceModeSource.Rule;
                    break;
            }
        }
        // The reading flag is passed through, not folded into the mode.
        return new VoiceSnapshot(setting, mode, source, countedTalks, distinctDays,
            minTalks, minDays, ready, reading, hasVoice);
    }
}
