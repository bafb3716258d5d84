/*
 * Runs a presentation session around a PresentViewModel. The constructor wires up the audience
 * window host, an optional annotate mode and a PresentKeyboard. It also fills the view model
 * options with hooks for microphone access, reduced motion and a high-contrast focus colour.
 * StartAsync starts the view model and, for any route other than OneScreen, opens the speaker
 * window. Opening that window hides the visible home and editor windows on its terms and holds the
 * editor's capture setting. Leaving the presenting state, closing the speaker window or calling
 * Dispose shows the hidden windows again and releases the hold.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using Windows.Graphics;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Present;

/// <summary>
/// Управление сеансом: окно выступающего, экран аудитории, клавиши набора.
/// </summary>
public sealed class PresentShell : IDisposable
{
    private readonly DispatcherQueue _queue;
    private readonly Func<WindowId?> _presenterWindow;
    private readonly DisplayCatalog _catalog;
    private readonly AudienceWindowHost _audience;
    private readonly ISlideSurfaceFactory _surfaces;
    private readonly ISlideDisplaySource _displays;
    private readonly UISettings _uiSettings = new();
    private readonly AccessibilitySettings _accessibility = new();
    private readonly SlidesDisplayAwake _awake = new();
    private readonly Func<bool> _hideFromCapture;
    private PresenterWindow? _presenterView;
    private readonly SlidesCaptureHold _editorCapture;
    private nint _editorHandle;
    private readonly IDisposable? _liveLifetime;
    private readonly PresentAnnotateMode? _annotate;

    public PresentShell(
        DispatcherQueue queue,
        Func<WindowId?> presenterWindow,
        ISlideSurfaceFactory surfaces,
        ISlideDisplaySource displays,
        ISlideSyncHost? sync = null,
        Func<bool>? hideFromCapture = null,
        PresentViewModelOptions? options = null,
        ISlideLiveSessionHost? liveSession = null,
        Func<ISlidesDocument>? annotationDocument = null)
    {
        _queue = queue;
        _presenterWindow = presenterWindow;
        _surfaces = surfaces;
        _displays = displays;
        _hideFromCapture = hideFromCapture ?? (() => true);
        _editorCapture = new SlidesCaptureHold(ReadEditorCapture, WriteEditorCapture);
        _catalog = new DisplayCatalog(queue, presenterWindow);
        // presenter and keyboard are created further down. The lambdas given to the annotate mode
        // and the audience host capture these locals and read them only when called, so early
        // calls see null or a default PresentState.
        PresentViewModel? presenter = null;
        PresentKeyboard? keyboard = null;
        // Annotation exists only when a document supplier is passed and
        // PresentAnnotateMode.WiringDisabled is false.
        if (annotationDocument is not null && !PresentAnnotateMode.WiringDisabled)
        {
            _annotate = new PresentAnnotateMode(
                annotationDocument,
                () => presenter?.State ?? new PresentState());
        }
        _audience = new AudienceWindowHost(
            queue,
            _catalog,
            surfaces,
            displays,
            () => keyboard,
            _annotate);
        _audience.PresenterView = () => _presenterView?.AppWindow.Id;
        // Without caller options, posted actions go through UiDispatch to this queue. The
        // with-copy then replaces several hooks on a copy of either set of options.
        var effective = options ?? new PresentViewModelOptions { Post = action => UiDispatch.Post(queue, action) };
        // A caller's MicrophoneAuthorized and LiveSession win if given. Otherwise access counts as
        // granted unless the probe says Denied or Restricted, and the liveSession argument is
        // used. Motion is reduced when Windows animations are off or the caller's hook says so.
        // The high-contrast ink overrides the caller's focus colour.
        var hookedOptions = effective with
        {
            MicrophoneAuthorized = options?.MicrophoneAuthorized
                ?? (() => MicrophoneAccessProbe.Read() is not (MicrophoneAccess.Denied
                    or MicrophoneAccess.Restricted)),
            LiveSession = options?.LiveSession ?? liveSession,
            ReduceMotion = () => !_uiSettings.AnimationsEnabled || (options?.ReduceMotion() ?? false),
            LiveFocusColor = () => ContrastInk() ?? options?.LiveFocusColor(),
        };
        // The liveSession argument is disposed with the shell when it implements IDisposable.
        _liveLifetime = liveSession as IDisposable;
        presenter = new PresentViewModel(
            _audience,
            sync,
            hookedOptions);
        _audience.Presenter = presenter;
        keyboard = new PresentKeyboard(presenter);
        Presenter = presenter;
        Keyboard = keyboard;
        presenter.StateChanged += OnState;
        // AnimationsEnabledChanged is subscribed only on build 20348 or later. Colour changes are
        // always watched and go to the same handler; Dispose undoes both the same way.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            _uiSettings.AnimationsEnabledChanged += OnAnimationsChanged;
        }
        _uiSettings.ColorValuesChanged += OnAnimationsChanged;
    }

    private void OnAnimationsChanged(UISettings sender, object args)
    {
        // Переключение в настройках Windows — управляемое событие: конвейер
        // подхватывает его на следующем кадре, а одиночные кадры не ждут.
        UiDispatch.Post(_queue, Presenter.RefreshLiveMotionPreference);
    }

    /// <summary>
    /// Returns null outside high contrast, so the caller's colour applies. In high contrast it
    /// returns the system foreground colour as RRGGBB hex with alpha scaled to 0..1. For example, A
    /// = 255 gives opacity 1 and A = 128 gives about 0.502.
    /// </summary>
    private ColorValue? ContrastInk()
    {
        if (!_accessibility.HighContrast)
        {
            return null;
        }
        var windowText = _uiSettings.GetColorValue(UIColorType.Foreground);
        return new ColorValue
        {
            Hex = string.Create(
                CultureInfo.InvariantCulture,
                $"{windowText.R:X2}{windowText.G:X2}{windowText.B:X2}"),
            Opacity = windowText.A / 255d,
        };
    }

    public PresentViewModel Presenter { get; }
    public PresentKeyboard Keyboard { get; }

    internal WindowHub? AppWindows { get; set; }
    internal Func<bool>? ShowsPrompterOffer { get; set; }
    internal Func<RectInt32?>? StripBounds { get; set; }
    internal Func<System.Threading.Tasks.Task>? OpenRecording { get; set; }

    internal Microsoft.UI.Xaml.Window? SpeakerWindow => _presenterView;

    internal void FitPresenter() => _presenterView?.FitBelowStrip();

    // Показанные рабочие окна скрываются, пока идёт показ, и возвращаются
    // при его конце.
    private WindowId? _hiddenHome;
    private WindowId? _hiddenEditor;

    private void RestoreWorkspaceWindows()
    {
        ShowWithoutActivating(ref _hiddenHome);
        ShowWithoutActivating(ref _hiddenEditor);
    }

    /// <summary>
    /// The stored id is cleared before showing, so each hidden window is restored at most once even
    /// when several paths call this. A window that is already visible is not shown again.
    /// </summary>
    private static void ShowWithoutActivating(ref WindowId? held)
    {
        var id = held;
        held = null;
        if (id is { } hidden
            && AppWindow.GetFromWindowId(hidden) is { IsVisible: false } window)
        {
            window.Show(activateWindow: false);
        }
    }

    /// <summary>Режим аннотаций; null, если он не подключён.</summary>
    internal PresentAnnotateMode? Annotate => _annotate;

    public async Task<bool> StartAsync(PresentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ConfigureAwait(true) resumes on the UI context, where OpenPresenterView creates and
        // shows windows.
        var started = await Presenter.StartAsync(request).ConfigureAwait(true);
        if (started && request.Route != PresentRoute.OneScreen)
        {
            OpenPresenterView();
        }
        return started;
    }

    public void Stop() => Presenter.Stop();

    /// <summary>Показывает окно выступающего; false, пока его нет.</summary>
    public bool ActivatePresenterWindow()
    {
        var window = _presenterView;
        if (window is null)
        {
            return false;
        }
        window.Activate();
        return true;
    }

    /// <summary>
    /// Returns at once if a speaker window already exists. The window goes to the display holding
    /// the editor window, falling back to the primary display, or to the primary display when there
    /// is no editor id.
    /// </summary>
    private void OpenPresenterView()
    {
        if (_presenterView is not null)
        {
            return;
        }
        var display = _presenterWindow() is { } editorId
            ? DisplayArea.GetFromWindowId(editorId, DisplayAreaFallback.Primary)
            : DisplayArea.Primary;
        var window = new PresenterWindow(
            Presenter, Keyboard, _surfaces, _displays, display, _hideFromCapture(), _annotate,
            StripBounds, OpenRecording,
            () => AppWindows?.Open(SettingsSection.Prompter),
            ShowsPrompterOffer,
            () => AppWindows?.Open(SettingsSection.License));
        // If the editor exists and is not minimized, the speaker window is laid over the editor's
        // bounds.
        if (SpeakersWindowBounds() is { } overSpeaker)
        {
            window.PlaceOver(overSpeaker);
        }
        // The hold's read and write delegates are ReadEditorCapture and WriteEditorCapture. The
        // close, stop, failure and dispose paths call Release.
        if (window.HiddenFromCapture)
        {
            _editorCapture.Hold();
        }
        window.AppWindow.Closing += (_, args) =>
        {
            // Закрытие крестом ведёт себя как «Завершить».
            if (ReferenceEquals(_presenterView, window) && Presenter.State.IsPresenting)
            {
                // Cancelling keeps the window open while RequestEnd ends the show through the view
                // model. OnState then clears _presenterView before posting Close, so that later
                // close is not cancelled.
                args.Cancel = true;
                Presenter.RequestEnd(fromEscape: false);
                ActivatePresenterWindow();
            }
        };
        window.Closed += (_, _) =>
        {
            // Окно умирает с показом: пока его корень ещё цел, освобождают
            // поверхности реестра.
            RALVALIA.App.Slides.Rendering.SkiaSurfaces.QuiesceWithin(window.Content?.XamlRoot);
            if (ReferenceEquals(_presenterView, window))
            {
                _presenterView = null;
            }
            // Закрытие крестом без команды показа: возврат рабочих окон здесь
            // обязателен, иначе они остаются скрытыми, пока приложение живёт.
            if (_presenterView is null)
            {
                RestoreWorkspaceWindows();
                _editorCapture.Release();
            }
        };
        // Stored before the windows below are hidden, so the Closing and Closed handlers treat
        // this window as the current one.
        _presenterView = window;
        try
        {
            // Главное окно прячется, когда показ запущен на его экране.
            // Окно на другом экране остаётся.
            if (AppWindows?.Main?.AppWindow is { IsVisible: true } home
                && home.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized }
                && DisplayArea.GetFromWindowId(home.Id, DisplayAreaFallback.None)?.DisplayId.Value
                    == display.DisplayId.Value)
            {
                // A minimized home window, or one on another display, stays visible. With
                // DisplayAreaFallback.None, a window on no display yields null and is not hidden.
                // The id is kept so RestoreWorkspaceWindows can show it again without activating
                // it.
                _hiddenHome = home.Id;
                home.Hide();
            }
            // Редактор не крадёт фокус у показа: он прячется на время показа.
            if (_presenterWindow() is { } editorWindowId
                && AppWindow.GetFromWindowId(editorWindowId) is { IsVisible: true } editorWindow
                && editorWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized })
            {
                // Only a visible, non-minimized editor is hidden; its id is kept for the restore.
                _hiddenEditor = editorWindowId;
                editorWindow.Hide();
            }

            window.Activate();
            window.FitBelowStrip();
            // The audience window is raised after the speaker window is activated, so it stays on
            // top when CoversSpeaker is true.
            if (_audience.CoversSpeaker)
            {
                _audience.BringToFront();
            }
        }
        catch
        {
            // Окно показано не до конца: показ останавливается.
            _presenterView = null;
            Presenter.Stop();
            RestoreWorkspaceWindows();
            _editorCapture.Release();
            window.Close();
            // Cleanup runs first, then the exception is rethrown, so StartAsync's caller sees the
            // failure with the show already stopped.
            throw;
        }
    }

    /// <summary>
    /// Also caches the editor's native handle, or 0 without an editor. WriteEditorCapture uses the
    /// handle from the last read and does nothing for 0.
    /// </summary>
    private bool ReadEditorCapture()
    {
        _editorHandle = _presenterWindow() is { } editorId
            ? Microsoft.UI.Win32Interop.GetWindowFromWindowId(editorId)
            : 0;
        return RALVALIA.App.Platform.NativeWindow.IsHiddenFromCapture(_editorHandle);
    }

    private void WriteEditorCapture(bool hiddenFromCapture)
    {
        if (_editorHandle != 0)
        {
            RALVALIA.App.Platform.NativeWindow.SetHiddenFromCapture(_editorHandle, hiddenFromCapture);
        }
    }

    /// <summary>
    /// Null when there is no editor window or it is minimized.
    /// </summary>
    private RectInt32? SpeakersWindowBounds()
    {
        if (_presenterWindow() is not { } editorId
            || AppWindow.GetFromWindowId(editorId) is not { } editorWindow)
        {
            return null;
        }
        return editorWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized }
            ? null
            : new RectInt32(
                editorWindow.Position.X,
                editorWindow.Position.Y,
                editorWindow.Size.Width,
                editorWindow.Size.Height);
    }

    /// <summary>
    /// Keeps the display awake only while presenting. When presenting stops, it restores the hidden
    /// windows and releases the hold. It then clears _presenterView before posting Close, so the
    /// Closing handler lets the window close; in the Closed handler the repeated restore and
    /// release find nothing left to undo.
    /// </summary>
    private void OnState(PresentState state)
    {
        _awake.Update(state.IsPresenting);
        if (state.IsPresenting)
        {
            return;
        }
        RestoreWorkspaceWindows();
        _editorCapture.Release();
        if (_presenterView is null)
        {
            return;
        }
        var window = _presenterView;
        _presenterView = null;
        UiDispatch.Post(_queue, window.Close);
    }

    /// <summary>
    /// Restores windows and releases the capture hold first, then unhooks events. After that it
    /// disposes the view model, the live session and the display catalog.
    /// </summary>
    public void Dispose()
    {
        RestoreWorkspaceWindows();
        _awake.Dispose();
        _editorCapture.Release();
        _annotate?.Dispose();
        Presenter.StateChanged -= OnState;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            _uiSettings.AnimationsEnabledChanged -= OnAnimationsChanged;
        }
        _uiSettings.ColorValuesChanged -= OnAnimationsChanged;
        Presenter.Dispose();
        _liveLifetime?.Dispose();
        _catalog.Dispose();
    }
}
