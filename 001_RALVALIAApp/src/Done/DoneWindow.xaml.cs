using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using RALVALIA.App.Platform;
using RALVALIA.Core.Done;
using RALVALIA.Core.Settings;
using Windows.Graphics;
using Windows.System;
using Windows.UI.ViewManagement;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace RALVALIA.App.Done;

/// <summary>The close note: one compact, fixed-size window placed on the work area of the display the user has been
/// using, shown in front without stealing focus from another app. It says what was done and offers what can follow.
/// Leaving it by Done, Escape or a native close is reported to the host.</summary>
public sealed partial class DoneWindow : Window
{
    readonly SettingsStore _settings;
    readonly UISettings _ui = new();
    DonePageModel? _page;
    bool _detailsOpen, _calculationOpen, _closedByHost, _isClosed, _closing, _focused;
    double _tileMinWidth = 120;
    double _wantHeight;
    int _corrections;

    /// <summary>The user left the note; the host saves and closes the workspace.</summary>
    public event Action<DoneCloseReason>? LeaveRequested;

    /// <summary>The user asked for the setup check.</summary>
    public event Action? SetupCheckRequested;

    /// <summary>This window's native handle, for excluding it from recording.</summary>
    public nint Handle => NativeWindow.Handle(this);

    /// <summary>The layout the tile panel decided for the rendered page.</summary>
    public DoneTileLayout TileLayout => TilePanelOf()?.Layout ?? DoneTileLayout.Column;

    public DoneWindow(SettingsStore settings)
    {
        _settings = settings;
        InitializeComponent();
        WindowIcon.Apply(this);
        Backdrops.Apply(this);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // A fixed 600-wide card: nothing to resize, maximise, or minimise.
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
        }

        _settings.Changed += Apply;
        Apply(_settings.Current);

