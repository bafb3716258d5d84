using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Annotation;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Rendering;

namespace RALVALIA.App.Slides.Present;

/// <summary>
/// The WinUI edge of the audience surface. Full-screen <see cref="AudienceWindow"/>s are placed on the
/// chosen display, opened WITHOUT stealing focus and kept behind the presenter in Z, and closed on hide.
/// </summary>
internal sealed class AudienceWindowHost(
    DispatcherQueue queue,
    DisplayCatalog catalog,
    ISlideSurfaceFactory surfaces,
    ISlideDisplaySource displays,
    System.Func<PresentKeyboard> keyboard,
    PresentAnnotateMode? annotate = null) : IAudienceWindow
{
    /// <summary>The presenter's view-model, for the audience window (set by the shell).</summary>
    public PresentViewModel? Presenter { get; set; }

    /// <summary>The presenter window's id, read LIVE at show time - the presenter window can be
    /// recreated, and a stale id would keep the audience above it.</summary>
    public System.Func<WindowId?>? PresenterView { get; set; }

    /// <summary>
    /// The primary-constructor parameters are copied into mutable fields, so every later read goes
    /// through these fields.
    /// </summary>
    private DispatcherQueue _queue = queue;
    private DisplayCatalog _catalog = catalog;
    private ISlideSurfaceFactory _surfaces = surfaces;
    private ISlideDisplaySource _displays = displays;
    private System.Func<PresentKeyboard> _keyboard = keyboard;
    private PresentAnnotateMode? _annotate = annotate;

    /// <summary>True while THIS window is covering the speaker monitor (self-control overlay).</summary>
    public bool CoversSpeaker => _coversSpeaker && _window != null;
    private bool _coversSpeaker;

    public IReadOnlyList<PresentDisplay> Displays => _catalog.List();

    public event Action? DisplaysChanged
    {
        add { _catalog.Changed += value; }
        remove { _catalog.Changed -= value; }
    }

    /// <summary>The X was clicked on the visible output (not our own Close).</summary>
    public event Action? ClosedByUser;

    private AudienceWindow? _window;
    private PresentState _state = new();
    private string _key = string.Empty;
    private bool _closingByCode;

    public bool IsShown => _window != null;

    /// <summary>
    /// Checking the boundary before _fullScreen is updated is what limits it to the full-screen to
    /// windowed transition. A null displayId means windowed output.
    /// </summary>
    public void Show(string? displayId)
    {
        // Leaving full screen is an annotation boundary. Transitions only: showing again while already
        // full-screen, or a window rebuild, does not count.
        if (_fullScreen && displayId == null)
            _annotate?.Boundary(AnnotationChangeReason.ExitFullScreen);
        _fullScreen = displayId != null;
        if (_window == null)
        {
            // A fresh window is built only when none exists. Otherwise the existing one is
            // re-placed, and its surface and registration are kept.
            var window = new AudienceWindow(_surfaces.Create(), _keyboard(), Presenter);
            _annotate?.Register(window.Stage, window.SlideElement);
            window.Closed += (_, _) =>
            {
                // Release the surface composition while its dispatcher is still alive; idempotent.
                SkiaSurfaces.QuiesceWithin(window.Content?.XamlRoot);
                _annotate?.Unregister(window.Stage);
                // A late Closed event from an earlier window must not clear a newer window that
                // was created since.
                if (ReferenceEquals(_window, window)) _window = null;
                // Watching stops on any close, by user or by code, so the poll timer never
                // outlives the window.
                _catalog.Watch(false);
                // By-user close only; a Close from Hide() must NOT re-enter ClosedByUser -> Hide.
                if (!_closingByCode) ClosedByUser?.Invoke();
            };
            _window = window;
            // Clearing the key forces the next Update to load the current page into the new
            // window, even if the page has not changed.
            _key = string.Empty;
        }

        // The window covers the speaker only when the chosen display is the presenter's own
        // display. A null or unknown id never counts.
        _coversSpeaker = displayId != null && _catalog.List().Any(d => d.Id == displayId && d.IsPresenter);
        _window.CoversSpeaker = _coversSpeaker;
        // When displayId is null, or the id is no longer connected, Place receives null.
        _window.Place(displayId == null ? null : DisplayCatalog.Find(displayId));
        if (_coversSpeaker)
        {
            // Self-control: the window a user steers the deck from cannot be in the background.
            _window.Activate();
        }
        else
        {
            // Show without activating and keep it below OUR window in Z.
            _window.AppWindow.Show(false);
            // This runs only when the window does not cover the speaker. A covering window is
            // activated instead and left on top.
            KeepBehind(_window);
        }
        _catalog.Watch(true);
        // Replays the last known state, so a reopened window shows the current page without
        // waiting for the next Update.
        Update(_state);
    }

    // While full screen the window is left where it is; otherwise it is kept under OUR window in Z.
    private bool _fullScreen;
    private void KeepBehind(AudienceWindow window)
    {
        // Z-order is not touched while full screen.
        if (_fullScreen) return;
        if (PresenterView?.Invoke() is not { } presenter) return;
        // The presenter id can be stale or the window half-torn-down. A failed reorder is ignored,
        // and the audience simply stays where it is.
        try { window.AppWindow.MoveInZOrderBelow(presenter); }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException
            or System.Runtime.InteropServices.COMException) { }
    }

    public void BringToFront()
    {
        if (_window is not { } window) return;
        window.AppWindow.MoveInZOrderAtTop();
        window.Activate();
    }

    public void ReclaimKeys()
    {
        // Keys are reclaimed only when this window is the one on the speaker monitor. Otherwise
        // activating it would steal focus from the presenter.
        if (CoversSpeaker) BringToFront();
    }

    public void Hide()
    {
        _fullScreen = false;
        _coversSpeaker = false;
        // _window is cleared before Close. The Closed handler then sees no match, and IsShown is
        // already false while Close runs.
        var window = _window;
        _window = null;
        // Watching is stopped even when no window exists, so calling Hide twice is harmless.
        _catalog.Watch(false);
        if (window == null) return;

        _closingByCode = true; // suppress the user-close callback for our own Close
        try { window.Close(); }
        finally { _closingByCode = false; }
    }

    public void Update(PresentState state)
    {
        // Annotation sees every state, even while hidden. The state is also kept for the next
        // Show.
        _annotate?.OnState(state);
        _state = state;
        if (_window == null) return;
        _window.Apply(state);
        // The page key is slide + build step, never id-only.
        var scene = state.SlideId + "#" + state.BuildStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An empty slide id never loads and never changes the key.
        if (state.SlideId.Length == 0 || scene == _key) return;

        _key = scene;
        // The same Z-order correction a first open gets, on every page change.
        KeepBehind(_window);
        // This call is not awaited. Stale results are dropped by the key check in LoadAsync.
        _ = LoadAsync(state, scene, PresentTiming.Start());
    }

    private async Task LoadAsync(PresentState state, string key, long timing)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where _key and the window are
            // touched.
            var list = await _displays.GetAsync(state.SlideId, state.BuildStep, 1.0).ConfigureAwait(true);
            // A newer page was requested while this one was loading, so this result is discarded.
            if (key != _key) return; // superseded while loading
            if (_window is { } window)
            {
                window.ShowSlide(list, state.SlideTitle);
                PresentTiming.Shown(timing, state.SlideId, state.BuildStep, _annotate);
                _annotate?.Shown(list); // the page is on screen
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
            // Best-effort: a failed or superseded load must not leave a STALE slide id "loaded", or the
            // next Update for the same id returns early and the window renders blank forever. Clear the
            // key (on the UI thread - Update is too) so a retry / the next real change can render.
            UiDispatch.Post(_queue, () => _key = string.Empty);
        }
    }
}
