/*
 * Two immutable records: one holds the settings for starting a presentation, the other the
 * services a view model depends on. Properties are init-only, so a variant is made with a
 * with-expression; only Plan must be set.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed record PresentRequest
{
    public required PresentPlan Plan { get; init; }
    public string DeckTitle { get; init; } = "";
    /// <summary>
    /// Defaults to -1, which is below any zero-based slide index.
    /// </summary>
    public int StartSlideIndex { get; init; } = -1;
    public PresentRoute Route { get; init; } = PresentRoute.Projector;
    public string? DisplayId { get; init; }
    public bool ShowAudienceWindow { get; init; } = true;
    public bool Rehearse { get; init; }
    public bool VoiceTurns { get; init; } = true;
    public bool RequirePrompter { get; init; }
    public bool AutomaticCues { get; init; } = true;
    public bool AudienceCaptions { get; init; }
    public bool HasActiveOutput { get; init; }
    public string PlanJson { get; init; }
}

public sealed record PresentViewModelOptions
{
    public TimeProvider Time { get; init; } = TimeProvider.System;
    /// <summary>
    /// By default the callback runs at once on the calling thread, with no dispatching.
    /// </summary>
    public Action<Action> Post { get; init; } = a => a();
    public Func<bool> MicrophoneAuthorized { get; init; } = () => true;
    /// <summary>
    /// Defaults to 300 milliseconds.
    /// </summary>
    public TimeSpan EngineAnswerWait { get; init; } = TimeSpan.FromMilliseconds(300);
    public ISlideLiveSessionHost? LiveSession { get; init; }
    public Func<bool> ReduceMotion { get; init; } = () => false;
    public Func<ColorValue?> LiveFocusColor { get; init; } = () => null;
}
