/*
 * Builds the Done page's model record and its review-status message, then feeds engine events and
 * reading-session phases into a DoneWindowController. DoneReviewFeed parses review notices,
 * DoneReviewRouter hands each parsed review to the controller through a supplied post callback,
 * and DoneSessionWatch forwards every session phase change, starting with the current phase.
 */
namespace RALVALIA.Core.Done;

/// <summary>The page's words and tiles.</summary>
public sealed record DonePageModel(
    DoneLayout Layout,
    string WindowTitle,
    string Headline,
    string Subtitle,
    IReadOnlyList<DoneTile> Tiles,
    bool ShowsQuietLine,
    string LearnedLine,
    bool ShowsDetailsToggle,
    bool OffersSetupCheck,
    string ReviewNote,
    bool ReviewPreparing,
    DoneDetailsModel Details,
    bool HasScore);

public static partial class DonePageModelBuilder
{
    /// <summary>
    /// Pending yields the preparing text. Unavailable, whatever the failure, and Idle both yield
    /// the no-score line. Any other status yields null.
    /// </summary>
    public static string? ReviewStatusMessage(ReviewStatus status, ReviewFailure? failure) => status switch
    {
        ReviewStatus.Pending => "Preparing your summary…",
        ReviewStatus.Unavailable => failure == ReviewFailure.IncompleteCapture
            ? "No score this time: RALVALIA couldn’t measure this talk."
            : "No score this time: RALVALIA couldn’t measure this talk.",
        ReviewStatus.Idle => "No score this time: RALVALIA couldn’t measure this talk.",
        _ => null
    };
}

/// <summary>
/// Route cross-thread review rails to the window's synchronization context.
/// </summary>
public sealed class DoneReviewRouter
{
    private DoneWindowController _controller;
    private readonly Action<Action> _post;

    public DoneReviewRouter(DoneWindowController controller, Action<Action> post)
    {
        _controller = controller;
        _post = post;
    }

    /// <summary>
    /// Parsing happens on the calling thread. Only the controller call is handed to _post, and an
    /// event without a review is dropped without posting anything.
    /// </summary>
    public void OnEngineEvent(Engine.EngineEvent engineEvent)
    {
        var review = DoneReviewFeed.From(engineEvent);
        if (review is not null) _post(() => _controller.ReviewArrived(review));
    }
}

/// <summary>
/// The ordinal substring check for "review" skips the parser for notices that cannot hold a review.
/// Anything that is not an EngineNotice gives null.
/// </summary>
public static class DoneReviewFeed
{
    /// <summary>The platform core's review rail — notification or processing result — or null.</summary>
    public static ReviewEvent? From(Engine.EngineEvent engineEvent) =>
        engineEvent is Engine.EngineNotice notice
        && notice.Json.Contains("\"review\"", StringComparison.Ordinal)
        && ReviewParser.TryParse(notice.Json, out var review)
            ? review : null;
}

/// <summary>Bridges the reading session to the window, mapping the engine-facing phase onto the
/// window's own, and maps "ended" honestly into the finished line.</summary>
public sealed class DoneSessionWatch : IDisposable
{
    private readonly Reading.ReadingSession _session;
    private readonly DoneWindowController _controller;

    /// <summary>
    /// Calling OnPhase right after subscribing hands the controller the session's current phase
    /// without waiting for the next change.
    /// </summary>
    public DoneSessionWatch(Reading.ReadingSession session, DoneWindowController controller)
    {
        _session = session;
        _controller = controller;
        _session.PhaseChanged += OnPhase;
        OnPhase();
    }

    /// <summary>
    /// Ended becomes Finished only when the session stopped at the last word. Ended with atLastWord
    /// false, like any unlisted phase, maps to Idle.
    /// </summary>
    public static DonePhase Map(Reading.ReadingPhase phase, bool atLastWord) => phase switch
    {
        Reading.ReadingPhase.Starting => DonePhase.Starting,
        Reading.ReadingPhase.Reading => DonePhase.Reading,
        Reading.ReadingPhase.Paused => DonePhase.Paused,
        Reading.ReadingPhase.Ended => atLastWord ? DonePhase.Finished : DonePhase.Idle,
        _ => DonePhase.Idle
    };

    /// <summary>
    /// Unsubscribing stops later session phases from reaching the controller.
    /// </summary>
    public void Dispose() => _session.PhaseChanged -= OnPhase;

    private void OnPhase() => _controller.PhaseChanged(Map(_session.Phase, _session.EndedAtLastWord));
}
