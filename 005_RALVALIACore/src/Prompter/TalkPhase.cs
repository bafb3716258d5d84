/*
 * Seven talk phases; Idle is the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum TalkPhase
{
    Idle,
    Countdown,
    Preparing,
    Scrolling,
    VoiceTracking,
    Paused,
    Finished,
}
