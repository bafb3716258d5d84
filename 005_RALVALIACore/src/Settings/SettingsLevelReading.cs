namespace RALVALIA.Core.Settings;

/// <summary>
/// What the level meter measured over its window, converted.
///
/// Kept off the window (and off the capture, and free of WPF) so the two
/// cases that have to read differently—a real window where every sample
/// clipped, and one with no signal at all—can be driven without either.
/// </summary>
public sealed record SettingsLevelReading(
    double WindowSeconds,
    double RmsDbfs,
    double FloorDbfs,
    double? SpeechDbfs,
    double ClippedFraction,
    double DigitalSilenceSeconds);
