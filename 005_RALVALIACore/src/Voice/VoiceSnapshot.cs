/*
 * Holds the voice state as last read and copies every field except HasVoice into the
 * VoiceRecognitionInputs that the row model reads.
 */
namespace RALVALIA.Core.Voice;

/// <summary>
/// The voice state the hub last read.
/// </summary>
public sealed record VoiceSnapshot(
    VoiceRecognitionSetting Setting,
    VoiceGateMode Mode,
    VoiceModeSource Source,
    int CountedTalks,
    int DistinctDays,
    int MinTalks,
    int MinDays,
    bool IsReady,
    bool IsLocked,
    bool HasVoice)
{
    /// <summary>
    /// The lock is OR-ed, so passing lockedByHost true locks the inputs even when IsLocked is
    /// false, and passing false never clears a snapshot's lock.
    /// </summary>
    public VoiceRecognitionInputs ToInputs(bool lockedByHost = false) => new()
    {
        Setting = Setting,
        Mode = Mode,
        Source = Source,
        CountedTalks = CountedTalks,
        DistinctDays = DistinctDays,
        MinTalks = MinTalks,
        MinDays = MinDays,
        IsReady = IsReady,
        IsLocked = IsLocked || lockedByHost
    };
}
