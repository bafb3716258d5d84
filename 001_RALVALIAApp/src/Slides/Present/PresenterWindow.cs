/*
 * Runs the presenter's private view of a slide show: the current audience slide, a lookahead of
 * the next slide, a filmstrip, prepared cues, banners, a running clock and the show's commands.
 * The window keeps no show state of its own. Buttons and keys call into PresentViewModel, and each
 * StateChanged goes through Apply, which repaints every part from the PresentState it is given.
 * Slide pictures load asynchronously from ISlideDisplaySource, and the keys _key and _nextKey make
 * a late result for a slide that is no longer wanted get dropped. Placement is kept in
 * FitBelowStrip, which refits a remembered preferred rectangle below a strip or prompter-offer
 * rectangle whenever the window changes. In full screen it pushes the content down with a margin
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Controls;
using RALVALIA.App.Slides.Host;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Prompter;
using RALVALIA.Presentation.Slides;
using Windows.Graphics;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DisplayRectValue = RALVALIA.Core.Slides.Contracts.RectValue;

namespace RALVALIA.App.Slides.Present;

internal sealed class PresenterWindow : Window
{
    /// <summary>
    /// Used both as the notice text and as an identity check: OnAnnotateChanged dismisses the
    /// notice only while it still equals this exact string, so other notices are left alone.
    /// </summary>
    private const string AnnotateNotReady = "Annotate needs the slide on screen first · press Annotate again in a moment";
    private readonly PresentViewModel _presenter;
    private readonly ISlideSurface _surface;
    private readonly ISlideDisplaySource _displays;
    private readonly DispatcherQueueTimer _clock;
    private readonly TextBlock _target = Text(14, White);
    private readonly TextBlock _voice = Text(12, Muted);
    private readonly Button _enablePrompter = new() { Content = "Prompter", MinHeight = 32 };
    private readonly TextBlock _time = Text(18, White);
    /// <summary>
    /// Holds only the changing clock value inside _time, so each tick rewrites this run and keeps
    /// the label run and line break.
    /// </summary>
    private readonly Run _timeValue = new();
    private readonly TextBlock _counter = Text(12, Muted);
    private readonly TextBlock _next = Text(15, White);
    private readonly TextBlock _turn = Text(13, Gold);
    private readonly Button _blank = new() { Content = "Blank" };
    /// <summary>
    /// Receives a callback that builds its items from the presenter's state at the moment the
    /// callback is invoked, not from the state at construction.
    /// </summary>
    private readonly SlidesToolbarMenu _audienceMenu;
    private readonly Button _audienceButton = new()
    {
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        BorderThickness = new Thickness(0),
        Padding = new Thickness(4, 2, 4, 2),
        MinWidth = 32,
        MinHeight = 32
    };
    private readonly StackPanel _banners = new() { Spacing = 6 };
    private readonly StackPanel _cues = new() { Spacing = 6 };
    private readonly PresenterFilmstrip _strip;
    private readonly ISlideSurface _nextSurface;
    private readonly Viewbox _nextBox = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MaxHeight = 150, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _shareWord = new() { Text = "Share slides", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _shareSlides = new() { MinWidth = 32, Height = 32, Padding = new Thickness(8, 0, 10, 0) };
    private readonly Button _fullScreen = new() { Width = 32, Height = 32, Padding = new Thickness(0), Content = new FontIcon { Glyph = "\uE740", FontSize = 16 } };
    private readonly Grid _commands = new();
    private readonly Grid _actionSlot = new() { Height = 48 };
    private readonly Button _keepPresenting = new() { Content = "Keep presenting" };
    /// <summary>
    /// Shares _actionSlot's cell with _commands; BuildBanners shows exactly one of the two,
    /// depending on state.EndConfirmation.
    /// </summary>
    private readonly Border _endQuestion;
    /// <summary>
    /// Changed only in SetFullScreen; FitBelowStrip and PresenterPlacementChanged read it to choose
    /// between margin clearance and moving the window.
    /// </summary>
    private bool _isFullScreen;
    /// <summary>
    /// Slide id that the lookahead shows or is loading; empty means none. Apply compares against it
    /// to avoid reloading, and LoadNextAsync compares against it to discard stale results.
    /// </summary>
    private string _nextKey = "";
    private readonly Button _previous = new() { Content = "Previous" };
    private readonly Button _forward = new() { Content = "Next" };
    private readonly Button _resumeLive = new() { Content = "Resume Live", Visibility = Visibility.Collapsed };
    private readonly TextBlock _nextHeading = Heading("Next");
    private readonly TextBlock _scriptHiddenBadge = Text(12, Gold).With("Script hidden");
    private readonly StackPanel _hiddenNote = new() { Spacing = 4, Visibility = Visibility.Collapsed };
    private readonly Grid _leftColumn = new() { RowSpacing = 10, Margin = new Thickness(16, 16, 16, 8) };
    private readonly StackPanel _rightColumn = new() { Spacing = 10, Margin = new Thickness(0, 16, 16, 8), Width = 280 };
    private readonly Viewbox _onScreenBox = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Last value applied by SetRedacted; it starts false, so a first Apply with the script visible
    /// changes nothing.
    /// </summary>
    private bool _redacted;
    private readonly PresentAnnotateMode? _annotate;
    private readonly Button? _annotateButton;
    /// <summary>
    /// "slideId#buildStep" of the main surface's most recent load request; LoadAsync shows a result
    /// only while it still matches.
    /// </summary>
    private string _key = "";
    public bool HiddenFromCapture { get; }
    private const string ShareTip = "Share slides · opens a clean window with only the slides, to pick in Zoom or Teams; with a second display the slides go there";

    /// <summary>
    /// Builds the whole visual tree, wires every handler, starts the clock, subscribes to
    /// StateChanged, places the window and ends with Apply to paint the initial state. Each
    /// optional argument adds a feature only when given: annotate adds the pen button and overlay,
    /// openRecording adds Record, openPrompterSettings adds Ctrl+comma, and showsPrompterOffer
    /// enables the locked prompter offer.
    /// </summary>
    public PresenterWindow(PresentViewModel presenter, PresentKeyboard keys, ISlideSurfaceFactory surfaces,
        ISlideDisplaySource displays, DisplayArea display, bool hideFromCapture,
        PresentAnnotateMode? annotate = null, Func<RectInt32?>? stripBounds = null,
        Func<Task>? openRecording = null, Action? openPrompterSettings = null,
        Func<bool>? showsPrompterOffer = null, Action? openPlans = null)
    {
        _presenter = presenter;
        _displays = displays;
        _annotate = annotate;
        // Two separate surfaces from the same factory: this one for the slide on screen, the next
        // one for the smaller lookahead.
        _surface = surfaces.Create();
        _nextSurface = surfaces.Create();
        _stripBounds = stripBounds;
        _showsPrompterOffer = showsPrompterOffer;
        _openPlans = openPlans;
        Title = "RALVALIA — Presenting";
        WindowIcon.Apply(this);
        NativeWindow.SetHiddenFromCapture(this, hideFromCapture);
        HiddenFromCapture = hideFromCapture;

        var end = new Button
        {
            Content = new FontIcon { Glyph = "\uE71A", FontSize = 14 },
            Width = 32,
            Height = 32,
            Padding = new Thickness(0)
        };
        // The record style is used only when the resource exists and is a Style; otherwise the End
        // button keeps the default button look.
        if (Application.Current.Resources.TryGetValue("RalvaliaRecordButtonStyle", out var style) && style is Style recordStyle)
        {
            end.Style = recordStyle;
        }
        ToolTipService.SetToolTip(end, "End the show · Esc twice");
        AutomationProperties.SetName(end, "End");
        AutomationProperties.SetAutomationId(end, "PresentEnd");
        // fromEscape: false tells the presenter this request came from the button rather than from
        // the Esc key path.
        end.Click += (_, _) => presenter.RequestEnd(fromEscape: false);

        _shareSlides.Content = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new FontIcon { Glyph = "\uE8A7", FontSize = 16 },
                _shareWord
            }
        };
        ToolTipService.SetToolTip(_shareSlides, ShareTip);
        AutomationProperties.SetName(_shareSlides, "Share slides");
        AutomationProperties.SetAutomationId(_shareSlides, "PresentShareSlides");
        _shareSlides.Click += (_, _) => presenter.ShareSlides();
        ToolTipService.SetToolTip(_fullScreen, "Full screen · F11");
        AutomationProperties.SetName(_fullScreen, "Full screen");
        AutomationProperties.SetAutomationId(_fullScreen, "PresentFullScreen");
        _fullScreen.Click += (_, _) => presenter.ToggleFullScreen();

        _blank.Click += (_, _) =>
        {
            // If either cover is on, both end up off; otherwise white is cleared and blackout
            // switched on. So with a white screen showing, covered is true, SetBlackout(false)
            // runs, and the audience sees the slide again; this button never turns white on.
            var covered = presenter.State.BlackedOut || presenter.State.WhiteScreen;
            presenter.SetWhiteScreen(false);
            presenter.SetBlackout(!covered);
        };
        _enablePrompter.Click += async (_, _) => await presenter.ToggleVoiceAsync();
        AutomationProperties.SetAutomationId(_enablePrompter, "PresentPrompter");
        ToolTipService.SetToolTip(_enablePrompter, "Open the voice-following prompter");
        _previous.Click += (_, _) => presenter.Previous();
        _forward.Click += (_, _) => presenter.Next();
        _resumeLive.Click += (_, _) => presenter.ResumeLiveAutomation();
        AutomationProperties.SetAutomationId(_resumeLive, "SlidesLiveResume");
        AutomationProperties.SetName(_resumeLive, "Resume Live");
        // The filmstrip gets a renderer only when the factory is a RendererSlideSurfaceFactory,
        // and null otherwise; choosing a chip jumps through presenter.JumpToSlide.
        _strip = new PresenterFilmstrip(displays, (surfaces as RendererSlideSurfaceFactory)?.Renderer, presenter.JumpToSlide);

        _time.Inlines.Add(new Run { Text = "Presentation time", FontSize = 12 });
        _time.Inlines.Add(new LineBreak());
        _time.Inlines.Add(_timeValue);
        AutomationProperties.SetAutomationId(_time, "PresentationClock");
        AutomationProperties.SetHelpText(_time, "Time since the presentation started. It continues while the prompter is paused.");
        ToolTipService.SetToolTip(_time, "Time since the presentation started. It continues while the prompter is paused.");

        // Visible-slide operations stay together on the left; the presentation clock sits with Blank on the right.
        var commands = _commands;
        commands.Padding = new Thickness(16, 0, 16, 0);
        _actionSlot.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 35, 36, 33));
        commands.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        commands.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _audienceButton.Content = new FontIcon { Glyph = "\uE7F4", FontSize = 16 };
        // Opens upward because the command bar sits in the bottom row of the root grid; 280 is
        // passed as the menu's width.
        _audienceMenu = new SlidesToolbarMenu(this, _audienceButton, "Audience and slides", () => BuildAudienceMenu(presenter.State), 280) { OpensUpward = true };
        AutomationProperties.SetName(_audienceButton, "Audience display");
        // Stays collapsed until SetRedacted shows it for a hidden script.
        _scriptHiddenBadge.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(_scriptHiddenBadge, "Script hidden");

        var visibleSlideCommands = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _audienceButton, _shareSlides, _fullScreen, _scriptHiddenBadge, _enablePrompter,
                _voice, _resumeLive
            }
        };
        var clockCommands = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _time, _blank, end }
        };
        if (annotate is not null)
        {
            _annotateButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE70F", FontSize = 14 },
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                AllowFocusOnInteraction = false
            };
            ToolTipService.SetToolTip(_annotateButton, "Annotate · hold P for pen or L for laser · C clears · Esc ends");
            AutomationProperties.SetName(_annotateButton, "Annotate");
            AutomationProperties.SetAutomationId(_annotateButton, "PresentAnnotate");
            _annotateButton.Click += (_, _) =>
            {
                // Toggle can leave the mode off when the slide is not on screen yet. When the mode
                // was off and is still off, and no notice is up, the ready hint is posted; an
                // existing notice is never overwritten.
                var was = annotate.IsActive;
                annotate.Toggle();
                if (!was && !annotate.IsActive && presenter.State.Notice is null)
                {
                    presenter.SetNotice(AnnotateNotReady);
                }
            };
            annotate.ActiveChanged += OnAnnotateChanged;
            // Inserted before the last child, so End stays rightmost: time, Blank, Annotate, End.
            clockCommands.Children.Insert(clockCommands.Children.Count - 1, _annotateButton);
        }

        // Checked once at construction, so a rehearsal never gains Record later; inserting at
        // index 0 puts Record before the clock.
        if (openRecording is not null && !presenter.State.IsRehearsing)
        {
            var recording = new Button { Content = "Record", MinHeight = 32 };
            ToolTipService.SetToolTip(recording, "Record slides and choose your camera and microphone");
            AutomationProperties.SetAutomationId(recording, "PresentRecord");
            recording.Click += async (_, _) => await openRecording();
            clockCommands.Children.Insert(0, recording);
        }

        Grid.SetColumn(clockCommands, 1);
        commands.Children.Add(visibleSlideCommands);
        commands.Children.Add(clockCommands);

        var onScreen = _onScreenBox;
        onScreen.Child = _surface.Element;
        // Registers the overlay on the same Viewbox that the Closed handler unregisters, so both
        // calls must keep using onScreen.
        annotate?.Register(onScreen, _surface.Element, overlayFirst: true);
        _hiddenNote.Children.Add(Text(18, White).With("Presenter details hidden"));
        _hiddenNote.Children.Add(Text(12, Muted).With("Only the current audience slide and controls appear here."));
        AutomationProperties.SetName(_hiddenNote, "Presenter details hidden");

        _leftColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _leftColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(onScreen, 1);
        // The note sits in row 0 (auto) and the slide in row 1, which takes the remaining height.
        foreach (var element in new UIElement[] { _hiddenNote, onScreen }) _leftColumn.Children.Add(element);
        foreach (var element in new UIElement[] { _nextHeading, _nextBox, _next, _turn, Heading("Prepared cues"), _cues })
        {
            _rightColumn.Children.Add(element);
        }
        _nextBox.Child = _nextSurface.Element;
        // A two-by-two grid: the left column stretches, the right column sizes to its fixed 280
        // width, and the filmstrip spans both columns in the bottom row.
        var paneRows = new Grid();
        paneRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        paneRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        paneRows.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        paneRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(_rightColumn, 1);
        Grid.SetRow(_strip, 1);
        Grid.SetColumnSpan(_strip, 2);
        _strip.Margin = new Thickness(16, 0, 16, 0);
        paneRows.Children.Add(_leftColumn);
        paneRows.Children.Add(_rightColumn);
        paneRows.Children.Add(_strip);

        // Previous and Next take their own widths, and the counter fills the rest, aligned right.
        var footer = new Grid { Padding = new Thickness(16, 8, 16, 8) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_forward, 1);
        Grid.SetColumn(_counter, 2);
        _counter.HorizontalAlignment = HorizontalAlignment.Right;
        _forward.Margin = new Thickness(8, 0, 0, 0);
        footer.Children.Add(_previous);
        footer.Children.Add(_forward);
        footer.Children.Add(_counter);

        var root = new Grid();
        root.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 17, 15, 12));
        // Lets the root take focus; Activated focuses it so key presses reach the KeyDown handler
        // below.
        root.IsTabStop = true;
        root.RequestedTheme = ElementTheme.Dark;

        var endEscape = new Button { Content = "End presentation" };
        endEscape.Click += (_, _) => presenter.ConfirmEnd();
        _keepPresenting.Click += (_, _) => presenter.CancelEnd();
        _endQuestion = Banner(Amber, "End this presentation?", _keepPresenting, endEscape);
        _endQuestion.Visibility = Visibility.Collapsed;
        // Commands and the end question overlap in the same cell, and only visibility decides
        // which one shows.
        _actionSlot.Children.Add(commands);
        _actionSlot.Children.Add(_endQuestion);
        // Rows from top: panes (stretching), footer, banners, then the action slot. Child add
        // order does not affect placement.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(footer, 1);
        Grid.SetRow(_banners, 2);
        Grid.SetRow(_actionSlot, 3);
        root.Children.Add(_actionSlot);
        root.Children.Add(_banners);
        root.Children.Add(paneRows);
        root.Children.Add(footer);
        Content = root;

        // Ctrl+, opens the prompter's settings.
        if (openPrompterSettings is not null)
        {
            // The accelerator marks the event handled before opening settings, so the same key
            // press is not processed further.
            var comma = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = (VirtualKey)188, Modifiers = VirtualKeyModifiers.Control };
            comma.Invoked += (_, args) => { args.Handled = true; openPrompterSettings(); };
            root.KeyboardAccelerators.Add(comma);
        }

        // F11 is handled here directly; every other key is mapped by PresentKeyMap and marked
        // handled only when PresentKeyboard reports it used the key.
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.F11) { presenter.ToggleFullScreen(); e.Handled = true; }
            else if (keys.Handle(PresentKeyMap.From(e))) e.Handled = true;
        };
        // Every activation refocuses the root so keys keep reaching the presenter; deactivation
        // also cancels any pen or laser input in progress.
        Activated += (_, args) =>
        {
            _ = root.Focus(FocusState.Programmatic);
            presenter.SetAppActive(args.WindowActivationState != WindowActivationState.Deactivated);
            if (args.WindowActivationState == WindowActivationState.Deactivated) _annotate?.CancelInput();
        };
        // Repeats every second, reading presenter.State at tick time; Apply also refreshes the
        // clock, so it is current right after a state change.
        _clock = DispatcherQueue.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(1);
        _clock.IsRepeating = true;
        _clock.Tick += (_, _) => UiDispatch.Run(() => ShowClock(presenter.State));
        _clock.Start();
        presenter.StateChanged += Apply;
        // Teardown order matters: the Changed handler is removed first, then _closingOffer makes
        // NeedsOffer false so nothing recreates the offer while it is dismissed. After that the
        // menu, clock, state subscription and annotate hooks are released.
        Closed += (_, _) =>
        {
            // Stop decoding before tearing down the surfaces.
            SkiaSurfaces.QuiesceWithin(Content?.XamlRoot);
            AppWindow.Changed -= PresenterPlacementChanged;
            _closingOffer = true;
            _offer?.Dismiss();
            _offer = null;
            _audienceMenu.Dispose();
            _clock.Stop();
            presenter.StateChanged -= Apply;
            if (_annotate is not null)
            {
                _annotate.ActiveChanged -= OnAnnotateChanged;
                _annotate.Unregister(onScreen);
            }
        };
        // The presentation opens near the top-left of the work area.
        var work = display.WorkArea;
        // With a 1920 by 1040 work area at 0,0 this gives 40,40 sized 1180 by 800; on a 1024 by
        // 700 area the size shrinks to 944 by 620.
        AppWindow.MoveAndResize(new RectInt32(work.X + 40, work.Y + 40, Math.Min(1180, work.Width - 80), Math.Min(800, work.Height - 80)));
        // Read back from the actual bounds; the Changed handler is attached only afterwards, so
        // this initial move is not seen as a user change.
        _preferred = CurrentBounds();
        AppWindow.Changed += PresenterPlacementChanged;
        // The chips must exist before Apply lights the current one.
        _strip.BuildSlideList(presenter.Slides);
        Apply(presenter.State);
    }

    /// <summary>
    /// Returns the screen rectangle the window should stay clear of, or null; it is used only while
    /// no prompter offer rectangle exists.
    /// </summary>
    private readonly Func<RectInt32?>? _stripBounds;
    /// <summary>
    /// Without this callback NeedsOffer is always false and no offer is ever created.
    /// </summary>
    private readonly Func<bool>? _showsPrompterOffer;
    private readonly Action? _openPlans;
    /// <summary>
    /// Created on demand in PlaceOffer, and dismissed and set to null whenever the offer is not
    /// needed.
    /// </summary>
    private LockedPrompterWindow? _offer;
    private bool _closingOffer;
    // Where the window sits when it is not in full screen, and what it last asked for, so a change the
    // window made itself is not remembered as a preference.
    private RectInt32 _preferred;
    /// <summary>
    /// The rectangle the window last moved itself to; a Changed event whose bounds equal it counts
    /// as self-made. Width 0 means nothing has been placed yet, so no change is recorded.
    /// </summary>
    private RectInt32 _lastPlaced;
    /// <summary>
    /// Bounds saved when full screen starts; leaving full screen moves back to them only when a
    /// width was recorded.
    /// </summary>
    private RectInt32 _restore;

    private static TextBlock Text(double size, Brush brush) => new()
    {
        FontSize = size,
        Foreground = brush,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Headings are upper-cased with invariant culture, so the result does not depend on the user's
    /// locale.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Foreground = Muted
    };

    private static readonly SolidColorBrush Gold = new(ColorHelper.FromArgb(255, 224, 189, 120));
    private static readonly SolidColorBrush Muted = new(ColorHelper.FromArgb(255, 139, 135, 128));
    private static readonly SolidColorBrush Amber = new(ColorHelper.FromArgb(255, 232, 161, 58));
    private static readonly SolidColorBrush White = new(Microsoft.UI.Colors.White);
    /// <summary>
    /// Translucent white fill that marks the share button while the share window is up.
    /// </summary>
    private static readonly SolidColorBrush LitChip = new(ColorHelper.FromArgb(0x60, 0xFF, 0xFF, 0xFF));

    /// <summary>
    /// True only while presenting for real, with voice follow off, the script visible, the callback
    /// saying yes and the window not closing.
    /// </summary>
    private bool NeedsOffer => !_closingOffer && _presenter.State is { IsPresenting: true, IsRehearsing: false, VoiceFollow: false, ScriptHidden: false }
        && (_showsPrompterOffer?.Invoke() ?? false);

    // Where the offer sits when it is needed, or null when it is not.
    private RectInt32? PlaceOffer(RectInt32 work)
    {
        // A hidden or minimized window also drops the offer; returning null makes FitBelowStrip
        // fall back to the strip callback.
        if (!NeedsOffer || !AppWindow.IsVisible || AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
        {
            _offer?.Dismiss();
            _offer = null;
            return null;
        }
        // The offer's action checks NeedsOffer again when it runs, because the state may have
        // changed since the offer appeared.
        _offer ??= new LockedPrompterWindow(this, () => { if (NeedsOffer) { _openPlans?.Invoke(); } });
        // The returned rectangle becomes the area the presenter window must stay below.
        return _offer.Place(work, NativeWindow.Scale(this));
    }

    private RectInt32 CurrentBounds() => new(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);

    // Places the window over the given rectangle and remembers it as the preferred placement.
    public void PlaceOver(RectInt32 rectangle)
    {
        _preferred = rectangle;
        _lastPlaced = rectangle;
        AppWindow.MoveAndResize(rectangle);
        FitBelowStrip();
    }

    // A change the person made moves the preferred rectangle; the presenter also moves the window to
    // keep the offer clear, and remembering that would stop the show from coming back once the offer does.
    private void PresenterPlacementChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Events that change none of position, size, presenter or visibility need no refit.
        if (!args.DidPositionChange && !args.DidSizeChange && !args.DidPresenterChange && !args.DidVisibilityChange)
        {
            return;
        }
        var bounds = CurrentBounds();
        // Preferences are learned only in a restored overlapped window that is not in full screen.
        // A resize replaces the whole rectangle, while a pure move keeps the preferred size: a
        // drag from 40,40 to 300,100 gives 300,100 with the same 1180 by 800.
        if (!_isFullScreen && sender.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
        {
            if (_lastPlaced.Width > 0 && !bounds.Equals(_lastPlaced))
            {
                if (args.DidSizeChange) { _preferred = bounds; }
                else if (args.DidPositionChange) { _preferred.X = bounds.X; _preferred.Y = bounds.Y; }
            }
        }
        // Runs after every relevant change, including presenter and visibility changes, because
        // those can create or dismiss the offer.
        FitBelowStrip();
    }

    internal void FitBelowStrip()
    {
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var offerRectangle = PlaceOffer(area);
        // Hidden while the offer is needed, while voice follow is already on, or while rehearsing.
        _enablePrompter.Visibility = NeedsOffer || _presenter.State.VoiceFollow || _presenter.State.IsRehearsing
            ? Visibility.Collapsed : Visibility.Visible;
        // An offer rectangle takes precedence over the strip callback's rectangle.
        var stripBounds = offerRectangle ?? _stripBounds?.Invoke();
        if (_isFullScreen)
        {
            // Full screen keeps its content clear of the strip where the strip overlaps the display.
            if (Content is FrameworkElement full)
            {
                var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).OuterBounds;
                // Clearance is the distance from the display top to the rectangle's bottom,
                // divided by the DPI scale, plus 8. A 60-pixel-high rectangle at the display top
                // with scale 2 gives 60 / 2 + 8 = 38. A rectangle that does not intersect the
                // display gives 0.
                var clearance = stripBounds is { } clearRectangle && PresenterWindowPlacement.Intersects(Rect(displayArea), Rect(clearRectangle))
                    ? Math.Max(0, (clearRectangle.Y + clearRectangle.Height - displayArea.Y) / NativeWindow.Scale(this) + 8)
                    : 0;
                full.Margin = new Thickness(0, clearance, 0, 0);
            }
            return;
        }
        // No fitting happens before a preferred rectangle exists, or while the window is maximized
        // or minimized.
        if (_preferred.Width <= 0 || AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Restored }) return;
        // Fit is given the preferred rectangle, the work area, the optional rectangle to avoid and
        // the scale; its result is truncated to whole pixels below.
        var rectangle = PresenterWindowPlacement.Fit(Rect(_preferred), Rect(area), stripBounds is { } r ? Rect(r) : null,
            NativeWindow.Scale(this));
        var placed = new RectInt32((int)rectangle.X, (int)rectangle.Y, (int)rectangle.Width, (int)rectangle.Height);
        // Recorded before the move, so the Changed event it causes matches _lastPlaced and is not
        // learned as a preference.
        _lastPlaced = placed;
        // Skipping a move to the current bounds avoids firing another Changed event and another
        // refit.
        if (!placed.Equals(CurrentBounds())) AppWindow.MoveAndResize(placed);
    }

    private static DisplayRectValue Rect(RectInt32 value) =>
        new() { X = value.X, Y = value.Y, Width = value.Width, Height = value.Height };

    /// <summary>
    /// Driven by state.PresenterFullScreen through Apply; calling it again with the current value
    /// does nothing.
    /// </summary>
    private void SetFullScreen(bool on)
    {
        if (on == _isFullScreen) return;
        _isFullScreen = on;
        if (_fullScreen.Content is FontIcon icon) icon.Glyph = on ? "\uE73F" : "\uE740";
        ToolTipService.SetToolTip(_fullScreen, on ? "Leave full screen · F11" : "Full screen · F11");
        if (on)
        {
            // Bounds are captured before the presenter switches, while they are still the windowed
            // ones.
            _restore = new RectInt32(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
            AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
            return;
        }
        AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        // Clears the top margin that FitBelowStrip applies only in full screen.
        if (Content is FrameworkElement content) content.Margin = new Thickness(0);
        if (_restore.Width > 0)
        {
            // Marked as self-placed so restoring is not learned as a preference; _preferred stays
            // as it was.
            _lastPlaced = _restore;
            AppWindow.MoveAndResize(_restore);
        }
        FitBelowStrip();
    }

    /// <summary>
    /// Repaints everything from one state. SetRedacted runs first so the hidden-script branch sees
    /// cleared parts, and SetFullScreen runs before the offer check so placement uses the current
    /// mode.
    /// </summary>
    private void Apply(PresentState state)
    {
        SetRedacted(state.ScriptHidden);
        _surface.SetLive(state.Live, state.ReduceMotion, state.LivePending);
        _resumeLive.Visibility = state.Live is not null && state.LiveAutomationPaused ? Visibility.Visible : Visibility.Collapsed;
        _target.Text = state.IsRehearsing ? "Rehearsing · private" : "Audience: " + state.AudienceTarget;
        ToolTipService.SetToolTip(_audienceButton, _target.Text);
        _shareSlides.Visibility = state.CanShareSlides ? Visibility.Visible : Visibility.Collapsed;
        _shareWord.Text = state.ShareWindowUp ? "Sharing" : "Share slides";
        _shareSlides.Background = state.ShareWindowUp ? LitChip : null;
        _shareSlides.BorderBrush = state.ShareWindowUp ? White : null;
        ToolTipService.SetToolTip(_shareSlides, state.ShareWindowUp ? "Sharing · press to take the slides down" : ShareTip);
        AutomationProperties.SetItemStatus(_shareSlides, state.ShareWindowUp ? "Sharing" : "");
        SetFullScreen(state.PresenterFullScreen);
        // Refits only when whether an offer exists is out of step with whether one is needed.
        if (NeedsOffer != (_offer is not null)) FitBelowStrip();
        _voice.Text = state.VoiceStatus;
        // Amber draws attention to a missed turn or to builds still left on the current slide.
        _voice.Foreground = state.NextTurnMissed || state.BuildStep < state.BuildCount ? Amber : Muted;
        _blank.Content = state.BlackedOut || state.WhiteScreen ? "Show" : "Blank";
        _counter.Text = $"{state.VisibleNumber} / {state.VisibleCount}";
        // Previous stays enabled on slide 1 mid-build, and Next stays enabled on the last slide
        // while builds remain: slide 3 of 3 at build 1 of 2 still enables Next.
        _previous.IsEnabled = state.VisibleNumber > 1 || state.BuildStep != 0;
        _forward.IsEnabled = state.VisibleNumber < state.VisibleCount || state.BuildStep < state.BuildCount;
        ShowClock(state);
        if (!state.ScriptHidden)
        {
            // VisibleNumber is 1-based, so as a 0-based index into Slides it points one past the
            // current position. At VisibleNumber 2, Slides[2] is shown and labelled "3 · title".
            var i = state.VisibleNumber;
            if (i < _presenter.Slides.Count)
            {
                _next.Text = $"{i + 1} · {_presenter.Slides[i].Title}";
                _turn.Text = state.NextTurnPhrase is { } turn ? "turns on ‘" + turn + "’" : "turns on click";
            }
            else
            {
                _next.Text = "Final slide";
                _turn.Text = "";
            }
            // The lookahead shows the next slide at its first build.
            var nextId = i < _presenter.Slides.Count ? _presenter.Slides[i].SlideId : "";
            // Loads only when the next slide id changes, and does not wait for the result;
            // LoadNextAsync checks for staleness itself.
            if (nextId != _nextKey) _ = LoadNextAsync(nextId, i < _presenter.Slides.Count ? _presenter.Slides[i].Title : "");
            // Chips are 0-based, so the 1-based number is shifted down by one.
            _strip.LightChip(state.VisibleNumber - 1);
            BuildCues();
        }
        BuildBanners(state);
        // A new build step on the same slide gives a new key, for example "a#1" after "a#0", and
        // so reloads the main surface; invariant formatting keeps the key free of culture digits.
        var key = state.SlideId + "#" + state.BuildStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An empty slide id never triggers a load.
        if (state.SlideId.Length > 0 && key != _key)
        {
            _key = key;
            _ = LoadAsync(state, key);
        }
    }

    /// <summary>
    /// Hides every presenter-only detail and lets the on-screen slide span both columns; it does
    /// nothing when the flag has not changed.
    /// </summary>
    private void SetRedacted(bool hidden)
    {
        if (hidden == _redacted)
        {
            return;
        }
        _redacted = hidden;
        var shown = hidden ? Visibility.Collapsed : Visibility.Visible;
        var redacted = hidden ? Visibility.Visible : Visibility.Collapsed;
        _hiddenNote.Visibility = redacted;
        _scriptHiddenBadge.Visibility = redacted;
        _nextHeading.Visibility = shown;
        _next.Visibility = shown;
        _turn.Visibility = shown;
        _rightColumn.Visibility = shown;
        Grid.SetColumnSpan(_leftColumn, hidden ? 2 : 1);
        _strip.Visibility = shown;
        if (hidden)
        {
            _next.Text = "";
            _turn.Text = "";
            _cues.Children.Clear();
            _strip.Clear();
            // Resetting the key makes the next Apply with the script visible load the lookahead
            // again.
            _nextKey = "";
            _nextSurface.Show(null, "");
        }
        else
        {
            // Clear dropped the chips while hidden, so they are rebuilt and the current one lit
            // again.
            _strip.BuildSlideList(_presenter.Slides);
            _strip.LightChip(_presenter.State.VisibleNumber - 1);
        }
    }

    /// <summary>
    /// Sets _nextKey before awaiting, so a newer call overtakes an older one, whose result is then
    /// discarded. An empty id hides the box and clears the surface. The lookahead always asks for
    /// build 0 at scale 1.
    /// </summary>
    private async Task LoadNextAsync(string slideId, string title)
    {
        _nextKey = slideId;
        _nextBox.Visibility = slideId.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (slideId.Length == 0) { _nextSurface.Show(null, ""); return; }
        try
        {
            var displayList = await _displays.GetAsync(slideId, 0, 1d);
            if (slideId == _nextKey) _nextSurface.Show(displayList, title);
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
        {
            // Clearing the key on cancellation or an invalid operation lets the next Apply request
            // the same slide again.
            if (slideId == _nextKey) _nextKey = "";
        }
    }

    /// <summary>
    /// Same stale-result rule as the lookahead, keyed by slide and build step; the annotate mode is
    /// told the display list only when that list actually reaches the screen.
    /// </summary>
    private async Task LoadAsync(PresentState state, string key)
    {
        try
        {
            var displayList = await _displays.GetAsync(state.SlideId, state.BuildStep);
            if (key == _key)
            {
                _surface.Show(displayList, state.SlideTitle);
                _annotate?.Shown(displayList);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException)
        {
            // Clearing _key lets a later Apply with the same slide and step try the load again.
            if (key == _key) _key = "";
        }
    }

    /// <summary>The annotate button toggles on any change path, not just its own click; repaint its state.</summary>
    private void OnAnnotateChanged()
    {
        if (_annotateButton is null || _annotate is null)
        {
            return;
        }
        // Exposes the mode to automation as On or Off.
        AutomationProperties.SetItemStatus(_annotateButton, _annotate.IsActive ? "On" : "Off");
        // Readiness can arrive after the toggle; a now-true mode retires its own prompt.
        if (_annotate.IsActive && _presenter.State.Notice == AnnotateNotReady)
        {
            _presenter.DismissNotice();
        }

        // Mode changes can come from the keyboard; move focus back so it stays routed to the presenter.
        if (!_annotate.IsActive) Content?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Elapsed seconds count from StartedAt, or stay 0 before the show starts; the visible text and
    /// the spoken automation name come from the same value.
    /// </summary>
    private void ShowClock(PresentState state)
    {
        var elapsed = state.StartedAt is { } started ? (DateTimeOffset.UtcNow - started).TotalSeconds : 0;
        _timeValue.Text = RecordNaming.ElapsedText(elapsed);
        AutomationProperties.SetName(_time, "Presentation time, " + TalkClockFormat.Spoken(elapsed));
    }

    /// <summary>
    /// Returns an empty list while rehearsing. Otherwise it gives three fixed entries plus one per
    /// display marked as an audience candidate.
    /// </summary>
    private List<SlidesToolbarMenuItem> BuildAudienceMenu(PresentState state)
    {
        var items = new List<SlidesToolbarMenuItem>();
        if (state.IsRehearsing)
        {
            return items;
        }
        void Add(string text, Action action)
        {
            // Each synchronous action is wrapped as an already-completed task, and every item is
            // created enabled.
            items.Add(new SlidesToolbarMenuItem(text, () => { action(); return Task.CompletedTask; }, true, ""));
        }
        Add("Show audience window", () => _presenter.ShowAudienceAgain());
        Add("Slides full screen on this display", () => _presenter.ShowFullScreenHere());
        Add("Use a shareable window", () => _presenter.MoveAudience(null));
        foreach (var display in _presenter.Displays.Where(d => d.IsAudienceCandidate))
        {
            // Copied into a local so each item's closure moves the audience to its own display.
            var id = display.Id;
            Add("Present on " + display.Title, () => _presenter.MoveAudience(id));
        }
        return items;
    }

    /// <summary>
    /// Rebuilt from scratch on every Apply while the script is visible; each button captures its
    /// cue's shown flag at build time, and cues that are not approved stay disabled.
    /// </summary>
    private void BuildCues()
    {
        _cues.Children.Clear();
        foreach (var cue in _presenter.Cues)
        {
            var button = new Button
            {
                Content = (cue.Shown ? "Close cue · " : "Show cue · ") + cue.Title,
                IsEnabled = cue.Approved
            };
            var id = cue.Id;
            var shown = cue.Shown;
            button.Click += (_, _) => { if (shown) _presenter.CloseCue(); else _presenter.ShowCue(id); };
            _cues.Children.Add(button);
        }
        if (_presenter.Cues.Count == 0)
        {
            _cues.Children.Add(Text(12, Muted).With("No cues for this slide"));
        }
    }

    /// <summary>
    /// Rebuilt on every Apply; the end question and the command bar swap here as well.
    /// </summary>
    private void BuildBanners(PresentState state)
    {
        _banners.Children.Clear();
        // Detects only the change into confirmation, so focus moves to Keep presenting once and is
        // not pulled back on each later Apply.
        var enteringEnd = state.EndConfirmation && _endQuestion.Visibility != Visibility.Visible;
        _commands.Visibility = state.EndConfirmation ? Visibility.Collapsed : Visibility.Visible;
        _endQuestion.Visibility = state.EndConfirmation ? Visibility.Visible : Visibility.Collapsed;
        if (enteringEnd) _keepPresenting.Focus(FocusState.Programmatic);
        // The Esc warning is suppressed while the confirmation question is already showing.
        if (!state.EndConfirmation && state.EscapeArmed)
            _banners.Children.Add(Banner(Amber, "Press Esc again within 3 seconds to end"));
        if (state.ClickerPaused)
            _banners.Children.Add(Banner(Amber, "Clicker paused — click RALVALIA to resume"));
        if (state.Hint is { } hint)
            _banners.Children.Add(Banner(Gold, hint));
        if (state.Notice is { } notice)
        {
            var dismiss = new Button { Content = "Dismiss" };
            dismiss.Click += (_, _) => _presenter.DismissNotice();
            _banners.Children.Add(Banner(Amber, notice, dismiss));
        }
        if (state.KeyboardHelp)
        {
            _banners.Children.Add(Banner(Gold,
                "← → / Page Up Down: move · Space: next · Shift Space: previous · B: black · W: white · V: voice · number + Enter: jump · Alt →: cue · C: close cue · Esc twice: end"));
        }
    }

    /// <summary>
    /// The fill is the given color with alpha 0x28; the cast means only SolidColorBrush colors
    /// work, and every caller here passes Gold or Amber.
    /// </summary>
    private static Border Banner(Brush color, string message, params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12 };
        panel.Children.Add(Text(13, White).With(message));
        foreach (var button in buttons) panel.Children.Add(button);
        return new Border
        {
            Background = new SolidColorBrush(((SolidColorBrush)color).Color with { A = 0x28 }),
            Padding = new Thickness(16, 8, 16, 8),
            Child = panel
        };
    }
}
