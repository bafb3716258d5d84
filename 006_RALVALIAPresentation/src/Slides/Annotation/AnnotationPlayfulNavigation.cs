using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Annotation;

/// <summary>Keeps the planning surface's natural next-slide model attached to one
/// speaker-visible generation. The prepared target is read once in arrival order and
/// survives only an intact display/presentation refresh.</summary>
public sealed class AnnotationPlayfulNavigation : IDisposable
{
    private readonly AnnotationSession _session;
    private readonly IPresenter _presenter;
    private readonly SlideIdentity[] _slides;
    private PreparedTarget? _prepared;
    private bool _consumed;
    private bool _disposed;

    public AnnotationPlayfulNavigation(
        AnnotationSession session,
        IPresenter presenter,
        IReadOnlyList<PresentSlide> visibleSlides)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(visibleSlides);
        _session = session;
        _presenter = presenter;
        // A snapshot taken once; later changes to the caller's list do not reach this guard.
        _slides = new SlideIdentity[visibleSlides.Count];
        for (var i = 0; i < visibleSlides.Count; i++)
        {
            ArgumentNullException.ThrowIfNull(visibleSlides[i]);
            _slides[i] = new(visibleSlides[i].SlideId, visibleSlides[i].SlideIndex);
        }
        // Handlers are detached in Dispose; this guard holds a subscription on the session until
        // then.
        _session.AdvanceRequested += OnAdvance;
        _session.Invalidated += OnInvalidated;
        _session.Cleared += OnCleared;
    }

    /// <summary>
    /// Confirms UI's current presentation identity and the exact next visible slide.
    /// Duplicate slide IDs make the planning surface's identity ambiguous; equality must
    /// therefore come from one visible row at the confirmed index, not from the index alone.
    /// </summary>
    public bool ValidateNext(AnnotationSlideEpoch epoch, string? targetId, out int slideIndex)
    {
        // The out value is -1 whenever the method returns false.
        slideIndex = -1;
        if (_disposed || _consumed || !_session.IsActive || epoch != _session.Epoch ||
            string.IsNullOrWhiteSpace(targetId)) return false;
        var state = _presenter.State;
        if (!state.IsPresenting || !SameId(state.SlideId, epoch.SlideId)) return false;
        var current = -1;
        for (var i = 0; i < _slides.Length; i++)
        {
            // Matching both index and id picks the current row. A second match makes the current
            // position ambiguous, so validation fails rather than guess.
            if (_slides[i].Index != state.SlideIndex || !SameId(_slides[i].Id, epoch.SlideId)) continue;
            if (current >= 0) return false;
            current = i;
        }
        // The last visible slide has no next slide to move to.
        if (current < 0 || current + 1 >= _slides.Length) return false;
        var target = _slides[current + 1];
        if (target.Index < 0 || !SameId(target.Id, targetId)) return false;
        // Once a target is prepared, only that same epoch, index and id pass validation, so a
        // later caller cannot steer to another slide.
        if (_prepared is { } prepared && (prepared.Epoch != epoch ||
            prepared.Index != target.Index || !SameId(prepared.Id, targetId))) return false;
        slideIndex = target.Index;
        return true;
    }

    /// <summary>Records the first preparation matching the immutable target computed by
    /// the planning surface. ViewModel observers therefore cannot substitute a different
    /// slide between prediction and execution: later matching copies are benign duplicates,
    /// while any non-matching value is ignored by <see cref="OnAdvance"/>.</summary>
    public bool AcceptPrepared(AnnotationSlideEpoch epoch, string? targetId, int slideIndex)
    {
        // The caller's index must equal the one derived here; a mismatch is refused, not
        // corrected.
        if (!ValidateNext(epoch, targetId, out var resolved) || resolved != slideIndex) return false;
        // Only the first accepted preparation is kept; later matching calls return true without
        // replacing it.
        if (_prepared is null) _prepared = new(epoch, targetId!, slideIndex);
        return true;
    }

    /// <summary>
    /// Only Reporter and Fireworks move the slide; other playful kinds are ignored.
    /// </summary>
    private void OnAdvance(AnnotationPlayfulKind kind, AnnotationSlideEpoch epoch)
    {
        if (kind is not (AnnotationPlayfulKind.Reporter or AnnotationPlayfulKind.Fireworks) ||
            _prepared is not { } prepared || prepared.Epoch != epoch ||
            !ValidateNext(epoch, prepared.Id, out var slide) || slide != prepared.Index) return;
        // Advancement confirmation must therefore precede this single-use read-and-claim.
        _consumed = true;
        // _consumed is set before GoTo, so a re-entrant advance raised during navigation fails
        // ValidateNext and cannot move twice.
        _presenter.GoTo(prepared.Index);
    }

    private void OnCleared(AnnotationSlideEpoch epoch)
    {
        // A clear keeps the prepared target but moves it to the new epoch and re-arms a single
        // advance.
        if (_prepared is { } prepared) _prepared = prepared with { Epoch = epoch };
        _consumed = false;
    }

    private void OnInvalidated(AnnotationSlideEpoch epoch)
    {
        // Invalidation drops the target entirely; a new AcceptPrepared is needed before any
        // advance.
        _prepared = null;
        _consumed = false;
    }

    /// <summary>
    /// Ids compare ignoring case, so ids differing only in case count as the same slide.
    /// </summary>
    private static bool SameId(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _session.AdvanceRequested -= OnAdvance;
        _session.Invalidated -= OnInvalidated;
        _session.Cleared -= OnCleared;
        _prepared = null;
    }

    /// <summary>A visible slide's identity together with its position.</summary>
    private readonly record struct SlideIdentity(string Id, int Index);
    /// <summary>
    /// The epoch is stored so an advance from an older epoch does not match.
    /// </summary>
    private readonly record struct PreparedTarget(AnnotationSlideEpoch Epoch, string Id, int Index);
}