        Root.PreviewKeyDown += OnPreviewKeyDown;
        Root.SizeChanged += OnRootSizeChanged;
        Activated += OnActivated;
        // A native close marks the window as closing, so the activation change it causes does not
        // touch the always-on-top level.
        AppWindow.Closing += (_, _) => _closing = true;
        Closed += OnClosed;
    }

    /// <summary>Fill the note and place it on the work area of the home display (the one the home area touches, else
    /// the primary).</summary>
    public void Present(DonePageModel page, RectInt32? home)
    {
        Render(page);
        // Capture hiding is applied again on each presentation, using the current setting.
        NativeWindow.SetHiddenFromCapture(this, _settings.Current.HideFromScreenSharing);
        Fit(home, first: true);
        Front();
        Settle();
    }

    /// <summary>Re-fill the note without moving it; the user may have left it somewhere deliberate.</summary>
    public void Update(DonePageModel page)
    {
        Render(page);
        Fit(null, first: false);
        Settle();
    }

    /// <summary>Place the note again from the given home area and bring it to the front.</summary>
    public void Replace(RectInt32? home)
    {
        Fit(home, first: false, place: true);
        Front();
    }

    /// <summary>The host is closing the note itself: close without raising LeaveRequested.</summary>
    public void CloseForHost()
    {
        if (_isClosed) return;
        // Set before Close, because OnClosed reads this flag to decide whether to raise
        // LeaveRequested.
        _closedByHost = true;
        _closing = true;
        NoteSpinner.IsActive = false;
        Close();
    }

    DoneTilePanel? TilePanelOf() => Tiles.ItemsPanelRoot as DoneTilePanel;

    /// <summary>After the page paints, fit the note once more at low priority, once the first layout pass has settled.</summary>
    void Settle()
    {
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // This runs later on the queue; by then the window may be closing or closed and must
            // not be resized.
            if (_isClosed || _closing) return;
            Fit(null, first: false);
        });
    }

    void Apply(AppSettings settings)
    {
        NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);
        Root.RequestedTheme = Themes.ElementThemeOf(settings.Theme);
        AppWindow.TitleBar.PreferredTheme = Themes.TitleBarThemeOf(settings.Theme);
    }

    void Render(DonePageModel page)
    {
        _page = page;
        Title = page.WindowTitle;
        Headline.Text = page.Headline;
        Subtitle.Text = page.Subtitle ?? "";
        Subtitle.Visibility = page.Subtitle is null ? Visibility.Collapsed : Visibility.Visible;

        // One-line layouts use narrower tiles so that they fit the 600 px width.
        _tileMinWidth = page.Layout == DoneLayout.Free ? DoneWindowRules.FreeTileMinWidth : ProDonePage.TileMinWidth;
        // The item list is rebuilt on every render, so updated pages replace the tiles wholesale.
        Tiles.ItemsSource = page.Tiles.Select((tile, index) => DoneTileItem.Of(tile, index, _tileMinWidth)).ToList();
        Tiles.Visibility = page.Tiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        QuietLine.Visibility = page.ShowsQuietLine ? Visibility.Visible : Visibility.Collapsed;

        // "Learn More" opens the public pricing page.
        QuietText.Text = "Pace and talk review come with RALVALIA Pro.";
        LearnMore.Content = "Learn More";

        ProLine.Visibility = page.ShowsDetailsToggle ? Visibility.Visible : Visibility.Collapsed;

        LearnedText.Text = page.LearnedLine ?? "";
        LearnedText.Visibility = page.LearnedLine is null ? Visibility.Collapsed : Visibility.Visible;

        // Label and item status come from the toggle state, so they stay in step after each
        // re-render.
        DetailsButton.Content = _detailsOpen ? "Hide Details" : "Show Details";
        AutomationProperties.SetName(DetailsButton, (string)DetailsButton.Content);
        AutomationProperties.SetItemStatus(DetailsButton, _detailsOpen ? "Expanded" : "Collapsed");

        SetupCheckButton.Content = "Check My Setup…";
        SetupCheckButton.Visibility = page.OffersSetupCheck ? Visibility.Visible : Visibility.Collapsed;

        DoneButton.Content = "Done";
        AutomationProperties.SetName(DoneButton, "Done");

        // The review note shows only while the details are closed.
        var details = page.ShowsDetailsToggle && _detailsOpen && page.Details is not null;
        Details.Visibility = details ? Visibility.Visible : Visibility.Collapsed;
        if (details) RenderDetails(page.Details!);
        var note = !details ? page.ReviewNote : null;
        NoteRow.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        NoteText.Text = note ?? "";

        // While the spoken review is still being prepared, the note shows a spinner beside it.
        NoteSpinner.IsActive = note is not null && page.ReviewPreparing;
        NoteSpinner.Visibility = NoteSpinner.IsActive ? Visibility.Visible : Visibility.Collapsed;
    }

    void RenderDetails(DoneDetailsModel details)
    {
        TrustText.Text = details.TrustLine ?? "";
        TrustText.Visibility = details.TrustLine is null ? Visibility.Collapsed : Visibility.Visible;
        DetailNote.Text = details.Note ?? "";
        DetailNote.Visibility = details.Note is null ? Visibility.Collapsed : Visibility.Visible;

        ScoreCard.Visibility = details.HasScore ? Visibility.Visible : Visibility.Collapsed;
        ScoreLabel.Text = "Score";
        ScoreValue.Text = details.ScoreText ?? "";

        CalculationLabel.Text = "How was it calculated?";
        AutomationProperties.SetName(CalculationButton, "How was it calculated?");
        AutomationProperties.SetItemStatus(CalculationButton, _calculationOpen ? "Expanded" : "Collapsed");
        CalculationChevron.Glyph = _calculationOpen ? "\uE70E" : "\uE70D"; // Chevron Up / Chevron Down
        Calculation.Visibility = _calculationOpen ? Visibility.Visible : Visibility.Collapsed;

        CalculationRows.ItemsSource = details.CalculationRows.Select(row => new DoneRowItem(row)).ToList();

        ScopeText.Text = details.ScopeLine;
        // The measured card is collapsed when there are no measured rows. The calculation expander
        // inside it is then hidden too.
        MeasuredCard.Visibility = details.MeasuredRows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        MeasuredRows.ItemsSource = details.MeasuredRows.Select(row => new DoneMeasuredItem(row)).ToList();
    }

    /// <summary>Size the note to its content at a fixed 600 DIP width, its height capped by the work area, and keep it
    /// on its display. The first showing and a re-placement position it from the home area.</summary>
    void Fit(RectInt32? home, bool first, bool place = false)
    {
        var displays = Displays();
        DoneRect area;
        if (first || place)
        {
            // The home area is used only if it touches some display's work area. A stale or
            // off-screen home falls back to the primary, which is always first in the list.
            var target = home is { } h && displays.Any(d => d.Intersects(Rect(h))) ? Rect(h) : displays[0];
            area = AreaFor(displays, target);
            // An early move puts the window inside the target work area before the scale is read
            // and the size is set. The final position is decided after sizing.
            AppWindow.Move(new PointInt32((int)area.X + 40, (int)area.Y + 40));
        }
        else
        {
            area = AreaFor(displays, Rect(AppWindow.Position, AppWindow.Size));
        }

        var scale = NativeWindow.Scale(this);
        // UpdateLayout flushes pending changes from Render. Measuring at 600 wide with unbounded
        // height gives the full content height before any cap.
        Root.UpdateLayout();
        Root.Measure(new Windows.Foundation.Size(DoneWindowRules.ContentWidth, double.PositiveInfinity));
        var height = Root.DesiredSize.Height;

        // Width first and full height second, so the frame is measured at the width it was just given.
        var widthPx = (int)Math.Ceiling(DoneWindowRules.ContentWidth * scale);
        // Resize to the final width first, at a provisional 220 DIP height, so the frame and
        // client sizes read next belong to the width the note will keep. Otherwise the chrome
        // would be measured at whatever width the window had before.
        AppWindow.Resize(new SizeInt32(widthPx, (int)Math.Ceiling(DoneWindowRules.MinimumContentHeight * scale)));
        // Chrome is outer size less client size, floored at zero. The client height alone is then
        // worked out in DIPs, and the chrome is added back in physical pixels.
        var chromeWidthPx = Math.Max(0, AppWindow.Size.Width - AppWindow.ClientSize.Width);
        var chromeHeightPx = Math.Max(0, AppWindow.Size.Height - AppWindow.ClientSize.Height);

        // The content height is capped by the work area less the frame; SizeChanged corrects any later drift.
        _wantHeight = DoneWindowRules.ContentHeight(height, 0, (area.Height - chromeHeightPx) / scale);
        _corrections = 0;
        var heightPx = (int)Math.Ceiling(_wantHeight * scale);
        AppWindow.Resize(new SizeInt32(widthPx + chromeWidthPx, heightPx + chromeHeightPx));
        var size = AppWindow.Size;
        if (first || place)
        {
            // The first showing and re-placement let the rules choose the frame from the home
            // area, or from the displays alone when there is none.
            var frame = DoneWindowRules.Frame(new DoneSize(size.Width, size.Height), home is { } h ? Rect(h) : null, [.. displays]);
            AppWindow.Move(new PointInt32((int)frame.X, (int)frame.Y));
        }
        else
        {
            // A refit keeps the user's position and only nudges the window back inside its current
            // work area.
            var frame = DoneWindowRules.Clamped(new DoneRect(AppWindow.Position.X, AppWindow.Position.Y, size.Width, size.Height), area);
            AppWindow.Move(new PointInt32((int)frame.X, (int)frame.Y));
        }
    }

    /// <summary>Settling corrections: while the laid-out height drifts from what the window was sized for, resize the
    /// window by the difference (at most three times per fit) and keep it inside its work area.</summary>
    void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Corrections run only after a fit has set a wanted height, and stop after three per fit.
        // This keeps a layout that keeps drifting from resizing without end.
        if (_wantHeight <= 0 || _corrections >= 3) return;
        var scale = NativeWindow.Scale(this);
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // The deficit is in physical pixels. For example, wanting 500 DIP, laid out at 480 DIP, at
        // scale 1.25 gives a window 25 px taller. Anything under 1 px is ignored.
        var deficitPx = (_wantHeight - e.NewSize.Height) * scale;
        if (Math.Abs(deficitPx) < 1) return;
        _corrections++;
        var size = AppWindow.Size;
        // The height stays between 220 DIP and the work area less 48 DIP, both in pixels. At scale
        // 1.5 on a 1040 px work area, that range is 330 to 968 px.
        var heightPx = (int)Math.Min(area.Height - 48 * scale, Math.Max(DoneWindowRules.MinimumContentHeight * scale, size.Height + deficitPx));
        // When the clamped height equals the current one, there is no resize. That avoids another
        // SizeChanged for no change.
        if (heightPx == size.Height) return;
        AppWindow.Resize(new SizeInt32(size.Width, heightPx));
        // A taller window may now cross the bottom of its work area, so it is pulled back inside.
        var frame = DoneWindowRules.Clamped(
            new DoneRect(AppWindow.Position.X, AppWindow.Position.Y, size.Width, heightPx), Rect(area));
        AppWindow.Move(new PointInt32((int)frame.X, (int)frame.Y));
    }

    /// <summary>Every display's work area, the primary first.</summary>
    static List<DoneRect> Displays()
    {
        var found = DisplayArea.FindAll();
        var rects = new List<DoneRect>(found.Count);
        var primary = DisplayArea.Primary.WorkArea;
        rects.Add(Rect(primary));
        foreach (var area in found)
        {
            var rect = area.WorkArea;
            // The primary was added first. Any work area with the same rectangle is skipped, so it
            // is not listed twice.
            if (rect.X != primary.X || rect.Y != primary.Y || rect.Width != primary.Width || rect.Height != primary.Height)
                rects.Add(Rect(rect));
        }

        return rects;
    }

    static DoneRect Rect(RectInt32 rect) => new(rect.X, rect.Y, rect.Width, rect.Height);
    static DoneRect Rect(PointInt32 position, SizeInt32 size) => new(position.X, position.Y, size.Width, size.Height);

    /// <summary>The display a frame belongs to: the one it touches, else the primary (the first candidate).</summary>
    static DoneRect AreaFor(List<DoneRect> displays, DoneRect target)
    {
        foreach (var display in displays) if (display.Intersects(target)) return display;
        // The list always holds the primary, so index 0 exists even when nothing intersects.
        return displays[0];
    }

    /// <summary>Show above the other windows without taking the keyboard from another app.
    /// When the user is working in this app, take it, so Escape and the buttons work at once.</summary>
    void Front()
    {
        // When another app is in the foreground, the note is shown without activation, so keyboard
        // focus stays there.
        if (DoneNative.ProcessIsForeground()) Activate();
        else DoneNative.ShowInFrontWithoutActivating(Handle);
    }

    void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Ctrl+Escape is excluded; only a plain Escape leaves.
        if (e.Key == VirtualKey.Escape && !control)
        {
            // Escape leaves the note.
            e.Handled = true;
            LeaveRequested?.Invoke(DoneCloseReason.Escape);
            return;
        }

        if (e.Key == VirtualKey.W && control)
        {
            // Ctrl-W closes the window like its own close button.
            e.Handled = true;
            // There is no flag for the host here, so OnClosed reports this close as Close.
            _closing = true;
            Close();
        }
    }

    void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        var active = e.WindowActivationState != WindowActivationState.Deactivated;
        // Always-on-top follows activation, and is left alone while the window is closing.
        if (!_closing) SetLevel(aboveTheStage: active);
        // Only the first activation moves focus. Later activations keep wherever the user put it.
        if (!active || _focused) return;
        _focused = true;

        // The first focus goes to "Done", posted at low priority so it lands after the pending Fit pass.
        UiDispatch.Post(DispatcherQueue, DispatcherQueuePriority.Low, () => DoneButton.Focus(FocusState.Programmatic));
    }

    /// <summary>While active, this window stays above other windows; when deactivated it gives that up. Never fails:
    /// a refused level is not worth a crash.</summary>
    void SetLevel(bool aboveTheStage)
    {
        try
        {
            // Only ArgumentException is swallowed; any other exception still propagates.
            if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsAlwaysOnTop = aboveTheStage;
        }
        catch (ArgumentException) { }
    }

    void OnClosed(object sender, WindowEventArgs args)
    {
        _isClosed = true;
        NoteSpinner.IsActive = false;
        // The settings store outlives this window, so the handler is detached on close.
        _settings.Changed -= Apply;

        // A native close of the live note counts as leaving.
        if (!_closedByHost) LeaveRequested?.Invoke(DoneCloseReason.Close);
    }

    // MARK: Actions

    void OnDoneClick(object sender, RoutedEventArgs e) => LeaveRequested?.Invoke(DoneCloseReason.Button);

    void OnDetailsClick(object sender, RoutedEventArgs e)
    {
        // The toggle flips before the page check, so the choice is kept and applied at the next
        // Render.
        _detailsOpen = !_detailsOpen;
        if (_page is null) return;
        Render(_page);
        // Opening or closing a section changes the content height, so the note is refitted in
        // place.
        Fit(null, first: false);
        // The fade runs only when opening and only when system animations are enabled.
        if (_detailsOpen && _ui.AnimationsEnabled) FadeIn(Details);
    }

    void OnCalculationClick(object sender, RoutedEventArgs e)
    {
        _calculationOpen = !_calculationOpen;
        if (_page is null) return;
        Render(_page);
        Fit(null, first: false);
    }

    void OnSetupCheckClick(object sender, RoutedEventArgs e) => SetupCheckRequested?.Invoke();

    /// <summary>The link opens the public pricing page in the default browser.</summary>
    async void OnLearnMoreClick(object sender, RoutedEventArgs e) =>
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.product.example/pricing"));

    /// <summary>Opacity ease-in for the opened details.</summary>
    static void FadeIn(UIElement target)
    {
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(160)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }
}
