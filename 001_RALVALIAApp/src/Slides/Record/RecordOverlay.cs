using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Controls;
using RALVALIA.App.Slides.Host;
using RALVALIA.App.Slides.Present;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Slides.Rendering;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using Windows.UI.ViewManagement;
using AutomationNotificationKind = Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationKind;
using AutomationNotificationProcessing = Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationProcessing;
using Binding = Microsoft.UI.Xaml.Data.Binding;
using Color = Windows.UI.Color;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Point = Windows.Foundation.Point;

namespace RALVALIA.App.Slides.Record;

/// <summary>
/// Whole of the recording experience in one window, in one place: the countdown,
/// the notices and Stop (over the slide), the confirmation before stopping, the
/// result card that follows the take, and the keyboard.
///
/// Recording is presenting: the stage mirrors the slide the audience already sees.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1506", Justification = "State-driven overlay")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Robustness", "CA1031", Justification = "Recovery happens elsewhere")]
public sealed class RecordOverlay : UserControl, IDisposable
{
    /// <summary>
    /// Where the working, done and problem card sits above the window foot when no
    /// inset is supplied.
    /// </summary>
    public const double DefaultToastBottomInset = 64;

    bool _cardAnimationPending;

    /// <summary>
    /// The card's bottom inset: above the thumbstrip while a take is shown, above
    /// the window foot before then. A callback rather than a height because the
    /// strip is built lazily.
    /// </summary>
    public Func<double>? ToastBottomInset { get; set; }
    // The recording stage is the same 1280×720 the deck is authored on, fitted into
    // whatever space there is.
    const double StageWidth = 1280, StageHeight = 720;
    // A slide that has not said what it is yet is waited on a little, not discarded:
    // the state can land a frame before the deck re-shows on the new context.
    const int LoadRetries = 3;
    // The virtual-key code of the period key, which VirtualKey does not name.
    const int PeriodKey = 190;

    // Recording never starts until the audience has the real slide, so this surface
    // mirrors what they see rather than asking to be drawn twice. IPresenter is the
    // single owner of where they are.
    readonly RecordViewModel _flow;
    readonly IPresenter _presenter;
    readonly ISlideSurface _surface;        // the stage: the presenter's projection
    readonly ISlideSurface _thumbnail;      // the same picture, small, for the result card
    readonly ISlideDisplaySource _displays; // the same pictures back, for the strip
    readonly PresenterCameraBubble _bubble;
    readonly DispatcherQueueTimer _tick;
    readonly UISettings _ui = new();        // animation effects and colour changes
    readonly AccessibilitySettings _accessibility = new();
    readonly Dictionary<string, SolidColorBrush> _palette = new(StringComparer.Ordinal);
    readonly ResourceDictionary _recordResources;
    ThemeSettings? _themeSettings;

