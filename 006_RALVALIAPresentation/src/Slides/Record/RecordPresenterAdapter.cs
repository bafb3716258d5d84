/*
 * Wraps a presenter so that every start carries the current plan JSON, and Stop only ends a
 * presentation this adapter started. _ownsPresentation is set when a start begins. It is cleared
 * if the start fails or throws, on Stop, and when the presenter drops from presenting to not
 * presenting. _wasPresenting holds the previous presenting flag so that only that falling edge
 * counts. All other members and events pass through unchanged.
 */
using System.Threading;
using System.Threading.Tasks;

using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Record;

public sealed class RecordPresenterAdapter : IPresenter
{
    private IPresenter _presenter;
    private Func<string> _planJson;
    private bool _ownsPresentation;
    private bool _wasPresenting;

    public RecordPresenterAdapter(IPresenter presenter, Func<string> planJson)
    {
        _presenter = presenter;
        _planJson = planJson;
        // Seeded from the current state, so a presentation already running when the adapter is
        // built counts as presenting at the first change.
        _wasPresenting = presenter.State.IsPresenting;
        _presenter.StateChanged += OnPresenterStateChanged;
    }

    private void OnPresenterStateChanged(PresentState state)
    {
        // Once any presentation ends, ownership is released, so a later presentation started
        // elsewhere is never stopped by this adapter.
        if (_wasPresenting && !state.IsPresenting)
        {
            _ownsPresentation = false;
        }

        _wasPresenting = state.IsPresenting;
    }

    public PresentState State => _presenter.State;

    public IReadOnlyList<PresentDisplay> Displays => _presenter.Displays;

    public IReadOnlyList<PresentCueItem> Cues => _presenter.Cues;

    public async Task<bool> StartAsync(
        PresentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A presentation is already running, so nothing is started and ownership is left
        // unchanged.
        if (_presenter.State.IsPresenting)
        {
            return false;
        }

        // Set before the await so that a Stop issued while the start is pending goes through to
        // the presenter.
        _ownsPresentation = true;
        bool started;
        try
        {
            // The plan JSON is read fresh on each start and replaces the request's PlanJson in a
            // copy made by the with expression. ConfigureAwait(true) resumes on the captured
            // context.
            started = await _presenter
                .StartAsync(request with { PlanJson = _planJson() }, cancellationToken)
                .ConfigureAwait(true);
        }
        catch
        {
            // Ownership is released before the exception is rethrown, so a failed start can't be
            // stopped later.
            _ownsPresentation = false;
            throw;
        }

        if (!started)
        {
            _ownsPresentation = false;
        }

        return started;
    }

    public event Action<PresentState>? StateChanged
    {
        add => _presenter.StateChanged += value;
        remove => _presenter.StateChanged -= value;
    }

    public event Action<SlideEvent>? SlideChanged
    {
        add => _presenter.SlideChanged += value;
        remove => _presenter.SlideChanged -= value;
    }

    public event Action? DisplaysChanged
    {
        add => _presenter.DisplaysChanged += value;
        remove => _presenter.DisplaysChanged -= value;
    }

    public void Stop()
    {
        // Does nothing for presentations this adapter didn't start or has already released.
        if (!_ownsPresentation)
        {
            return;
        }

        // Cleared before the call, so any state change raised during Stop sees the presentation as
        // no longer owned.
        _ownsPresentation = false;
        _presenter.Stop();
    }

    public void Next() => _presenter.Next();

    public void Previous() => _presenter.Previous();

    public void First() => _presenter.First();

    public void Last() => _presenter.Last();

    public void GoTo(int slideIndex) => _presenter.GoTo(slideIndex);

    public void SetBlackout(bool on) => _presenter.SetBlackout(on);

    public void SetWhiteScreen(bool on) => _presenter.SetWhiteScreen(on);

    public void MoveAudience(string displayId) => _presenter.MoveAudience(displayId);

    public void ShowCue(string cueId) => _presenter.ShowCue(cueId);

    public void CloseCue() => _presenter.CloseCue();

    public void RequestEnd(bool fromEscape) => _presenter.RequestEnd(fromEscape);

    public void ConfirmEnd() => _presenter.ConfirmEnd();

    public void CancelEnd() => _presenter.CancelEnd();
}
