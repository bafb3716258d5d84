using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Editor;
using RALVALIA.App.Platform;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using CoreVirtualKeyStates = Windows.UI.Core.CoreVirtualKeyStates;
using VirtualKey = Windows.System.VirtualKey;

namespace RALVALIA.App.Prompter;

/// <summary>
/// The teleprompter window: the reading stage with its status island, talk clock and
/// pace wing, the hover control strip, and the option to keep the window out of
/// screen sharing.
/// </summary>
public sealed partial class PrompterWindow
{
    /// <summary>Width of each side lane in the full-screen style, in DIPs.</summary>
    private const double FullScreenWing = 240;

    /// <summary>The = and - keys on the main row (VK_OEM_PLUS, VK_OEM_MINUS), which
    /// VirtualKey has no names for.</summary>
    private const VirtualKey PlusKey = (VirtualKey)187,
        MinusKey = (VirtualKey)189;

    /// <summary>What one Ctrl+= / Ctrl+- step changes the text size by.</summary>
    private const double TextSizeStep = 2;

    /// <summary>The hint under the title while the session is loading.</summary>
    private const string ReadyHint = "Start reading when the words light up";

    private readonly ReadingSession _session;
    private readonly SettingsStore _settings;
    /// <summary>This window serves the slides studio, which always uses the pocket style.</summary>
    private readonly bool _forSlides;
    private readonly DisplayArea _display;
    private readonly EscapeHold _escape;
    private readonly DispatcherQueueTimer _escapeTick;

    private readonly MagnifierFollow _magnifier;
    private ReadingBandCaret? _band;

    private readonly DispatcherQueueTimer _hint;
    private readonly DispatcherQueueTimer _level;
    private readonly DispatcherQueueTimer _ready;
    private readonly TalkClock _clock;

    /// <summary>Null when no pace controller was passed in; the clock then runs alone.</summary>
    private readonly PaceController? _pace;
    private readonly StopRequests _stopRequests;
    private bool _closeNow;
    private bool _closeAfterStop;
    private bool _waitingToClose;
    private bool _closed;
    /// <summary>Whether the window has focus; the stage only takes focus while it has.</summary>
    private bool _active;
    private TaskCompletionSource<bool>? _countdown;
    private readonly FontIcon _statusGlyph;
    /// <summary>What the far display shows, worked out from the session.</summary>
    private readonly FarDisplay _far;
    /// <summary>The far display's region inside the full-screen window.</summary>
    private readonly FullScreenRegionHost _fullScreenRegion;
    private readonly ILogger _log;

    private SecondRegionWindow? _region;
    private bool _regionGone;
    private PrompterStyle? _placedStyle;
    private long _readySince;

    private readonly PrompterSurfaceRegion _surfaceRegion;
    private readonly DispatcherQueueTimer _hoverDwell;
    private readonly DispatcherQueueTimer _hoverLinger;
    private bool _hoverRequested;
    private bool _placingHover;
    private readonly DispatcherQueueTimer _sharingReset;
    private FrameworkElement? _givingIsland;

    /// <summary>Whether the window is minimised.</summary>
    internal bool IsMinimized
    {
        get
        {
            // Full screen is never reported as minimised.
            return AppWindow.Presenter is OverlappedPresenter p
                && p.State == OverlappedPresenterState.Minimized;
        }
    }

    /// <summary>The minimised state changed, either way.</summary>
    internal event Action? MinimizedChanged;

    /// <summary>Bring a minimised window back and refresh the region window with it.</summary>
    internal void Restore()
    {
        // Restoring applies only to an overlapped presenter; full screen cannot be minimised.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.Restore();
        }

