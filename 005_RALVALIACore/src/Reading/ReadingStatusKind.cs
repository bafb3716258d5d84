/*
 * Twenty-three status kinds with Ready as the zero default. Inserting a member mid-list renumbers
 * every later one.
 */
namespace RALVALIA.Core.Reading;

public enum ReadingStatusKind
{
    Ready,
    Starting,
    Stopping,
    Listening,
    Scrolling,
    Waiting,
    CheckingAudio,
    Reconnecting,
    Interrupted,
    MicrophoneOff,
    UnableToStart,
    Paused,
    Done,
    DisplayIssue,
    LinesCovered,
    FindingPlace,
    InputKept,
    VoiceRevoked,
    NeedsPro,
    VoiceNotSetUp,
    CatchingUp,
    LightModel,
    Diagnostic,
}
