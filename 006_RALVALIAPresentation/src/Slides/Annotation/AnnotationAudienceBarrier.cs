/*
 * Keeps an annotation session in step with an audience window it wraps. Each call updates the
 * annotations first and then passes through to the inner window. Presenting a different slide
 * enters that slide's annotations. Ending the show, hiding, or the user closing the window leaves
 * them. Leaving full screen re-enters the current slide. The last state given to Update is kept in
 * _state so that ResetCurrent can rebuild the current slide. Dispose removes the close handler
 * added in the constructor.
 */
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;

public sealed class AnnotationAudienceBarrier : IAudienceWindow, IDisposable
{
    private readonly IAudienceWindow _inner;
    private readonly AnnotationSession _annotations;
    private readonly Func<PresentState, (double Width, double Height)> _dimensions;
    private string? _displayId;
    private PresentState _state = new();

    public AnnotationAudienceBarrier(
        IAudienceWindow inner,
        AnnotationSession annotations,
        Func<PresentState, (double Width, double Height)> dimensions)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(annotations);
        ArgumentNullException.ThrowIfNull(dimensions);
        _inner = inner;
        _annotations = annotations;
        _dimensions = dimensions;
        // Stays subscribed until Dispose, so a user close always leaves the annotations before it
        // is forwarded.
        _inner.ClosedByUser += OnClosed;
    }

    public IReadOnlyList<PresentDisplay> Displays => _inner.Displays;

    public bool IsShown => _inner.IsShown;

    public event Action? DisplaysChanged
    {
        add => _inner.DisplaysChanged += value;
        remove => _inner.DisplaysChanged -= value;
    }

    public event Action? ClosedByUser;

    public void Show(string? displayId)
    {
        // Only a move from a display to no display counts as leaving full screen. Showing on a
        // display, or calling with null twice, keeps the annotations.
        if (_displayId is not null && displayId is null)
        {
            ResetCurrent(AnnotationChangeReason.ExitFullScreen);
        }
        _displayId = displayId;
        _inner.Show(displayId);
    }

    public void Hide()
    {
        _annotations.Leave(AnnotationChangeReason.EndShow);
        _inner.Hide();
    }

    public void Update(PresentState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.IsPresenting)
        {
            // Leave only runs when the state has just stopped presenting or a session is still
            // open, so repeated non-presenting updates don't call it again.
            if (_state.IsPresenting || _annotations.IsActive)
            {
                _annotations.Leave(AnnotationChangeReason.EndShow);
            }
        }
        else if (!_annotations.IsActive
            || !string.Equals(
                _annotations.Epoch.SlideId,
                state.SlideId,
                StringComparison.OrdinalIgnoreCase))
        {
            // Entered when no session is open or the slide id changed. The comparison ignores
            // case, so "S1" followed by "s1" keeps the existing annotations.
            var dimensions = _dimensions(state);
            _annotations.EnterSlide(
                state.SlideId,
                dimensions.Width,
                dimensions.Height,
                AnnotationChangeReason.Arrow);
        }
        // Stored before forwarding so that ResetCurrent sees the slide that is now on screen.
        _state = state;
        _inner.Update(state);
    }

    public void ResetCurrent(AnnotationChangeReason reason)
    {
        // Rebuilds the current slide when presenting with a non-empty slide id. Otherwise it
        // leaves, using the same reason.
        if (_state.IsPresenting && !string.IsNullOrEmpty(_state.SlideId))
        {
            var dimensions = _dimensions(_state);
            _annotations.EnterSlide(
                _state.SlideId,
                dimensions.Width,
                dimensions.Height,
                reason);
            return;
        }
        _annotations.Leave(reason);
    }

    private void OnClosed()
    {
        _annotations.Leave(AnnotationChangeReason.EndShow);
        ClosedByUser?.Invoke();
    }

    public void Dispose() => _inner.ClosedByUser -= OnClosed;
}