    // The recording screen itself: a dark surface owning its whole window for
    // the duration of a take.
    readonly Grid _screen = new()
    {
        Visibility = Visibility.Collapsed,
        RequestedTheme = ElementTheme.Dark,
        TabFocusNavigation = KeyboardNavigationMode.Cycle
    };
    readonly Grid _stage = new()
    {
        Width = StageWidth,
        Height = StageHeight,
        Background = new SolidColorBrush(Colors.Black)
    };
    readonly Border _scrim = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    readonly StackPanel _countdown = new()
    {
        Spacing = 20,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false
    };
    readonly TextBlock _number = new()
    {
        FontSize = 92,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    readonly ProgressRing _ring = new() { Width = 188, Height = 188, IsIndeterminate = false, Minimum = 0, Maximum = 100, Value = 100 };
    readonly Ellipse _dot = new() { Width = 10, Height = 10 };
    readonly Ellipse _pulse = new() { Width = 18, Height = 18, Opacity = 0 };
    readonly TextBlock _elapsed = new() { FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Text = "00:00" };
    readonly Button _cancel = new() { Content = "Cancel" };
    readonly Button _stop = new();
    readonly StackPanel _barActions = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 16, 0)
    };
    const string MarkTip = "Mark on the slide · the tools are never in the video";
    const string MarkNotReady =
        "Marking needs the slide on screen first · press Mark again in a moment";
    readonly PresenterFilmstrip _strip;
    readonly Viewbox _slideBox = new() { Stretch = Stretch.Uniform };
    readonly Button _mark = new() { Visibility = Visibility.Collapsed };
    PresentAnnotateMode? _annotate;
    Window? _activatedWindow;
    bool _stripBuilt;
    bool _stageRegistered;
    readonly Grid _dragRegion = new() { IsHitTestVisible = false };
    readonly StackPanel _notices = new()
    {
        Spacing = 8,
        MaxWidth = 680,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(16, 16, 16, 0)
    };
    readonly Grid _confirm = new() { Visibility = Visibility.Collapsed, TabFocusNavigation = KeyboardNavigationMode.Cycle };
    readonly Button _keep = new() { Content = "Keep recording" };
    readonly Button _save = new() { Content = "Stop and save" };
    readonly Border _cardHost = new()
    {
        Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(16, 0, 16, DefaultToastBottomInset),
        MaxWidth = 560
    };
    // The result card's miniature: the same renderer with nothing shown yet, so the
    // card appears at once and the picture arrives when the deck does.
    readonly Grid _thumbnailHost = new() { Width = SlidesResultToastView.PictureWidth, Height = SlidesResultToastView.PictureHeight };
    readonly Viewbox _thumbnailViewbox = new() { Stretch = Stretch.Uniform };
    RecordWindowChrome? _chrome;
    RecordPhase? _shownCard;
    IReadOnlyList<RecordProblem> _shownNotices = [];
    DateTimeOffset _countdownSince;
    int _lastNumber;
    string _slideKey = "";
    string? _thumbnailKey;
    bool _occupied;
    bool _confirmed;
    bool _wasCountdown;
    Control? _previousFocus;
    bool _disposed;

    /// <summary>
    /// "Record slides only", for the one refusal that needs the person's word
    /// rather than something they can fix in Settings: a camera that is there but
    /// turned off reads exactly like one that is unplugged.
    /// </summary>
    internal Action? RecordSlidesOnly { get; set; }

    /// <summary>Where the overlay traces, when something needs the diagnostics log.</summary>
    public static Action<string>? Trace { get; set; }

    public RecordOverlay(RecordViewModel flow, IRecorder recorder, IPresenter presenter, ISlideSurfaceFactory surfaces, ISlideDisplaySource displays)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(surfaces);
        ArgumentNullException.ThrowIfNull(displays);
        _flow = flow;
        _presenter = presenter;
        _displays = displays;
        _surface = surfaces.Create();
        _thumbnail = surfaces.Create();
        _thumbnailViewbox.Child = _thumbnail.Element;
        _bubble = new PresenterCameraBubble(recorder);
        _bubble.SetStageSize(StageWidth, StageHeight);
        // Clicking the strip goes through the live presenter's jump when there is one, otherwise
        // through GoTo.
        _strip = new PresenterFilmstrip(displays, surfaces is RendererSlideSurfaceFactory renderer ? renderer.Renderer : null,
            presenter is PresentViewModel live ? live.JumpToSlide : presenter.GoTo);

        RequestedTheme = ElementTheme.Dark;
        _recordResources = new() { Source = new("ms-appx:///Slides/Record/RecordResources.xaml") };
        Resources.MergedDictionaries.Add(_recordResources);
        _screen.Background = Palette("Stage");
        _scrim.Background = Palette("SlideScrim");
        _confirm.Background = Palette("ConfirmScrim");
        _number.Foreground = Palette("White");
        _number.RenderTransform = new ScaleTransform();
        _number.RenderTransformOrigin = new Point(0.5, 0.5);
        _elapsed.Foreground = Palette("White");
        _ring.Foreground = Palette("Gold");
        _ring.Background = Palette("Ring");
        _pulse.Fill = Palette("Red");
        Typography.SetNumeralAlignment(_number, FontNumeralAlignment.Tabular);
        Typography.SetNumeralAlignment(_elapsed, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAccessibilityView(_dot, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_pulse, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_ring, AccessibilityView.Raw);
        AutomationProperties.SetLiveSetting(_elapsed, AutomationLiveSetting.Polite);

        _countdown.Children.Add(new Grid { Width = 188, Height = 188, Children = { _ring, _number } });
        _countdown.Children.Add(new TextBlock
        {
            Text = "Get ready",
            FontSize = 17,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = Palette("White"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        AutomationProperties.SetAutomationId(_countdown, "Countdown");
        AutomationProperties.SetLiveSetting(_countdown, AutomationLiveSetting.Polite);

        _slideBox.Child = _surface.Element;
        _stage.Children.Add(_slideBox);
        _stage.Children.Add(_scrim);
        _stage.Children.Add(_bubble);

        var screen = new Grid
        {
            Background = Palette("Stage"),
            Children =
            {
                new Viewbox { Stretch = Stretch.Uniform, Child = _stage },
                _countdown,
                _notices,
                _confirm
            }
        };
        Grid.SetRow(screen, 1);
        _screen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        _screen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _screen.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _screen.Children.Add(BuildBar());
        _screen.Children.Add(screen);
        // The strip is the same component the presenter screen clicks between
        // slides with.
        Grid.SetRow(_strip, 2);
        // Thumbnails need the breathing room they were sized against.
        _strip.Margin = new Thickness(16, 0, 16, 0);
        _screen.Children.Add(_strip);

        BuildConfirm();
        Content = new Grid { Children = { _screen, _cardHost } };

        AutomationProperties.SetAutomationId(this, "SlidesRecord");

        _screen.PreviewKeyDown += OnKeyDown;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ActualThemeChanged += OnActualThemeChanged;

        // Ticks run every 50 ms, 20 per second, and only while a take owns the window.
        _tick = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _tick.Interval = TimeSpan.FromMilliseconds(50);
        _tick.IsRepeating = true;
        _tick.Tick += OnTick;
        _flow.PropertyChanged += OnFlowChanged;
        _flow.Announcement += OnAnnouncement;
        _presenter.StateChanged += OnPresenterState;
        Render();
    }

    SolidColorBrush Palette(string name)
    {
        if (_palette.TryGetValue(name, out var brush))
        {
            return brush;
        }

        // Brushes are cached by name and shared. RefreshPalette recolours them in place, so every
        // element that uses one follows a theme or contrast change without being restyled.
        brush = new(PaletteColor(name));
        _palette.Add(name, brush);
        return brush;
    }

    Color PaletteColor(string name)
    {
        // High contrast picks its own theme dictionary. A name is looked up as
        // "Record{name}Brush", for example "RecordRedBrush".
        var theme = _accessibility.HighContrast ? "HighContrast" : "Default";
        var dictionary = (ResourceDictionary)_recordResources.ThemeDictionaries[theme];
        return ((SolidColorBrush)dictionary[$"Record{name}Brush"]).Color;
    }

    void RefreshPalette()
    {
        if (_disposed)
        {
            return;
        }

        foreach (var (name, brush) in _palette)
        {
            brush.Color = PaletteColor(name);
        }
    }

    /// <summary>
    /// UISettings raises ColorValuesChanged off the UI thread, so the recolour is queued onto this
    /// control's dispatcher.
    /// </summary>
    void QueuePaletteRefresh() => DispatcherQueue.TryEnqueue(RefreshPalette);

    void OnActualThemeChanged(FrameworkElement sender, object args) => RefreshPalette();

    void OnThemeSettingsChanged(ThemeSettings sender, object args) => QueuePaletteRefresh();

    void OnColorValuesChanged(UISettings sender, object args) => QueuePaletteRefresh();

    static void SetAutomationName(DependencyObject element, string name)
    {
        AutomationProperties.SetName(element, name);
        AutomationProperties.SetAutomationId(element, name);
    }

    static void StyleButton(Button button, bool primary = false, bool stop = false)
    {
        button.MinHeight = 32;
        button.Height = 32;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.CornerRadius = new CornerRadius(9);
        button.FontSize = 13;
        button.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        if (primary)
        {
            button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }

        if (stop && Application.Current.Resources.TryGetValue("RalvaliaRecordButtonStyle", out var style)
            && style is Style recordButtonStyle)
        {
            button.Style = recordButtonStyle;
        }

        if (button.Content is string label)
        {
            SetAutomationName(button, label);
        }
    }

    /// <summary>
    /// Let this window's content reach up into the title bar and keep the caption
    /// buttons clear: the action buttons move in by the inset the caption controls
    /// take.
    /// </summary>
    public void AttachWindow(Microsoft.UI.Xaml.Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Reattaching replaces the chrome, and the earlier chrome is disposed first.
        _chrome?.Dispose();
        _chrome = new(window, _dragRegion, _barActions, inset =>
        {
            _barActions.Margin = new(0, 0, 16 + inset, 0);
        });
        _chrome.SetRecording(_flow.OccupiesWindow);
        // The handler is moved off the previous window so that only the current one cancels
        // marking when it is deactivated.
        if (_activatedWindow != null)
        {
            _activatedWindow.Activated -= OnWindowActivated;
        }

        _activatedWindow = window;
        window.Activated += OnWindowActivated;
    }

    internal void AttachAnnotate(PresentAnnotateMode? annotate)
    {
        // Only the first mode supplied is kept. Later calls, and any call after Dispose, are
        // ignored.
        if (_disposed || _annotate != null || annotate == null)
        {
            return;
        }

        _annotate = annotate;
        annotate.ActiveChanged += OnAnnotateChanged;
    }

    void RegisterStage()
    {
        if (_annotate is not { } annotate || _stageRegistered)
        {
            return;
        }

        // The box may be holding some other grid. That grid's children are cleared before the
        // stage surface takes its place.
        if (!ReferenceEquals(_slideBox.Child, _surface.Element))
        {
            if (_slideBox.Child is Grid old)
            {
                old.Children.Clear();
            }
        }

        _slideBox.Child = _surface.Element;
        // Registration happens once per occupation. _stageRegistered keeps a second attach from
        // registering twice.
        annotate.Register(_slideBox, _surface.Element, true);
        _stageRegistered = true;
    }

    void UnregisterStage()
    {
        if (_annotate is not { } annotate || !_stageRegistered)
        {
            return;
        }

        annotate.Unregister(_slideBox);
        _stageRegistered = false;
    }

    void OnMarkClick(object sender, RoutedEventArgs args)
    {
        if (_annotate is not { } annotate)
        {
            return;
        }

        // Toggle either disarms, arms, or refuses. Only the case where the mark was off before and
        // is still off afterwards is a refusal.
        var wasActive = annotate.IsActive;
        annotate.Toggle();
        if (wasActive || annotate.IsActive)
        {
            return;
        }

        // Arming was refused. A disabled Mark button would do the same job
        // silently, so name what is wrong.
        var peer = FrameworkElementAutomationPeer.FromElement(_screen)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(_screen);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            MarkNotReady, "RalvaliaRecord");
    }

    void OnAnnotateChanged()
    {
        if (_disposed || _annotate is not { } annotate)
        {
            return;
        }

        AutomationProperties.SetItemStatus(_mark, annotate.IsActive ? "On" : "Off");
        if (annotate.IsActive)
        {
            _mark.Background = Palette("Muted");
            _mark.BorderBrush = Palette("White");
            return;
        }

        _mark.ClearValue(Control.BackgroundProperty);
        _mark.ClearValue(Control.BorderBrushProperty);
        // Return focus to the screen's own control while the take is still
        // recording.
        if (_occupied && !_confirmed)
        {
            FocusScreen();
        }
    }

    void OnWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            // Any stroke in progress is dropped when the window loses activation.
            _annotate?.CancelInput();
        }
    }

    /// <summary>The slide the take will record, as soon as the deck knows it — so
    /// the card carries a picture rather than waiting for the recording to
    /// finish.</summary>
    public void SetFirstVisibleSlide(string? slideId, string title)
    {
        _thumbnailKey = slideId;
        _thumbnailHost.Children.Clear();
        if (slideId == null)
        {
            return;
        }

        _thumbnailHost.Children.Add(_thumbnailViewbox);
        LoadThumbnailAsync(slideId, title);
    }

    async Task LoadThumbnailAsync(string slideId, string title)
    {
        try
        {
            var list = await _displays.GetAsync(slideId, null).ConfigureAwait(true);
            // A later SetFirstVisibleSlide may have replaced the key while this awaited. The stale
            // picture is then dropped.
            if (!_disposed && slideId == _thumbnailKey)
            {
                _thumbnail.Show(list, title);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
        {
            if (!_disposed && slideId == _thumbnailKey)
            {
                _thumbnailHost.Children.Clear();
            }
        }
    }

    Grid BuildBar()
    {
        // A rounded square, the platform's stop mark, in place of a filled glyph.
        var square = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center };
        square.SetBinding(Border.BackgroundProperty, new Binding { Source = _stop, Path = new PropertyPath("Foreground") });
        _stop.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                square,
                new TextBlock { Text = "Stop" }
            }
        };
        StyleButton(_cancel);
        StyleButton(_stop, stop: true);
        SetAutomationName(_stop, "Stop recording");

        _mark.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FontIcon { Glyph = "\uE70F", FontSize = 14 },
                new TextBlock { Text = "Mark" }
            }
        };
        StyleButton(_mark);
        // A toggle: "On"/"Off" is voiced through its item status.
        _mark.Margin = new Thickness(0, 0, 10, 0);
        _mark.AllowFocusOnInteraction = false;
        SetAutomationName(_mark, "Mark");
        ToolTipService.SetToolTip(_mark, MarkTip);
        AutomationProperties.SetItemStatus(_mark, "Off");
        _mark.Click += OnMarkClick;
        _barActions.Children.Add(_mark);
        ToolTipService.SetToolTip(_cancel, "Cancel (Esc)");
        ToolTipService.SetToolTip(_stop, "Stop recording (Ctrl+.)");
        AutomationProperties.SetAcceleratorKey(_cancel, "Esc");
        AutomationProperties.SetAcceleratorKey(_stop, "Ctrl+.");
        _cancel.Click += (_, _) => _flow.Cancel();
        _stop.Click += (_, _) => _flow.Stop();
        _barActions.Children.Add(_cancel);
        _barActions.Children.Add(_stop);

        // The marker, the clock and the drag surface sit in the bar; both action
        // buttons stay hit-testable and move with the caption inset.
        var marker = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Children =
            {
                new Grid { Width = 10, Height = 24, Children = { _pulse, _dot } },
                _elapsed
            }
        };
        return new Grid
        {
            Background = Palette("Bar"),
            Children =
            {
                _dragRegion,
                marker,
                _barActions,
                new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = Palette("Edge"), IsHitTestVisible = false }
            }
        };
    }

    void BuildConfirm()
    {
        StyleButton(_keep);
        StyleButton(_save, stop: true);
        ToolTipService.SetToolTip(_keep, "Keep recording (Esc)");
        AutomationProperties.SetAcceleratorKey(_keep, "Esc");
        AutomationProperties.SetAcceleratorKey(_save, "Enter");
        _keep.Click += (_, _) => _flow.KeepRecording();
        _save.Click += (_, _) => _flow.Stop();

        var panel = new Border
        {
            Width = 380,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(18),
            Background = Palette("Card"),
            BorderBrush = Palette("Edge"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Stop recording?", FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Palette("White") },
                    new TextBlock { Text = "What you have recorded so far will be saved.", FontSize = 13, Foreground = Palette("Secondary"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { _keep, _save } }
                }
            }
        };
        var dialog = new RecordStopConfirmation(_flow.KeepRecording)
        {
            Content = panel,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetAutomationName(dialog, "Stop recording?");
        AutomationProperties.SetIsDialog(dialog, true);
        _confirm.Children.Add(dialog);
    }

    /// <summary>
    /// Keys are handled here rather than left to focus, because a recording
    /// started from the Present window leaves the focus wherever that window had
    /// put it. Returns whether this window took the key, so callers that look in
    /// two places can stop at the first one to act.
    /// </summary>
    public bool HandleKey(VirtualKey key, bool control, bool typing, bool isRepeat = false, bool shift = false, bool alt = false)
    {
        // Escape with any modifier is left alone. While typing, the flow may decline it.
        if (key == VirtualKey.Escape && !control && !shift && !alt && _flow.HandlesEscape(typing))
        {
            _flow.Escape(isRepeat);
            return true;
        }

        // Ctrl+period stops the take, and only when Shift and Alt are up. The flow decides whether
        // this phase accepts it.
        if (control && !shift && !alt && (int)key == PeriodKey
            && _flow.HandleStopShortcut(isRepeat))
        {
            return true;
        }

        // Enter saves only while the stop confirmation is up. Otherwise it is left to whatever has
        // focus.
        if (key == VirtualKey.Enter && _flow.ConfirmingStop)
        {
            _flow.Stop();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The one key the camera bubble owns: Delete takes it off the picture while
    /// it is focused. Offered ahead of the mark helper's Backspace/Delete cleanup.
    /// </summary>
    public bool CameraOwnsKey(VirtualKey key) => _bubble.OwnsKey(key);

    void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // This app's own window, so GetKeyStateForCurrentThread is asking about
        // keys for exactly this input stream.
        var control = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        var shift = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        var alt = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // WasKeyDown marks auto-repeat, so the flow can ignore a held key.
        if (HandleKey(args.Key, control, false, args.KeyStatus.WasKeyDown, shift, alt))
        {
            args.Handled = true;
        }
    }

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        // Unload released its ThemeSettings; observe the window that is actually
        // hosting this view again.
        if (_themeSettings is null && XamlRoot is { } xamlRoot)
        {
            _themeSettings = ThemeSettings.CreateForWindowId(xamlRoot.ContentIslandEnvironment.AppWindowId);
            _themeSettings.Changed += OnThemeSettingsChanged;
            _ui.ColorValuesChanged += OnColorValuesChanged;
        }

        RefreshPalette();
        // A take already in flight when the window loads has missed the focus
        // handling the transition path gives it.
        if (_flow.OccupiesWindow)
        {
            FocusScreen();
        }
    }

    void OnUnloaded(object sender, RoutedEventArgs args) => ReleaseThemeSettings();

    void ReleaseThemeSettings()
    {
        if (_themeSettings is null)
        {
            return;
        }

        _themeSettings.Changed -= OnThemeSettingsChanged;
        _themeSettings = null;
        _ui.ColorValuesChanged -= OnColorValuesChanged;
    }

    void OnFlowChanged(object? sender, PropertyChangedEventArgs args) => Render();

    void OnPresenterState(PresentState state)
    {
        // Nothing is mirrored unless a take owns the window and the state names a slide.
        if (!_flow.OccupiesWindow || state.SlideId.Length == 0)
        {
            return;
        }

        // Lazily, once: the filmstrip is built from the deck.
        if (!_stripBuilt && _presenter is PresentViewModel live)
        {
            _stripBuilt = true;
            _strip.BuildSlideList(live.Slides);
        }

        // VisibleNumber counts from 1 and the chip index counts from 0, so slide 3 lights chip 2.
        _strip.LightChip(state.VisibleNumber - 1);

        // A blacked-out or white screen hides the slide, as it does for the
        // audience.
        var stageCovered = state.BlackedOut || state.WhiteScreen;
        _surface.Element.Visibility = stageCovered ? Visibility.Collapsed : Visibility.Visible;
        ((SolidColorBrush)_stage.Background).Color = state.WhiteScreen && !state.BlackedOut ? Colors.White : Colors.Black;
        AutomationProperties.SetName(_stage, stageCovered ? "Audience screen blanked" : "Audience slide");
        AutomationProperties.SetItemStatus(_stage, stageCovered ? "" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Slide {state.VisibleNumber} of {state.VisibleCount}"));

        // The key joins the slide id and the build step, for example "s7#2". A new build on the
        // same slide gets its own key and reloads. A repeat of the same state returns before any
        // loading.
        var key = state.SlideId + "#" + state.BuildStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (key == _slideKey)
        {
            return;
        }

        _slideKey = key;
        _ = LoadSlideAsync(state, key);
    }

    /// <summary>
    /// Loads the display list for one slide and build step. A null list means the slide has not
    /// said what it is yet, so it retries after 250, 500 and 750 ms, about 1.5 s in all. Each retry
    /// stops if the key has moved on or the overlay was disposed.
    /// </summary>
    async Task LoadSlideAsync(PresentState state, string key, int attempt = 0)
    {
        try
        {
            var list = await _displays.GetAsync(state.SlideId, state.BuildStep).ConfigureAwait(true);
            // By now a newer slide may have been asked for. An older reply landing after it would
            // put the wrong slide on the stage, so it is dropped.
            if (key != _slideKey || _disposed)
            {
                return;
            }

            if (list != null)
            {
                _surface.Show(list, state.SlideTitle);
                _annotate?.Shown(list);
                return;
            }

            if (attempt < LoadRetries)
            {
                // The delay grows with the attempt: attempt 0 waits 250 ms and attempt 2 waits 750
                // ms.
                await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt + 1))).ConfigureAwait(true);
                if (key == _slideKey && !_disposed)
                {
                    await LoadSlideAsync(state, key, attempt + 1).ConfigureAwait(true);
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
        {
            // The key is released so the next thing the deck shows is tried.
            if (key == _slideKey)
            {
                // The key is cleared only if it is still this request's key, so a newer request
                // keeps its own key.
                _slideKey = "";
            }
        }
    }

    void Render()
    {
        if (_disposed)
        {
            return;
        }

        var phase = _flow.Phase;
        var nowOccupied = phase.OccupiesWindow;
        var showConfirm = _flow.ConfirmingStop;
        // The transitions are worked out from the old _confirmed and _occupied before they are
        // overwritten below. Moving these assignments first would make every transition read
        // false.
        var enteringStop = showConfirm && !_confirmed;
        var leavingStop = !showConfirm && _confirmed;
        var attaching = nowOccupied && !_occupied;
        var detaching = !nowOccupied && _occupied;
        _occupied = nowOccupied;
        _confirmed = showConfirm;
        if (attaching)
        {
            RegisterStage();
        }

        if (detaching)
        {
            UnregisterStage();
        }

        _screen.Visibility = _occupied ? Visibility.Visible : Visibility.Collapsed;

        // The drag region and bar inset follow the taken-over screen; restore the
        // window's own chrome whenever this screen hands it back.
        _chrome?.SetRecording(_occupied);
        if (_occupied)
        {
            _tick.Start();
            // Mirror the state that is already there rather than wait for the
            // next change.
            if (_slideKey.Length == 0)
            {
                OnPresenterState(_presenter.State);
            }
        }
        else
        {
            _tick.Stop();
            // The key is forgotten so that the next take reloads the slide, even if it starts on
            // the same one.
            _slideKey = "";
            if (_stripBuilt)
            {
                _stripBuilt = false;
                _strip.Clear();
            }
        }

        var counting = phase.Kind == RecordPhaseKind.Countdown;
        // This is true on the one render where the countdown has just ended and the screen is
        // still occupied. Focus then moves from Cancel to Stop.
        var firstCountdown = _wasCountdown && !counting && _occupied;
        _wasCountdown = counting;
        // The focus is captured only on the render that takes the window over, so it can be given
        // back when the screen detaches.
        if (attaching && XamlRoot is { } root)
        {
            _previousFocus = FocusManager.GetFocusedElement(root) as Control;
        }

        _countdown.Visibility = counting ? Visibility.Visible : Visibility.Collapsed;
        _scrim.Visibility = counting ? Visibility.Visible : Visibility.Collapsed;
        _cancel.Visibility = counting ? Visibility.Visible : Visibility.Collapsed;
        _stop.Visibility = counting ? Visibility.Collapsed : Visibility.Visible;
        // Mark stays absent during the countdown: only a live recording has
        // anything marked onto it.
        _mark.Visibility = _annotate != null && !counting ? Visibility.Visible : Visibility.Collapsed;
        if (counting)
        {
            // The ring's clock restarts only when the number changes, not on every render in
            // between.
            var changedNumber = phase.CountdownLeft != _lastNumber;
            if (changedNumber)
            {
                _countdownSince = DateTimeOffset.UtcNow;
            }

            _lastNumber = phase.CountdownLeft;
            _number.Text = phase.CountdownLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
            AutomationProperties.SetName(_countdown, "Recording starts in " + _number.Text);
            if (changedNumber)
            {
                AnimateCountdown();
            }
        }

        // The marker breathes while it is recording; the timer below is what
        // actually moves it.
        _dot.Fill = Palette(phase.Kind == RecordPhaseKind.Recording ? "Red" : "Muted");
        _confirm.Visibility = _confirmed ? Visibility.Visible : Visibility.Collapsed;
        // Stop has already been asked for, so the stage under the dialog — and the
        // bubble dragging inside it — must not take input while the dialog decides.
        _stage.IsHitTestVisible = !_confirmed;
        _bubble.SetInteractive(!_confirmed);
        _notices.IsHitTestVisible = !_confirmed;
        _barActions.IsHitTestVisible = !_confirmed;
        _cancel.IsTabStop = !_confirmed;
        _stop.IsTabStop = !_confirmed;
        _mark.IsTabStop = !_confirmed;
        // Clicking the strip while the prompt is up would do something else
        // behind the dialog.
        _strip.IsHitTestVisible = !_confirmed;
        // The stage under the dialog is hidden from assistive technology as well.
        AutomationProperties.SetAccessibilityView(_stage,
            _confirmed ? AccessibilityView.Raw : AccessibilityView.Content);
        BuildNotices();
        BuildCard(phase);
        _bubble.RefreshVisibility();
        UpdateClock();

        if (attaching || enteringStop || leavingStop || firstCountdown)
        {
            FocusScreen();
        }

        if (detaching && _previousFocus is { } previous)
        {
            _previousFocus = null;
            // The focus is given back on a later dispatcher pass. By then a new take may have
            // started, or the control may have left this window or been disabled, so it is checked
            // again before focusing.
            UiDispatch.Post(DispatcherQueue, () =>
            {
                if (!_disposed
                    && !_flow.OccupiesWindow
                    && previous.XamlRoot == XamlRoot
                    && previous.IsEnabled)
                {
                    previous.Focus(FocusState.Programmatic);
                }
            });
        }

        Trace?.Invoke("Render " + phase.Kind);
    }

    void FocusScreen()
    {
        // The focus target follows the state: Save while confirming, Cancel during the countdown,
        // and Stop while recording.
        if (_confirmed)
        {
            _save.Focus(FocusState.Programmatic);
        }
        else if (_flow.Phase.Kind == RecordPhaseKind.Countdown)
        {
            _cancel.Focus(FocusState.Programmatic);
        }
        else if (_flow.OccupiesWindow)
        {
            _stop.Focus(FocusState.Programmatic);
        }
    }

    void AnimateCountdown()
    {
        // When animations are off the number simply changes.
        if (!_ui.AnimationsEnabled)
        {
            return;
        }

        var storyboard = new Storyboard();
        AddAnimation(storyboard, _number, "Opacity", 0, 1, 0.2);
        AddAnimation(storyboard, _number, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)", 1.12, 1, 0.2);
        AddAnimation(storyboard, _number, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)", 1.12, 1, 0.2);
        storyboard.Begin();
    }

    static void AddAnimation(Storyboard storyboard, DependencyObject target, string property, double from, double to, double seconds)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(seconds)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }

    void OnTick(DispatcherQueueTimer sender, object args)
        => UiDispatch.Run(() => OnTickCore(sender, args));

    void OnTickCore(DispatcherQueueTimer sender, object args)
    {
        if (_disposed)
        {
            return;
        }

        if (_flow.Phase.Kind == RecordPhaseKind.Countdown)
        {
            // The ring drains from full to empty over the second after each number appears. For
            // example, 0.3 s after a change it shows 70. When animations are off it stays full.
            var remaining = _ui.AnimationsEnabled ? 1 - Math.Clamp((DateTimeOffset.UtcNow - _countdownSince).TotalSeconds, 0, 1) : 1;
            _ring.Value = remaining * 100;
        }

        var recording = _flow.Phase.Kind == RecordPhaseKind.Recording;
        var elapsed = _flow.StartedAt is { } started ? (DateTimeOffset.UtcNow - started).TotalSeconds : 0;
        // This is a raised cosine with a 1.6 s period. At 0 s the phase is 0, so the pulse is 18
        // px at opacity 0.25. At 0.8 s the phase is 1, so the pulse is 24 px at opacity 0.08.
        var phase = (1 - Math.Cos(elapsed * Math.PI / 0.8)) / 2;
        // When animations are off the pulse holds a still 24 px size and a faint 0.08 opacity.
        _pulse.Width = _pulse.Height = _ui.AnimationsEnabled ? 18 + 6 * phase : 24;
        _pulse.Opacity = recording ? (_ui.AnimationsEnabled ? 0.25 - 0.17 * phase : 0.08) : 0;
        // The window's own clock wakes the layer, because nothing else moves
        // while the presenter sits on a still slide.
        _bubble.RefreshVisibility();
        UpdateClock();
    }

    void UpdateClock()
    {
        var recording = _flow.Phase.Kind == RecordPhaseKind.Recording;
        // The clock reads 00:00 until the recording phase actually begins.
        var seconds = _flow.StartedAt is { } started && recording ? (DateTimeOffset.UtcNow - started).TotalSeconds : 0;
        _elapsed.Text = RecordNaming.ElapsedText(seconds);
        AutomationProperties.SetName(_elapsed, recording ? "Recording time" : "Recording has not started");
        AutomationProperties.SetHelpText(_elapsed, RecordNaming.SpokenElapsed(seconds));
    }

    void BuildNotices()
    {
        // The list is compared by reference, so the rows are rebuilt only when the flow hands over
        // a new Notices instance. A change made inside the same list would not show here.
        if (ReferenceEquals(_shownNotices, _flow.Notices))
        {
            return;
        }

        _shownNotices = _flow.Notices;
        _notices.Children.Clear();
        foreach (var problem in _flow.Notices)
        {
            var glyph = new FontIcon
            {
                Glyph = problem == RecordProblem.DiskLow ? "\uE7BA" : "\uE714",
                Foreground = Palette(problem == RecordProblem.DiskLow ? "Amber" : "White"),
                FontSize = 16
            };
            AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
            var row = new Grid { ColumnSpacing = 10 };

            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(glyph);
            var label = new TextBlock
            {
                // The wording lives with the rest of the record copy.
                Text = RecordSurfaceCopy.NoticeText(problem),
                FontSize = 13,
                Foreground = Palette("White"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            if (RecordCopy.SettingsPane(problem) is { } pane)
            {
                // The person should not have to be told that what is missing lives
                // outside RALVALIA and go looking for it.
                var settings = new Button { Content = "Open Windows Settings" };
                StyleButton(settings);
                AutomationProperties.SetAutomationId(settings, "Notice: Open System Settings");
                settings.Click += (_, _) => _flow.OpenSettings(pane);
                Grid.SetColumn(settings, 2);
                row.Children.Add(settings);
            }

            var dismiss = DismissButton("Notice: Dismiss", () => _flow.DismissNotice(problem));
            Grid.SetColumn(dismiss, 3);
            row.Children.Add(dismiss);

            var card = new Border
            {
                Background = Palette("Card"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 8, 8, 8),
                BorderBrush = Palette("Edge"),
                BorderThickness = new Thickness(1),
                Child = row
            };
            AutomationProperties.SetAutomationId(card, "Notice");
            _notices.Children.Add(card);
        }
    }

    static Button DismissButton(string id, Action dismiss)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = "\uE8BB", FontSize = 10 },
            Width = 24,
            Height = 24,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Background = null,
            BorderThickness = new Thickness(0)
        };
        SetAutomationName(button, "Dismiss");
        AutomationProperties.SetAutomationId(button, id);
        ToolTipService.SetToolTip(button, "Dismiss");
        button.Click += (_, _) => dismiss();
        return button;
    }

    /// <summary>
    /// The card that says what happened with the take: saving, saved, or the
    /// problem that stopped it.
    /// </summary>
    void BuildCard(RecordPhase phase)
    {
        // A result from another deck is never shown here. Forgetting _shownCard makes the card
        // rebuild if the result belongs here again.
        if (!_flow.ResultBelongsToCurrentDeck)
        {
            _shownCard = null;
            _cardHost.Visibility = Visibility.Collapsed;
            return;
        }

        // The same phase instance means the card is already built for it. Building it again would
        // restart the slide-in animation on every render.
        if (ReferenceEquals(_shownCard, phase))
        {
            return;
        }

        _shownCard = phase;
        if (phase.Kind is not (RecordPhaseKind.Working or RecordPhaseKind.Done or RecordPhaseKind.Problem))
        {
            _cardHost.Visibility = Visibility.Collapsed;
            return;
        }

        ResultToast toast;
        ResultToastBadge badge;
        UIElement stage;
        switch (phase.Kind)
        {
            case RecordPhaseKind.Working:
                toast = new ResultToast(
                    "Saving your recording…",
                    "",
                    [],
                    [],
                    false,
                    false,
                    "");
                badge = ResultToastBadge.Working;
                stage = TakePicture();
                break;
            case RecordPhaseKind.Done:
                toast = ResultToastCopy.ForSavedTake(
                    phase.Saved!,
                    _flow.RevealMovie,
                    _flow.WatchMovie);
                badge = ResultToastBadge.Done;
                stage = TakePicture();
                break;
            default:
                {
                    // A problem phase without a problem is treated as StartFailed.
                    var problem = phase.Problem ?? RecordProblem.StartFailed;
                    toast = new ResultToast(
                        RecordSurfaceCopy.Title(problem),
                        "",
                        [RecordSurfaceCopy.Message(problem)],
                        ProblemActions(problem, phase),
                        CanDismiss: true,
                        ActionsBelow: false,
                        FileTag: "");
                    badge = ResultToastBadge.None;
                    var glyph = new FontIcon
                    {
                        Glyph = ProblemGlyph(problem),
                        FontSize = 17,
                        Foreground = Palette("Secondary"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    stage = glyph;
                    break;
                }
        }

        _cardHost.Child = new SlidesResultToastView(
            toast,
            stage,
            badge,
            _flow.HoldSavedToast,
            toast.CanDismiss ? _flow.Dismiss : null,
            "Card",
            false);
        // The inset is read each time a card is built, so the thumbstrip's current height counts
        // even though the strip is built lazily.
        _cardHost.Margin = new(16, 0, 16, ToastBottomInset?.Invoke() ?? DefaultToastBottomInset);
        _cardHost.Visibility = Visibility.Visible;
        AnimateCard();
    }

    /// <summary>What a refusal lets the person do about it: Windows Settings
    /// where Windows owns the setting, Show in folder when the take was kept,
    /// otherwise OK.</summary>
    List<ResultToastAction> ProblemActions(RecordProblem problem, RecordPhase? phase)
    {
        // A camera refusal offers "Record slides only" as the default reply, but only when a
        // handler for it is set. Otherwise it falls through to the general replies below.
        if (problem is RecordProblem.CameraUnavailable
            && RecordSlidesOnly is { } recordSlidesOnly)
        {
            var replies = new List<ResultToastAction>
            {
                new("Cancel", "Cancel", false, _flow.Dismiss)
            };
            // SettingsPane returns a nullable value here, so the pattern keeps it only when it is
            // present, and .Value reads the pane.
            if (RecordCopy.SettingsPane(problem) is var cameraPane and not null)
            {
                replies.Add(new("Open Windows Settings", "Open Windows Settings", false, () => _flow.OpenSettings(cameraPane.Value)));
            }

            replies.Add(new("Record slides only", "Record slides only", true, () =>
            {
                // The card is dismissed before the slides-only take is started.
                _flow.Dismiss();
                recordSlidesOnly();
            }));
            return replies;
        }
        if (RecordCopy.SettingsPane(problem) is { } pane)
        {
            return
            [
                new("Cancel", "Card: Cancel", false, _flow.Dismiss),
                new("Open Windows Settings", "Card: Open System Settings", true, () => _flow.OpenSettings(pane))
            ];
        }

        if (phase?.Revealing != null)
        {
            return
            [
                new("Close", "Close", false, _flow.Dismiss),
                new("Show in folder", "Show in folder", true, _flow.RevealMovie)
            ];
        }

        return
        [
            new("OK", "OK", true, _flow.Dismiss)
        ];
    }

    /// <summary>The card's picture is the take's first slide, moved out of
    /// whichever card held it before.</summary>
    Grid TakePicture()
    {
        // An element can have only one parent. The thumbnail host is detached from the card that
        // held it before it goes into the new one, otherwise adding it would fail.
        if (_thumbnailHost.Parent is Border owner)
        {
            owner.Child = null;
        }

        _thumbnailHost.Background = Palette("Stage");
        return _thumbnailHost;
    }

    static string ProblemGlyph(RecordProblem problem) => problem switch
    {
        RecordProblem.StartFailed or RecordProblem.FinishFailed => "\uF781",
        RecordProblem.CameraUnavailable or RecordProblem.CameraDenied => "\uE714",
        RecordProblem.CameraNotReady or RecordProblem.CameraLost => "\uEDA2",
        _ => "\uE7BA"
    };

    void AnimateCard()
    {
        if (!_ui.AnimationsEnabled)
        {
            _cardHost.Opacity = 1;
            return;
        }

        // The card has not been measured yet; animate once it has a height.
        if (_cardHost.ActualHeight <= 0)
        {
            if (!_cardAnimationPending)
            {
                // Subscribed once, however many renders arrive before then.
                _cardAnimationPending = true;
                _cardHost.SizeChanged += OnCardMeasured;
            }

            return;
        }

        // The card slides up from its own height below its resting place, for example 120 px to 0
        // over 0.22 s, as it fades in.
        _cardHost.RenderTransform = new TranslateTransform();
        var storyboard = new Storyboard();
        AddAnimation(storyboard, _cardHost, "Opacity", 0, 1, 0.22);
        AddAnimation(storyboard, _cardHost, "(UIElement.RenderTransform).(TranslateTransform.Y)", _cardHost.ActualHeight, 0, 0.22);
        storyboard.Begin();
    }

    void OnCardMeasured(object sender, SizeChangedEventArgs args)
    {
        // A zero-height report is ignored and the handler stays subscribed until a real height
        // arrives.
        if (args.NewSize.Height <= 0)
        {
            return;
        }

        _cardAnimationPending = false;
        _cardHost.SizeChanged -= OnCardMeasured;
        // The card may have been hidden, or the overlay disposed, while it waited to be measured.
        if (!_disposed && _cardHost.Visibility == Visibility.Visible)
        {
            AnimateCard();
        }
    }

    void OnAnnouncement(string text)
    {
        // Announce against the record screen while it owns the window, otherwise
        // against the card.
        var announcer = _flow.OccupiesWindow ? (FrameworkElement)_screen : _cardHost;
        var peer = FrameworkElementAutomationPeer.FromElement(announcer)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(announcer);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent,
            RecordSurfaceCopy.AnnouncementText(text), "RalvaliaRecord");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that callbacks already queued, such as palette refreshes, card
        // measurement and the loads, see it and return.
        _disposed = true;
        if (_annotate is { } annotate)
        {
            annotate.ActiveChanged -= OnAnnotateChanged;
            UnregisterStage();
            _annotate = null;
        }

        if (_activatedWindow != null)
        {
            _activatedWindow.Activated -= OnWindowActivated;
        }

        _activatedWindow = null;
        // The strip is cleared and every subscription made in the constructor, load and attach is
        // undone, so nothing keeps calling into a disposed overlay.
        _strip.Clear();
        _tick.Stop();
        _tick.Tick -= OnTick;
        _flow.PropertyChanged -= OnFlowChanged;
        _flow.Announcement -= OnAnnouncement;
        _presenter.StateChanged -= OnPresenterState;
        _bubble.Dispose();
        _chrome?.Dispose();
        _cardHost.SizeChanged -= OnCardMeasured;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        ActualThemeChanged -= OnActualThemeChanged;
        ReleaseThemeSettings();
        _screen.PreviewKeyDown -= OnKeyDown;
    }
}