        ApplyRegionSettings(_settings.Current);
        MinimizedChanged?.Invoke();
    }

    internal PrompterWindow(ReadingSession session, SettingsStore settings, DisplayArea display,
        TalkClock clock, ILogger<PrompterWindow>? log = null, PaceController? pace = null,
        IPaceEtaSource? eta = null, bool forSlides = false)
    {
        // The ground colour is set right after InitializeComponent, before anything else is built.
        InitializeComponent();
        // Paint the corners' leftover pixels dark; this can run before the stage has one.
        WindowReveal.SetGround(
            NativeWindow.Handle(this),
            StagePalette.ToRgb(StagePalette.Night.Backdrop));
        _surfaceRegion = new PrompterSurfaceRegion(this, Root);
        Root.LayoutUpdated += OnSurfaceLayoutUpdated;
        AppWindow.Changed += OnStripPlacementChanged;
        WindowReveal.Revealed += OnRevealed;
        _sharingReset = DispatcherQueue.CreateTimer();
        _sharingReset.Interval = SharingRevealGuard.ConfirmationWindow;
        _sharingReset.IsRepeating = false;
        _sharingReset.Tick += (_, _) => ResetSharingReveal();
        _hoverDwell = DispatcherQueue.CreateTimer();
        _hoverDwell.Interval = StageHoverPlacement.Dwell;
        _hoverDwell.IsRepeating = false;
        _hoverDwell.Tick += (_, _) =>
        {
            _hoverRequested = true;
            PlaceHoverControls();
        };
        _hoverLinger = DispatcherQueue.CreateTimer();
        _hoverLinger.Interval = StageHoverPlacement.Linger;
        _hoverLinger.IsRepeating = false;
        _hoverLinger.Tick += (_, _) =>
        {
            _hoverRequested = false;
            PlaceHoverControls();
        };
        PracticeBadge.Visibility = session.IsPractice ? Visibility.Visible : Visibility.Collapsed;
        PracticeDone.Visibility = session.IsPractice ? Visibility.Visible : Visibility.Collapsed;
        WindowIcon.Apply(this);

        _session = session;
        _settings = settings;
        _forSlides = forSlides;
        _display = display;
        _clock = clock;
        // Stop requests post their work through the window's dispatcher and call back into the
        // stop flow and the status island.
        _stopRequests = new StopRequests(System.TimeProvider.System,
            action => UiDispatch.Post(DispatcherQueue, action),
            () => StopAndMaybeClose(),
            RefreshWing,
            ScreenReaderState.IsOn);
        AppWindow.Closing += OnPrompterClosing;
        Clock.Attach(clock);
        _pace = pace;
        if (pace is not null)
        {
            Pace.Attach(pace, session, eta ?? new NoPaceEta());
            pace.Changed += SyncPace;
            SyncPace();
        }
        Countdown.Presented += OnCountdownPresented;
        Countdown.Cancelled += OnCountdownCancelled;

        _log = log ?? NullLogger<PrompterWindow>.Instance;

        _magnifier = new MagnifierFollow(
            ReadingBandCaret.MagnifierIsRunning,
            RaiseReadingBand);
        _escape = new EscapeHold(EscapeIsDown);
        _escapeTick = DispatcherQueue.CreateTimer();
        _escapeTick.Interval = EscapeHold.TickInterval;
        _escapeTick.IsRepeating = true;
        // Each tick asks whether holding still applies in the current phase; the timer stops
        // itself once the hold is over.
        _escapeTick.Tick += (_, _) => UiDispatch.Run(() =>
        {
            ApplyEscape(_escape.Tick(EscapeHold.HoldsIn(_session.Phase)));
            if (!_escape.IsHolding)
            {
                _escapeTick.Stop();
            }
        });
        _hint = DispatcherQueue.CreateTimer();
        _hint.Interval = EscapeHold.HintDuration;
        _hint.IsRepeating = false;
        _hint.Tick += (_, _) => UiDispatch.Run(ShowPhase);

        _level = DispatcherQueue.CreateTimer();
        _level.Interval = TimeSpan.FromMilliseconds(100);
        _level.IsRepeating = true;
        _level.Tick += (_, _) => UiDispatch.Run(ShowLevel);

        _ready = DispatcherQueue.CreateTimer();
        _ready.Interval = TimeSpan.FromSeconds(1);
        _ready.IsRepeating = true;
        _ready.Tick += (_, _) => UiDispatch.Run(ShowReady);

        // Beside the status words, not instead of them: the glyph says what kind of
        // note this is.
        _statusGlyph = new FontIcon
        {
            FontSize = 14,
            Margin = new Thickness(0, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetAccessibilityView(_statusGlyph, AccessibilityView.Raw);
        // The status words are moved out of the border and placed beside the glyph; the Child must
        // be cleared before it can be re-parented.
        var words = Status.Child;
        Status.Child = null;
        Status.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _statusGlyph, words }
        };

        Stage.Show(session);
        _far = new FarDisplay(session, ScheduleOnUi);
        _fullScreenRegion = new FullScreenRegionHost(FsRegion, session, _far, Stage);
        // A tap on the full-screen region hands keyboard focus back to the stage.
        FsRegion.AddHandler(
            UIElement.TappedEvent,
            new TappedEventHandler((_, _) => Stage.Focus(FocusState.Programmatic)),
            handledEventsToo: true);
        _far.MainSkipChanged += OnMainSkipChanged;
        _far.MainSkipDiffered += OnMainSkipDiffered;
        _far.Changed += OnFarChanged;
        // The region window is made at low priority, after the first layout, so creating it does
        // not delay the first paint.
        UiDispatch.Post(DispatcherQueue, DispatcherQueuePriority.Low, () => EnsureRegion());
        session.WordsChanged += Stage.UpdateWords;
        session.CursorApplied += Stage.ReportPresented;
        session.ScrollRequested += Stage.ScrollTo;
        Stage.ReadingLineMoved += OnReadingLineMoved;
        Stage.LayoutChanged += PlaceWingIslands;
        session.PhaseChanged += ShowPhase;
        session.StatusChanged += OnStatusChanged;
        settings.Changed += Apply;

        Closed += (_, _) =>
        {
            // Set first so layout and placement handlers that still fire while tearing down return
            // early.
            _closed = true;
            Root.LayoutUpdated -= OnSurfaceLayoutUpdated;
            AppWindow.Changed -= OnStripPlacementChanged;
            WindowReveal.Revealed -= OnRevealed;
            _surfaceRegion.Dispose();
            _hoverDwell.Stop();
            _hoverLinger.Stop();
            _sharingReset.Stop();
            CancelEscape();
            ReleaseReadingBand();

            Stage.ReadingLineMoved -= OnReadingLineMoved;
            Stage.LayoutChanged -= PlaceWingIslands;
            _hint.Stop();
            _level.Stop();
            _ready.Stop();
            _session.WordsChanged -= Stage.UpdateWords;
            _session.CursorApplied -= Stage.ReportPresented;
            _session.ScrollRequested -= Stage.ScrollTo;
            _session.PhaseChanged -= ShowPhase;
            _session.StatusChanged -= OnStatusChanged;
            _settings.Changed -= Apply;
            if (_pace is not null)
            {
                _pace.Changed -= SyncPace;
            }
            Pace.Detach();
            // Both clocks are told the talk is closed before the countdown task is released.
            _pace?.PhaseChanged(TalkPhase.Finished, TalkClock.Uptime());
            _clock.PhaseChanged(TalkPhase.Finished, TalkClock.Uptime());
            Countdown.Presented -= OnCountdownPresented;
            Countdown.Cancelled -= OnCountdownCancelled;
            // A count still running is reported as aborted to whoever waits on it.
            _countdown?.TrySetResult(false);
            _stopRequests.Dispose();
            _far.Changed -= OnFarChanged;
            _far.MainSkipChanged -= OnMainSkipChanged;
            _far.MainSkipDiffered -= OnMainSkipDiffered;
            _fullScreenRegion.Detach();
            _far.Detach();
            // Marked gone before closing the region so ReturnFocus and EnsureRegion ignore late
            // callbacks.
            _regionGone = true;
            _region?.Close();
            foreach (var timer in _fadeTimers)
            {
                timer.Stop();
            }
            _fadeTimers.Clear();
        };
        Stage.Loaded += (_, _) =>
        {
            if (_active)
            {
                Stage.Focus(FocusState.Programmatic);
            }
        };
        Stage.LostFocus += (_, _) => CancelEscape();
        Activated += (_, e) =>
        {
            // Any state but Deactivated counts as active, including activation by a click.
            _active = e.WindowActivationState != WindowActivationState.Deactivated;
            if (_active)
            {
                Stage.Focus(FocusState.Programmatic);
            }
            else
            {
                CancelEscape();
            }
            // Coming back to the front asks the region window to look again.
            if (_active)
            {
                ApplyRegionSettings(_settings.Current);
                MinimizedChanged?.Invoke();
            }
        };
        Apply(settings.Current);
        ShowPhase();
    }


    private readonly HashSet<DispatcherQueueTimer> _fadeTimers = [];
    private StagePalette _palette = StagePalette.Night;

    private readonly SharingRevealGuard _sharingReveal = new();

    /// <summary>The slides studio always shows the pocket style, whatever the settings say.</summary>
    private AppSettings ForThisWindow(AppSettings settings)
    {
        // Returns the settings unchanged unless the slides studio needs the pocket style forced.
        return !_forSlides || settings.Style == PrompterStyle.UnderTheCamera
            ? settings
            : settings with { Style = PrompterStyle.UnderTheCamera };
    }

    private void Apply(AppSettings settings)
    {
        settings = ForThisWindow(settings);
        // Keep the window out of screen capture when the settings ask for it.
        NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);
        _surfaceRegion.HiddenFromCapture = settings.HideFromScreenSharing;
        var night = StagePalette.Night;

        // Increased contrast lifts the stage's palette only; the chrome stays on Night.
        var palette = night.WithIncreasedContrast(
            PrompterContrast.Increased(settings.PrompterIncreaseContrast));
        _palette = palette;
        Root.RequestedTheme = ElementTheme.Dark;
        Root.Background = new SolidColorBrush(night.Backdrop);
        // Only the pocket strip can be minimised.
        MinimizeButton.Visibility = settings.Style == PrompterStyle.UnderTheCamera
            ? Visibility.Visible : Visibility.Collapsed;
        SharingIcon.Glyph = settings.HideFromScreenSharing
            ? "\uED1A" : "\uE890";
        ResetSharingReveal();
        foreach (var button in new[] { PauseButton, SharingButton, StopButton, MinimizeButton })
        {
            button.Background = new SolidColorBrush(night.Backdrop);
            button.Foreground = new SolidColorBrush(night.Text);
            button.BorderBrush = new SolidColorBrush(night.BlendText(0.18));
        }
        // The status island keeps its own colours.
        Status.Background = new SolidColorBrush(StagePalette.StatusIsland.Ground);
        StatusTitle.Foreground = new SolidColorBrush(StagePalette.StatusIsland.Text);
        StatusHint.Foreground = new SolidColorBrush(StagePalette.StatusIsland.Secondary);
        MicLevelIcon.Foreground = new SolidColorBrush(StagePalette.StatusIsland.Secondary);
        MicLevelTrack.Background = new SolidColorBrush(StagePalette.StatusIsland.Secondary) { Opacity = 0.35 };
        MicLevelFill.Fill = new SolidColorBrush(night.Read);
        Stage.Palette = palette;
        Countdown.Palette = night;
        Countdown.Mirrored = settings.MirrorActive;
        Clock.Palette = night;
        Clock.BodyFontSize = settings.TextSize;
        Pace.Palette = night;
        Pace.BodyFontSize = settings.TextSize;
        Stage.Mirrored = settings.MirrorActive;
        Stage.DyslexiaFriendly = settings.DyslexiaFriendlyText;
        // The wing flag tells the stage it is laid out in full screen.
        Stage.Configure(settings.Lines, settings.Style == PrompterStyle.FullScreen, settings.TextSize);
        Place(settings);
        ApplyRegionSettings(settings);
    }

    private void Place(AppSettings settings)
    {
        if (settings.Style == PrompterStyle.FullScreen)
        {
            // The presenter is switched only on a change of style; text-size and contrast changes
            // do not reset the window.
            if (_placedStyle != PrompterStyle.FullScreen)
            {
                AppWindow.Move(new Windows.Graphics.PointInt32(_display.WorkArea.X, _display.WorkArea.Y));
                AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            }
        }
        else
        {
            if (_placedStyle != PrompterStyle.UnderTheCamera)
            {
                var presenter = OverlappedPresenter.Create();
                AppWindow.SetPresenter(presenter);
                presenter.IsAlwaysOnTop = true;
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = true;
                presenter.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false);
            }

            // The strip spans the work area's width at its top; the wings are sized
            // from the pocket layout.
            var scale = NativeWindow.Scale(this);
            var work = _display.WorkArea;
            // Layout works in DIPs; the window size is in pixels, hence the division and
            // multiplication by scale.
            var layout = PocketStageLayout.Make(work.Width / scale, Stage.PreferredWidth);
            var width = work.Width;
            var height = (int)Math.Ceiling(Stage.StripHeight * scale);
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                work.X + (work.Width - width) / 2,
                work.Y,
                width, height));
            // Whole pixels for the wing widths.
            LeftWing.Width = new GridLength(Math.Floor(layout.WingWidth * scale) / scale);
            RightWing.Width = new GridLength(Math.Ceiling(layout.WingWidth * scale) / scale);
            NativeWindow.UsePanelFrame(this);
        }

        // In full screen both lanes take the fixed wing width.
        if (settings.Style == PrompterStyle.FullScreen)
        {
            var lane = new GridLength(FullScreenWing);
            RightWing.Width = lane;
            LeftWing.Width = lane;
        }
        // Full screen: stage, region and countdown span all three columns; otherwise
        // they sit in the middle one.
        var fullScreen = settings.Style == PrompterStyle.FullScreen;
        foreach (var cell in new FrameworkElement[] { Stage, FsRegion, Countdown })
        {
            Grid.SetColumn(cell, fullScreen ? 0 : 1);
            Grid.SetColumnSpan(cell, fullScreen ? 3 : 1);
        }
        if (fullScreen)
        {
            // In full screen the status stack and the controls live in the right lane.
            Grid.SetRow(StatusStack, 0);
            Grid.SetColumn(StatusStack, 2);
            Grid.SetColumnSpan(StatusStack, 1);
            StatusStack.HorizontalAlignment = HorizontalAlignment.Stretch;
            Controls.Visibility = Visibility.Visible;
        }
        // The strip fixes the reading row to the stage height so the row below holds the overflow.
        ReadingRow.Height = fullScreen
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(Stage.StripHeight);
        _placedStyle = settings.Style;
        PlaceWingIslands();
        UpdateSurfaceRegion();
    }

    /// <summary>In full screen, the status stack moves to the bottom once the wing row
    /// for the current text width says the words leave it room; otherwise it stays
    /// centred.</summary>
    private void PlaceWingIslands()
    {
        // Stage.Block may be null before the first layout; the stack then stays centred.
        var givesWay = _placedStyle == PrompterStyle.FullScreen
            && Stage.Block is { } block
            && FullScreenWingLayout.Row(
                Root.ActualWidth, Stage.StripWidth * block.Reading.Scale, FullScreenWing)
                == FullScreenWingRow.BelowTheBlock;
        StatusStack.VerticalAlignment = givesWay ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        StatusStack.Margin = new Thickness(16, 0, 16, givesWay ? 16 : 0);
    }

    private void ShowPhase()
    {
        StopButton.IsEnabled = !_session.StopInFlight;
        if (_session.StopInFlight)
        {
            _hint.Stop();
        }

        // Reset triggers RefreshWing, which calls ShowPhase again; that inner pass finds no
        // question and does the normal work.
        if (_session.StopInFlight
            || _session.Phase is ReadingPhase.Ended or ReadingPhase.Ended)
        {
            // A stop in flight or a finished session leaves no question to ask.
            if (_stopRequests.IsAsking || _stopRequests.KeptVisible)
            {
                _stopRequests.Reset();
            }
        }
        // While the question or the Kept note shows, the rest of the phase display waits, the
        // clock feed included.
        if (_stopRequests.IsAsking || _stopRequests.KeptVisible)
        {
            // The question and the Kept note hold the status island.
            return;
        }

        FeedClock();

        // Once the session is live, the countdown overlay is done.
        if (_session.Phase == ReadingPhase.Reading && Countdown.IsUp)
        {
            Countdown.End();
        }

        if (_session.Phase is ReadingPhase.Ended or ReadingPhase.Ended)
        {
            ReleaseReadingBand();
        }

        // The ready timer starts only on entry to Loading, so _readySince marks the first moment
        // and the shown seconds keep counting.
        if (_session.Phase != ReadingPhase.Starting)
        {
            _ready.Stop();
        }
        else if (!_ready.IsRunning)
        {
            _readySince = Stopwatch.GetTimestamp();
            _ready.Start();
        }

        // Closed also shows Resume, but the button is disabled there since only Live and Paused
        // enable it.
        var (glyph, label) = _session.Phase switch
        {
            ReadingPhase.Paused or ReadingPhase.Ended => (PauseGlyph: "\uE768", PauseLabel: "Resume"),
            _ => (PauseGlyph: "\uE769", PauseLabel: "Pause"),
        };

        if (_session.Phase == ReadingPhase.Starting)
        {
            ShowStatus(ReadyTitle(), ReadyHint);
        }
        else if (_session.Phase is ReadingPhase.Reading or ReadingPhase.Paused or ReadingPhase.Ended)
        {
            // The session's own status, with the close hint once the session is closed.
            var status = _session.Status;
            // A null Detail falls back to the close hint in Closed, and to an empty hint
            // otherwise.
            var showHint = status.Detail ?? (_session.Phase == ReadingPhase.Ended ? "Esc to close" : "");
            ShowStatus(status.Title, showHint, status);
        }
        else
        {
            ShowStatus("");
        }
        PauseIcon.Glyph = glyph;
        PauseButton.IsEnabled = _session.Phase is ReadingPhase.Reading or ReadingPhase.Paused;
        AutomationProperties.SetName(PauseButton, label);
        AutomationProperties.SetName(StopButton,
            _session.Phase == ReadingPhase.Ended ? "Close" : "Stop");
        StopIcon.Glyph = _session.Phase == ReadingPhase.Ended ? "\uE8BB" : "\uE71A";
        StopIcon.Foreground = new SolidColorBrush(_session.Phase == ReadingPhase.Ended
            ? _palette.Text
            : Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30));

        if (_session.Phase == ReadingPhase.Reading)
        {
            // The meter is shown on every live pass.
            MicLevel.Opacity = 1;
            if (!_level.IsRunning)
            {
                _level.Start();
            }
        }
        else
        {
            _level.Stop();
            MicLevelFill.Width = 0;
            MicLevel.Opacity = 0;
        }
        PlaceHoverControls();
    }

    /// <summary>
    /// A running Esc hint or stop hint is not overwritten by a status change; ShowPhase runs when
    /// the hint timer ends.
    /// </summary>
    private void OnStatusChanged()
    {
        // A stop in flight owns the strip; otherwise a running hint keeps it until it ends.
        if (_session.StopInFlight || !_hint.IsRunning)
        {
            ShowPhase();
        }
    }

    private void ShowLevel()
    {
        // The loudest input since the last look, in dB.
        var peak = _session.TakeInputPeak();
        // The floor of 0.00001 (-100 dB) keeps Log10 away from zero; a peak of 0.1 gives -20 dB,
        // so the fill is (−20+60)/60 ≈ 67% of the 48 DIP track.
        var db = 20 * Math.Log10(Math.Max(peak, 0.00001));
        // -60 dB to 0 dB fills the track.
        MicLevelFill.Width = MicLevelTrack.Width * Math.Clamp((db + 60) / 60, 0, 1);
    }

    private string ReadyTitle()
    {
        // The extra 0.1 s lets a timer tick landing a little early round up; 1.95 s shows "1 s".
        var seconds = (int)(Stopwatch.GetElapsedTime(_readySince).TotalSeconds + 0.1);
        return seconds == 0
            ? "Getting ready…"
            : string.Create(CultureInfo.InvariantCulture, $"Getting ready… {seconds} s");
    }

    private void ShowReady()
    {
        // The start phase owns the strip.
        if (_session.Phase == ReadingPhase.Starting && !_hint.IsRunning)
        {
            ShowStatus(ReadyTitle(), ReadyHint);
        }
    }

    private void ShowStatus(string title, string hint = "", ReadingStatus? status = null)
    {
        StatusTitle.Text = title;
        StatusHint.Text = hint;
        StatusHint.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // A diagnostic note with no detail and no hint stays out of the corner.
        var corner = status is { Kind: ReadingStatusKind.Diagnostic, Detail: null }
            && hint.Length == 0;
        // A non-short-circuit OR of two bools; an empty title or a bare diagnostic hides the
        // island.
        Status.Visibility = (title.Length == 0) | corner ? Visibility.Collapsed : Visibility.Visible;
        Status.Opacity = 1;
        // Screen readers hear the status's spoken form where one is given, else the title.
        AutomationProperties.SetName(StatusTitle, status?.Spoken ?? title);
        _statusGlyph.Visibility = status is null ? Visibility.Collapsed : Visibility.Visible;
        if (status is not null)
        {
            _statusGlyph.Glyph = ReadingStatusGlyphs.For(status.Symbol);
            _statusGlyph.Foreground = new SolidColorBrush(ToneInk(status.Tone));
        }
    }

    private static Windows.UI.Color ToneInk(ReadingStatusTone tone)
    {
        return tone switch
        {
            ReadingStatusTone.Attention => Windows.UI.Color.FromArgb(255, 0xE8, 0xA3, 0x3D),
            ReadingStatusTone.Critical => Windows.UI.Color.FromArgb(255, 0xC7, 0x43, 0x34),
            _ => StagePalette.StatusIsland.Text
        };
    }

    /// <summary>How many skips the far display has followed.</summary>
    internal int FollowedSkips => _far.FollowedSkips;

    // ---- countdown -----------------------------------------------------------

    /// <summary>Count the speaker in; true when the count finishes, false when it is
    /// aborted or cannot start.</summary>
    internal Task<bool> CountdownAsync(int seconds)
    {
        // Continuations run asynchronously so whoever awaits the count does not resume inside the
        // countdown's callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _countdown = done;
        // _countdown is set before Begin so a cancel raised during Begin still completes this
        // task.
        if (!Countdown.Begin(seconds, () => done.TrySetResult(true)))
        {
            return Task.FromResult(false);
        }
        return done.Task;
    }

    private void OnCountdownCancelled()
    {
        _countdown?.TrySetResult(false);
        Close();
    }

    /// <summary>
    /// The countdown's number card is shown and spoken in the status island.
    /// </summary>
    private void OnCountdownPresented(CountdownPresentation presentation)
    {
        FeedClock();

        if (presentation.Kind != CountdownPresentationKind.Counting)
        {
            return;
        }

        var spoken = string.Create(CultureInfo.InvariantCulture, $"{presentation.Number}…");
        StatusTitle.Text = spoken;
        StatusHint.Visibility = Visibility.Collapsed;
        Status.Opacity = 1;
        Status.Visibility = Visibility.Visible;
        // The number is announced once per card, at zero progress, and not again for each progress
        // update.
        if (presentation.Progress == 0)
        {
            AutomationProperties.SetName(StatusTitle, spoken);
        }
    }

    /// <summary>
    /// Hand the talk phase, worked out from the session and the countdown, to the talk
    /// clock and the pace controller, so both stop and start together.
    /// </summary>
    private void FeedClock()
    {
        // One uptime sample feeds both the clock and the pace controller so they agree on when the
        // phase changed.
        var talkPhase = TalkClockPhases.From(_session.Phase, Countdown.Stage);
        var uptime = TalkClock.Uptime();
        _clock.PhaseChanged(talkPhase, uptime);
        _pace?.PhaseChanged(talkPhase, uptime);
        Clock.PhaseChanged(talkPhase);
        Pace.PhaseChanged();
    }

    /// <summary>
    /// The pace changed: tell the clock capsule whether a target is set and repaint it.
    /// </summary>
    private void SyncPace()
    {
        if (_pace is null)
        {
            return;
        }
        Clock.TargetArmed = _pace.HasTarget;
        Clock.Refresh();
    }

    // ---- stop flow -----------------------------------------------------------

    /// <summary>Ask whether to stop; the answer comes through the status island.</summary>
    internal bool RequestStop()
    {
        if (_session.StopInFlight)
        {
            return true;
        }

        // A stop asked for from the button or the host does not close the window afterwards,
        // unlike one from a close attempt.
        _closeAfterStop = false;
        if (IsMinimized)
        {
            Restore();
        }
        // The stop question is raised through StopRequests, whose answer comes back via
        // RefreshWing and the answer buttons.
        _stopRequests.Request(MainViewModel.StageOf(_session.Phase, false), true);
        return true;
    }

    /// <summary>Show a short hint in the status island; null clears it.</summary>
    internal void ShowStopHint(string? line)
    {
        // A stop in flight owns the status island, so hints are dropped.
        if (_session.StopInFlight)
        {
            return;
        }

        if (line == null)
        {
            _hint.Stop();
            ShowPhase();
            return;
        }

        ShowStatus(line);
        // Restarting the timer gives each new hint the full duration.
        _hint.Stop();
        _hint.Start();
    }
    /// <summary>
    /// Calling again after Closed has run does nothing.
    /// </summary>
    internal void CloseNow()
    {
        if (_closed)
        {
            return;
        }
        if (_session.StopInFlight)
        {
            // Let the running stop finish before the window goes.
            _closeAfterStop = true;
            StopAndMaybeClose();
            return;
        }
        // Set before Close so OnPrompterClosing lets this close through.
        _closeNow = true;
        Close();
    }

    /// <summary>
    /// _closeNow lets a close that was decided already through without asking again.
    /// </summary>
    private void OnPrompterClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeNow)
        {
            return;
        }

        // A stop already running cancels this close and finishes the stop first, then closes.
        if (_session.StopInFlight)
        {
            args.Cancel = true;
            _closeAfterStop = true;
            StopAndMaybeClose();
            return;
        }
        var stage = MainViewModel.StageOf(_session.Phase, false);
        // Only stages whose route is Ask hold the close back for the question.
        if (StopRequests.RouteFor(stage) != StopRoute.Ask)
        {
            return;
        }

        // The close is cancelled and comes back after a Stop answer, through _closeAfterStop.
        args.Cancel = true;
        _closeAfterStop = true;
        if (IsMinimized)
        {
            Restore();
        }
        _stopRequests.Request(stage, true);
    }

    /// <summary>
    /// The stop is started before the close checks, so even a kept or early-returned path still
    /// stops the session.
    /// </summary>
    private void StopAndMaybeClose()
    {
        // Read before StopAsync, since stopping changes the phase.
        var hadSession = _session.Phase is ReadingPhase.Reading or ReadingPhase.Paused;
        var task = _session.StopAsync();
        // A practice run that stops by itself keeps the window open, and without a pending close
        // there is nothing more to do.
        if (!_closeAfterStop || _session.PracticeAutoStop)
        {
            return;
        }

        _closeAfterStop = false;
        // A close already waiting on a stop task is not queued twice.
        if (_waitingToClose)
        {
            return;
        }
        // With no live or paused session, or a stop that finished at once, closing now skips the
        // wait.
        if (!hadSession || task.IsCompleted)
        {
            CloseNow();
            return;
        }

        _waitingToClose = true;
        var queue = DispatcherQueue;
        // The continuation runs on the thread pool, so the close is posted back to the window's
        // dispatcher.
        _ = task.ContinueWith(_ => UiDispatch.Post(queue, CloseNow), TaskScheduler.Default);
    }

    /// <summary>Question text, position, and answer visibility from <see cref="StopRequests"/>.</summary>
    private void RefreshWing()
    {
        // The question gets a tighter padding so its two buttons fit in the island.
        Status.Padding = _stopRequests.IsAsking
            ? new Thickness(8)
            : new Thickness(16, 8, 16, 8);

        if (_stopRequests.IsAsking)
        {
            ResetSharingReveal();
            ShowStatus("Stop reading?");
            StopQuestion.Visibility = Visibility.Visible;
            PlaceHoverControls();
            return;
        }

        StopQuestion.Visibility = Visibility.Collapsed;
        if (_stopRequests.KeptVisible)
        {
            // Keeping reading drops any close that waited on the answer.
            _closeAfterStop = false;
            ShowStatus("Kept reading");
            return;
        }

        ShowPhase();
    }

    private void OnStopAnswerClick(object sender, RoutedEventArgs e)
    {
        _stopRequests.Answer(true, MainViewModel.StageOf(_session.Phase, false));
    }

    private void OnKeepAnswerClick(object sender, RoutedEventArgs e)
    {
        _closeAfterStop = false;
        _stopRequests.Answer(false, MainViewModel.StageOf(_session.Phase, false));
    }

    private void TogglePause()
    {
        // While the start is still loading, the session only notes the press.
        if (_session.ReadyStart.IsLoading)
        {
            _session.NoteTransportPress();
            return;
        }

        if (_session.Phase == ReadingPhase.Reading)
        {
            _session.Pause();
        }
        else if (_session.Phase == ReadingPhase.Paused)
        {
            _session.Resume();
        }
    }

    private void OnStageKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // While the stop question is up, Enter keeps reading.
        if (_stopRequests.IsAsking && e.Key == VirtualKey.Enter)
        {
            OnKeepAnswerClick(sender, e);
            e.Handled = true;
            return;
        }
        // The countdown gets the first say over any key while it is up.
        if (Countdown.HandleKey(e.Key))
        {
            e.Handled = true;
            return;
        }
        // Tab goes to the far display first; focus moves only when it ignores the press.
        if (e.Key == VirtualKey.Tab && HandleTab(e))
        {
            e.Handled = true;
            return;
        }
        if (e.Key == VirtualKey.Escape)
        {
            // WasKeyDown marks auto-repeat, so the hold logic can tell a new press from a held
            // key.
            e.Handled = OnEscapeDown(e.KeyStatus.WasKeyDown);
            return;
        }
        var cmd = Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        switch (e.Key)
        {
            // Auto-repeat of a held Space is swallowed without being handled, so pause does not
            // flicker.
            case VirtualKey.Space when e.KeyStatus.WasKeyDown: return;
            case VirtualKey.Space:
                TogglePause();
                break;
            // The Ctrl guard binds to the whole or-pattern: both the main-row key and the keypad
            // key need Ctrl.
            case PlusKey or VirtualKey.Add when cmd:
                _settings.Update(s => s with { TextSize = s.TextSize + TextSizeStep });
                break;
            case MinusKey or VirtualKey.Subtract when cmd:
                _settings.Update(s => s with { TextSize = s.TextSize - TextSizeStep });
                break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Offer the Tab press, with or without Ctrl, to the far display. Returns
    /// false when it ignores the press.</summary>
    private bool HandleTab(KeyRoutedEventArgs e)
    {
        var control = Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        return _far.Tab(control, e.KeyStatus.WasKeyDown) != FarTabResult.PassThrough;
    }

    /// <summary>The far display's skipped run changed: show it on the stage.</summary>
    private void OnMainSkipChanged()
    {
        Stage.SetSkippedRun(_far.MainSkip);
    }

    [LoggerMessage(LogLevel.Information,
        "Far display: main_skip differs, engine {Engine}, painted {Local} " +
        "(the painted run is the one worked out here)")]
    private static partial void LogMainSkipDiffers(
        ILogger logger, WordRun? engine, WordRun? local);

    private void OnMainSkipDiffered(WordRun? engine, WordRun? local)
    {
        LogMainSkipDiffers(_log, engine, local);
    }

    /// <summary>The far display changed: make sure it has somewhere to show.</summary>
    private void OnFarChanged()
    {
        if (_region == null)
        {
            EnsureRegion();
        }
    }

    /// <summary>
    /// Run work after a delay on the window's own dispatcher; the timers stop when the
    /// window closes.
    /// </summary>
    private void ScheduleOnUi(TimeSpan delay, Action work)
    {
        // Every timer is tracked in _fadeTimers so Closed can stop those still pending; each one
        // removes itself after running.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        _fadeTimers.Add(timer);
        timer.Tick += (_, _) => UiDispatch.Run(() =>
        {
            timer.Stop();
            _fadeTimers.Remove(timer);
            work();
        });
        timer.Start();
    }

    private SecondRegionWindow? EnsureRegion()
    {
        // Once region creation failed or the window closed, no further region is made; a
        // suppressed far display needs none.
        if (_regionGone || _far.Suppressed)
        {
            return null;
        }
        // Full screen shows the far display inside this window, not in a separate region window.
        if (ForThisWindow(_settings.Current).Style == PrompterStyle.FullScreen)
        {
            _fullScreenRegion.EnsureAttached();
            return null;
        }
        if (_region is not null)
        {
            return _region;
        }
        try
        {
            _region = WindowBirth.Tiny(() => new SecondRegionWindow(
                _session, _far, Stage, AppWindow, _display, ReturnFocus));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or ArgumentException or UnauthorizedAccessException)
        {
            _regionGone = true;
            return null;
        }
        ApplyRegionSettings(_settings.Current);
        _region.Refresh();
        return _region;
    }

    private void ReturnFocus()
    {
        if (_regionGone)
        {
            return;
        }
        Activate();
        Stage.Focus(FocusState.Programmatic);
    }

    private void ApplyRegionSettings(AppSettings settings)
    {
        settings = ForThisWindow(settings);
        var wing = settings.Style == PrompterStyle.FullScreen;
        _fullScreenRegion.ApplyAppearance(_palette, settings.MirrorActive);
        _fullScreenRegion.Active = wing;
        if (_region is not { } region)
        {
            return;
        }
        // The region window shows only in the pocket style while this window is not minimised.
        region.Enabled = !wing && !IsMinimized;
        region.ApplyAppearance(_palette, settings.MirrorActive, settings.HideFromScreenSharing);
        // In the pocket style the region lines up with the left wing's current width.
        region.WingDips = wing ? FullScreenWing : LeftWing.Width.Value;
    }

    /// <summary>Releasing Esc settles a running hold.</summary>
    private void OnStageKeyUp(object sender, KeyRoutedEventArgs e)
    {
        // KeyUp settles the hold only for Esc, and only when a hold was running.
        if (e.Key != VirtualKey.Escape || !_escape.KeyUp(out var action))
        {
            return;
        }
        ApplyEscape(action);
        _escapeTick.Stop();
        e.Handled = true;
    }

    /// <summary>
    /// Always returns true, so Esc never goes further than the stage.
    /// </summary>
    private bool OnEscapeDown(bool isRepeat)
    {
        if (_session.StopInFlight)
        {
            return true;
        }

        // Only the first press of a hold counts as a tap for the stop requests; repeats feed only
        // the hold.
        if (!isRepeat)
        {
            _stopRequests.EscapeTapped(MainViewModel.StageOf(_session.Phase, false));
        }

        if (_escape.KeyDown(isRepeat, EscapeHold.HoldsIn(_session.Phase), out var action))
        {
            ApplyEscape(action);
            // The repeating tick is needed only while the hold is still building; a Stop result
            // has already acted.
            if (_escape.IsHolding && action != EscapeHoldAction.Stop && !_escapeTick.IsRunning)
            {
                _escapeTick.Start();
            }
            return true;
        }

        // Where the hold does not apply, Esc closes a closed window or stops reading.
        if (_session.Phase == ReadingPhase.Ended)
        {
            Close();
        }
        else
        {
            _session.Stop();
        }
        return true;
    }

    /// <summary>Act on what the Esc hold decided: show the hint, or stop.</summary>
    private void ApplyEscape(EscapeHoldAction action)
    {
        // A stop already in motion owns the strip.
        if (_session.StopInFlight)
        {
            return;
        }

        switch (action)
        {
            case EscapeHoldAction.ShowHint:
                // A short press: say how to stop.
                _escapeTick.Stop();
                ShowStatus("Hold Esc to stop");
                _hint.Stop();
                _hint.Start();
                break;
            case EscapeHoldAction.Stop:
                _escapeTick.Stop();
                _session.Stop();
                break;
        }
    }

    /// <summary>
    /// The reading line moved: pass its band, in screen pixels, on to the magnifier follow.
    /// </summary>
    private void OnReadingLineMoved()
    {
        // Band edges arrive in DIPs and are scaled to screen pixels with the client origin so the
        // magnifier can follow them.
        var (low, high) = Stage.ReadingBand;
        var scale = NativeWindow.Scale(this);
        var (left, top) = ReadingBandCaret.ClientOrigin(NativeWindow.Handle(this));
        _magnifier.ReadingLineMoved(
            left, top,
            AppWindow.ClientSize.Width, low * scale, high * scale);
    }

    /// <summary>
    /// <see cref="MagnifierFollow"/> said the reading band moved: hand it to the caret,
    /// creating the caret on first use.
    /// </summary>
    private void RaiseReadingBand(BandRect band)
    {
        (_band ??= new ReadingBandCaret(NativeWindow.Handle(this))).Raise(band);
    }

    private void ReleaseReadingBand()
    {
        _band?.Dispose();
        _band = null;
    }

    private void CancelEscape()
    {
        _escape.Cancel();
        _escapeTick.Stop();
    }

    /// <summary>
    /// Whether Esc is physically down right now.
    /// </summary>
    private static bool EscapeIsDown()
    {
        // Negative means the key is down now.
        return GetAsyncKeyState((int)VirtualKey.Escape) < 0;
    }

    private void OnPracticeDoneClick(object sender, RoutedEventArgs e)
    {
        _session.Stop();
    }

    [LibraryImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    private static partial short GetAsyncKeyState(int virtualKey);

    private void OnPauseClick(object sender, RoutedEventArgs e)
    {
        TogglePause();
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        // A countdown that is up is cancelled, which closes the window, not just the count.
        if (Countdown.IsUp)
        {
            // The same answer the abort key gives.
            OnCountdownCancelled();
            return;
        }
        // In Closed the Stop button acts as Close.
        if (_session.Phase == ReadingPhase.Ended)
        {
            Close();
        }
        else
        {
            // Otherwise a stop is asked for through the question, not done at once.
            RequestStop();
        }
    }

    private void OnSharingClick(object sender, RoutedEventArgs e)
    {
        // Elapsed time since timestamp 0 gives a monotonic clock for the confirmation window.
        var now = Stopwatch.GetElapsedTime(0L);
        // Revealing needs two clicks within the confirmation window; the first only widens the
        // button to ask, and the reset timer undoes that.
        if (!_sharingReveal.Request(_settings.Current.HideFromScreenSharing, now))
        {
            SharingButton.Width = 80;
            SharingButton.Padding = new Thickness(6, 0, 6, 0);
            SharingRevealText.Visibility = Visibility.Visible;
            AutomationProperties.SetName(SharingButton, "Show RALVALIA in screen sharing? Click again to confirm");
            ToolTipService.SetToolTip(SharingButton,
                "Show RALVALIA in screen sharing? Click again to confirm");
            _sharingReset.Stop();
            _sharingReset.Start();
            return;
        }

        ResetSharingReveal();
        // The Changed handler calls Apply, which resets the button's label to the new state.
        _settings.Update(s => s with { HideFromScreenSharing = !s.HideFromScreenSharing });
    }

    private void ResetSharingReveal()
    {
        _sharingReset.Stop();
        _sharingReveal.Reset();
        SharingRevealText.Visibility = Visibility.Collapsed;
        SharingButton.Width = 28;
        SharingButton.Padding = new Thickness(0);
        var toggle = _settings.Current.HideFromScreenSharing
            ? "Show RALVALIA in screen sharing"
            : "Hide RALVALIA from screen sharing";
        AutomationProperties.SetName(SharingButton, toggle);
        ToolTipService.SetToolTip(SharingButton, toggle);
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }
        // The region window is told at once, as minimising does not raise Activated with a new
        // front state.
        presenter.Minimize();
        ApplyRegionSettings(_settings.Current);
        MinimizedChanged?.Invoke();
    }

    /// <summary>After each layout pass: place the hover controls and the stop question,
    /// then refresh the surface region.</summary>
    private void OnSurfaceLayoutUpdated(object? sender, object e)
    {
        PlaceHoverControls();
        PlaceConsentRail();
        UpdateSurfaceRegion();
    }

    /// <summary>
    /// Runs from layout, timers and phase changes alike; _placingHover keeps a nested layout pass
    /// from re-entering while controls are being moved, and a zero-height root means nothing is
    /// measured yet.
    /// </summary>
    private void PlaceHoverControls()
    {
        if (_closed || _placingHover || Root.ActualHeight <= 0)
        {
            return;
        }

        _placingHover = true;
        try
        {
            // Order is fixed: Status first, then the pace surfaces reversed, then the clock and
            // the Done button; indexes into this array are kept as island ids.
            var elements = new FrameworkElement[] { Status }
                .Concat(Enumerable.Reverse(Pace.Surfaces))
                .Append(Clock.Surface)
                .Append(PracticeDone)
                .ToArray();
            var islands = new List<StageHoverPlacement.Island>();
            for (var index = 0; index < elements.Length; index++)
            {
                var element = elements[index];
                if (element.Visibility != Visibility.Visible || element.ActualHeight <= 0)
                {
                    continue;
                }
                // An island that has faded out is skipped, unless it is the one that gave
                // way to the controls.
                if (element.Opacity == 0 && element != _givingIsland)
                {
                    continue;
                }
                if (element.Parent is FrameworkElement parent
                    && parent.Visibility != Visibility.Visible)
                {
                    continue;
                }
                var bounds = element.TransformToVisual(Root)
                    .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
                // Status and PracticeDone are marked as the islands that may give way to the
                // controls.
                islands.Add(new StageHoverPlacement.Island(
                    index,
                    bounds.Top,
                    bounds.Bottom,
                    element == Status || element == PracticeDone));
            }
            var target = StageHoverPlacement.Make(ReadingRow.ActualHeight, islands);
            // A narrow strip, or one with no free lane, puts the controls in the row below.
            var aside = _placedStyle != PrompterStyle.FullScreen
                && (RightWing.ActualWidth < 220 || target.Top is null);
            Grid.SetRow(Controls, aside ? 1 : 0);
            Grid.SetColumn(Controls, aside ? 0 : 2);
            Grid.SetColumnSpan(Controls, aside ? 3 : 1);
            Controls.HorizontalAlignment = aside
                ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // A pending sharing confirmation keeps the controls up even without hover, so the
            // second click can land.
            var showing = _hoverRequested || SharingRevealText.Visibility == Visibility.Visible;
            // Hover shows the controls only while live or paused, and not while the start
            // is loading, the countdown is up or the stop question is asked.
            if (showing)
            {
                showing = _session.Phase is ReadingPhase.Reading or ReadingPhase.Paused;
            }
            // In the wing lane the controls follow only when the placement found a top for them.
            var follow = showing
                && !_session.ReadyStart.IsLoading
                && !Countdown.IsUp
                && !_stopRequests.IsAsking
                && (aside || target.Top is not null);
            // The island the controls take the place of fades out meanwhile.
            var giving = follow && !aside && target.GivesWay is { } cut ? elements[cut] : null;
            // Only a change of giving island touches opacity and accessibility, so the faded
            // island comes back in full before a new one fades.
            if (_givingIsland != giving)
            {
                if (_givingIsland is { } resting)
                {
                    resting.Opacity = 1;
                    AutomationProperties.SetAccessibilityView(resting, AccessibilityView.Content);
                }
                _givingIsland = giving;
                if (giving is not null)
                {
                    giving.Opacity = 0;
                    // The faded island leaves the accessibility tree while the controls cover it,
                    // and goes back in when it is restored.
                    AutomationProperties.SetAccessibilityView(giving, AccessibilityView.Raw);
                }
            }
            Controls.Margin = aside
                ? new Thickness(16, 8, 16, 8)
                : new Thickness(16, target.Top ?? 0, 0, 0);
            Controls.Opacity = follow ? 1 : 0;
            Controls.IsHitTestVisible = follow;
            UpdateSurfaceRegion();
        }
        finally
        {
            _placingHover = false;
        }
    }

    private void PlaceConsentRail()
    {
        // Full screen keeps the status stack in the right lane, so only the strip styles are
        // rearranged here.
        if (_closed || Root.ActualWidth <= 0 || _placedStyle == PrompterStyle.FullScreen)
        {
            return;
        }
        // The stop question drops into the row below when the right wing is under 218 DIPs wide.
        var askInStrip = _stopRequests.IsAsking && RightWing.ActualWidth < 218;
        Grid.SetRow(StatusStack, askInStrip ? 1 : 0);
        Grid.SetColumn(StatusStack, askInStrip ? 0 : 2);
        Grid.SetColumnSpan(StatusStack, askInStrip ? 3 : 1);
        StatusStack.HorizontalAlignment = askInStrip
            ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        if (askInStrip)
        {
            // A wing too narrow for the question moves it into the row below the strip.
            StatusStack.Margin = new Thickness(16, 8, 16, 8);
        }
        else
        {
            PlaceWingIslands();
        }
        // Hover controls are hidden while the question uses the row below, so the two never share
        // it.
        Controls.Visibility = askInStrip ? Visibility.Collapsed : Visibility.Visible;
        // The window grows by the tallest visible element in the row below the strip.
        var tall = 0.0;
        foreach (var row in new FrameworkElement[] { Controls, StatusStack })
        {
            if (Grid.GetRow(row) == 1 && row.Visibility == Visibility.Visible)
            {
                row.Measure(new Windows.Foundation.Size(Root.ActualWidth, double.PositiveInfinity));
                tall = Math.Max(tall, row.DesiredSize.Height);
            }
        }
        // Example: a strip of 120 DIPs with a 40 DIP row below at scale 1.5 gives Ceiling(160 ×
        // 1.5) = 240 pixels tall.
        var height = (int)Math.Ceiling((Stage.StripHeight + tall) * NativeWindow.Scale(this));
        // Resizing only on a real change keeps this layout-pass handler from setting off another
        // layout pass for nothing.
        if (AppWindow.Size.Height != height)
        {
            AppWindow.Resize(new Windows.Graphics.SizeInt32(AppWindow.Size.Width, height));
        }
    }

    /// <summary>Hand the surface region the rounded islands painted on the window, each
    /// with its corner radius and edge colour.</summary>
    private void UpdateSurfaceRegion()
    {
        if (_closed)
        {
            return;
        }
        // Islands are matched to edge colours against the root backdrop, blended from an
        // opaque-black start.
        var ground = BrushOver(0, Root.Background);
        (FrameworkElement surface, double radius, uint ground) Surface(FrameworkElement element, double radius) =>
            (element, radius, SurfaceEdgeRgb(element, ground));
        var islands = new List<(FrameworkElement surface, double radius, uint ground)>
        {
            Surface(Stage, 10),
            Surface(Status, 10),
            Surface(Clock.Surface, 10),
            Surface(PracticeBadge, 10),
            Surface(PracticeDone, 10),
            Surface(MicLevel, 4),
            Surface(PauseButton, 14),
            Surface(SharingButton, 14),
            Surface(StopButton, 14),
            Surface(MinimizeButton, 14)
        };
        islands.AddRange(Pace.Surfaces.Select(surface => Surface(surface, 10)));
        _surfaceRegion.Update(_placedStyle == PrompterStyle.FullScreen, islands);
    }

    /// <summary>
    /// A border's edge colour blends its background over the ground, then its border brush when it
    /// has one.
    /// </summary>
    private static uint SurfaceEdgeRgb(FrameworkElement element, uint ground) => element switch
    {
        Border border => BrushOver(BrushOver(ground, border.Background),
            border.BorderThickness.Left > 0 ? border.BorderBrush : null),
        Control control => BrushOver(ground, control.Background),
        Panel panel => BrushOver(ground, panel.Background),
        _ => ground
    };

    /// <summary>
    /// Only solid brushes change the colour; any other brush leaves the colour beneath.
    /// </summary>
    private static uint BrushOver(uint under, Microsoft.UI.Xaml.Media.Brush? brush) =>
        brush is SolidColorBrush solid
            ? RoundedIslandRaster.Over(
                under, solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B, solid.Opacity)
            : under;

    private void OnStripPlacementChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // The surface region follows only moves and show/hide; size changes come through layout.
        if (args.DidPositionChange || args.DidVisibilityChange)
        {
            _surfaceRegion.FollowWindow();
        }
    }

    private void OnRevealed(nint hwnd)
    {
        // Revealed is raised for any window, so only this window's handle counts.
        if (!_closed && hwnd == NativeWindow.Handle(this))
        {
            _surfaceRegion.FollowWindow();
        }
    }

    private void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        _hoverLinger.Stop();
        // The controls show after the dwell time, not on the first touch of the pointer.
        if (!_hoverRequested && !_hoverDwell.IsRunning)
        {
            _hoverDwell.Start();
        }
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _hoverDwell.Stop();
        // Leaving starts the linger only if the controls were shown; a dwell not finished is just
        // dropped.
        if (_hoverRequested)
        {
            _hoverLinger.Start();
        }
    }
}
