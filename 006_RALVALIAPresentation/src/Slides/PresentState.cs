/*
 * Holds one immutable snapshot of the presenting-mode view state as a sealed record with init-only
 * properties. A changed state is therefore a new instance, and two states compare equal when every
 * property matches. Text properties default to fixed strings rather than null, while optional
 * values use nullable types.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed record PresentState
{
    public LivePresentationSnapshot? Live { get; init; }
    public bool LivePending { get; init; }
    public bool ReduceMotion { get; init; }
    public bool LiveAutomationPaused { get; init; }
    public bool IsPresenting { get; init; }
    public bool IsRehearsing { get; init; }
    public int SlideIndex { get; init; }
    /// <summary>
    /// Starts as an empty string rather than null, so readers need no null check; the title below
    /// follows the same rule.
    /// </summary>
    public string SlideId { get; init; } = "";
    public string SlideTitle { get; init; } = "";
    public int VisibleNumber { get; init; }
    public int VisibleCount { get; init; }
    public int BuildStep { get; init; }
    public int BuildCount { get; init; }
    public bool BlackedOut { get; init; }
    public bool WhiteScreen { get; init; }
    public bool VoiceFollow { get; init; }
    /// <summary>
    /// Initial status text, kept until a new state sets another.
    /// </summary>
    public string VoiceStatus { get; init; } = "Voice turns ready · clicker always works";
    public string? NextTurnPhrase { get; init; }
    public bool NextTurnRequiresClick { get; init; }
    public int NextTurnWordsHeard { get; init; }
    public bool NextTurnMissed { get; init; }
    public bool EndConfirmation { get; init; }
    public bool EscapeArmed { get; init; }
    public bool ClickerPaused { get; init; }
    public string? Notice { get; init; }
    public string AudienceTarget { get; init; } = "RALVALIA Audience window";
    public bool PresenterFullScreen { get; init; }
    public bool CanShareSlides { get; init; }
    public bool ShareWindowUp { get; init; }
    public string? Hint { get; init; }
    public bool ScriptHidden { get; init; }
    public bool CueOverlayVisible { get; init; }
    public PresentCueItem? ActiveCue { get; init; }
    public bool KeyboardHelp { get; init; }
    public bool ShowRehearsalSummary { get; init; }
    /// <summary>
    /// Null until a start time is assigned; a default record carries no timestamp.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }
}
