/*
 * Builds the audience-display window in code: the shared slide surface, scaled inside a Viewbox,
 * sits in one root grid under a blanking cover, a cue card and two end-of-presentation prompts.
 * Keys and left clicks on the root become presenter keys and go to PresentKeyboard. Apply stores
 * each PresentState and updates the cover, cue, live state and title from it. The end prompts show
 * only while CoversSpeaker is set, and they refresh when either that flag or the state changes.
 * Place switches between full screen on a given display and a 960 by 540 window, and Apply's title
 * depends on which was chosen.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.App.Platform;
using RALVALIA.Presentation.Slides;
namespace RALVALIA.App.Slides.Present;

/// <summary>Window on the audience display: the shared slide surface, a cue card, and a
/// black/white blanking cover.</summary>
internal sealed class AudienceWindow : Window
{
    private readonly Grid _root;
    private readonly Grid _cover;
    private readonly Border _cue;
    private readonly TextBlock _cueTitle;
    private readonly TextBlock _cueChoices;
    private readonly ISlideSurface _surface;
    private readonly Border _endHint;
    private readonly TextBlock _endHintText;
    private readonly Border _endQuestion;
    private readonly PresentViewModel? _presenter;
    /// <summary>
    /// When true, the end question and Esc hint are drawn on this window; when false, both stay
    /// collapsed whatever the state says.
    /// </summary>
    private bool _coversSpeaker;
    /// <summary>
    /// Set by Place when no display area is given; it hides the clicker-paused suffix from the
    /// title.
    /// </summary>
    private bool _windowed;
    /// <summary>
    /// Last state passed to Apply, read by the pointer handler and the CoversSpeaker setter; it
    /// starts as a fresh instance, so it is never null before the first Apply.
    /// </summary>
    private PresentState _state = new();

    public AudienceWindow(ISlideSurface surface, PresentKeyboard keys, PresentViewModel? presenter = null)
    {
        _surface = surface;
        _presenter = presenter;
        Title = "RALVALIA Audience";
        WindowIcon.Apply(this);

        // Uniform stretch keeps the surface's aspect ratio, and any leftover space shows the root
        // grid's black background.
        var stage = new Viewbox { Stretch = Stretch.Uniform, Child = surface.Element };
        Stage = stage;
        _cover = new Grid
        {
            Background = new SolidColorBrush(Colors.Black),
            Visibility = Visibility.Collapsed
        };
        _cueTitle = new TextBlock
        {
            FontSize = 34,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap
        };
        _cueChoices = new TextBlock
        {
            FontSize = 26,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 224, 189, 120)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _cue = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(ColorHelper.FromArgb(230, 27, 27, 29)),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(36, 24, 36, 28),
            Margin = new Thickness(40),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new StackPanel { Children = { _cueTitle, _cueChoices } }
        };
        // Child order sets drawing order: the stage is at the bottom, then the cover, then the
        // cue. The end hint and question are added later, so they draw above the cover.
        _root = new Grid
        {
            Background = new SolidColorBrush(Colors.Black),
            IsTabStop = true,
            Children = { stage, _cover, _cue }
        };
        AutomationProperties.SetName(_root, "Audience slide");
        Content = _root;
        // The root grid holds no focusable controls, so keys are handled on it directly.
        _root.KeyDown += (_, e) =>
        {
            var key = PresentKeyMap.From(e);
            if (keys.Handle(key))
            {
                e.Handled = true;
            }
        };
        // A left click on the audience screen proceeds; other buttons are left alone.
        _root.PointerPressed += (_, e) =>
        {
            // While the end question is pending, a click does not advance, which leaves the
            // decision to the question's buttons.
            if (_state.EndConfirmation || !e.GetCurrentPoint(_root).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // The synthetic press carries no modifiers and a null character, and the event is
            // marked handled only if the keyboard consumed it.
            var proceed = new PresentKeyPress(PresentKey.Proceed, false, false, false, false, '\0');
            if (keys.Handle(proceed))
            {
                e.Handled = true;
            }
        };
        _endHintText = new TextBlock
        {
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = new SolidColorBrush(Colors.White)
        };
        _endHint = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(ColorHelper.FromArgb(204, 0, 0, 0)),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 9, 16, 9),
            Margin = new Thickness(0, 36, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = _endHintText
        };
        var keepPresenting = new Button { Content = "Keep presenting" };
        // Both end buttons do nothing when the window was built without a presenter.
        keepPresenting.Click += (_, _) => _presenter?.CancelEnd();
        var endPresentation = new Button { Content = "End presentation" };
        endPresentation.Click += (_, _) => _presenter?.ConfirmEnd();
        var endQuestionText = new TextBlock
        {
            Text = "End this presentation?",
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center
        };
        _endQuestion = new Border
        {
            Visibility = Visibility.Collapsed,
            RequestedTheme = ElementTheme.Dark,
            Background = new SolidColorBrush(ColorHelper.FromArgb(217, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 36, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                Children = { endQuestionText, keepPresenting, endPresentation }
            }
        };
        AutomationProperties.SetName(_endQuestion, "End this presentation?");
        AutomationProperties.SetName(_endHint, "End hint");
        _root.Children.Add(_endHint);
        _root.Children.Add(_endQuestion);
        Activated += (_, args) =>
        {
            // Any activation state other than Deactivated counts as active; focusing the root is
            // what lets its KeyDown handler receive keys.
            var active = args.WindowActivationState != WindowActivationState.Deactivated;
            if (active)
            {
                _root.Focus(FocusState.Programmatic);
            }
            _presenter?.SetAppActive(active);
            if (active)
            {
                // Report activation once more after pending dispatcher work has run.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                    () => _presenter?.SetAppActive(true));
            }
        };
    }

    public Viewbox Stage { get; }
    /// <summary>
    /// Setting the flag recomputes the end prompts from the last stored state, and only when the
    /// value actually changes.
    /// </summary>
    public bool CoversSpeaker
    {
        get => _coversSpeaker;
        set
        {
            if (_coversSpeaker != value)
            {
                _coversSpeaker = value;
                ShowEndPrompts(_state);
            }
        }
    }
    public UIElement SlideElement => _surface.Element;

    public void ShowSlide(DisplayList list, string title) => _surface.Show(list, title);

    public void Apply(PresentState state)
    {
        _state = state;
        ShowEndPrompts(state);
        _surface.SetLive(state.Live, state.ReduceMotion, state.LivePending);
        // Black wins when both flags are set: BlackedOut true with WhiteScreen true gives a black
        // cover, and a white cover appears only when WhiteScreen is set alone.
        var covered = state.BlackedOut || state.WhiteScreen;
        _cover.Background = new SolidColorBrush(
            state.WhiteScreen && !state.BlackedOut ? Colors.White : Colors.Black);
        _cover.Visibility = covered ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(_root, state.BlackedOut ? "Audience screen blanked" : "Audience slide");
        var cue = state.ActiveCue;
        // The cue is hidden while the screen is covered. Choices are numbered from 1 and joined
        // with three spaces, so ["Yes", "No"] shows as "1 · Yes   2 · No", and an empty list
        // collapses the choices line.
        if (cue is not null && !covered)
        {
            _cueTitle.Text = cue.Title;
            _cueChoices.Text = string.Join("   ",
                cue.Choices.Select((c, i) => $"{i + 1} · {c}"));
            _cueChoices.Visibility = cue.Choices.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            _cue.Visibility = Visibility.Visible;
        }
        else
        {
            _cue.Visibility = Visibility.Collapsed;
        }
        // The paused suffix appears only in full-screen placement, because _windowed is true after
        // Place is called with no area.
        Title = state.ClickerPaused && !_windowed
            ? "RALVALIA Audience · Clicker paused — click RALVALIA"
            : "RALVALIA Audience";
    }

    private void ShowEndPrompts(PresentState state)
    {
        // The question and the hint never show together: EndConfirmation shows the question, and
        // the hint needs an armed Escape without a pending confirmation.
        var question = _coversSpeaker && state.EndConfirmation;
        var hint = _coversSpeaker && !state.EndConfirmation && state.EscapeArmed;
        _endQuestion.Visibility = question ? Visibility.Visible : Visibility.Collapsed;
        _endHint.Visibility = hint ? Visibility.Visible : Visibility.Collapsed;
        if (hint)
        {
            // A missing presenter counts as having no active output and gets the shorter text.
            _endHintText.Text = _presenter?.HasActiveOutput == true
                ? "Press Esc again to review ending"
                : "Press Esc again to end";
        }
    }

    public void Place(DisplayArea? area)
    {
        var appWindow = AppWindow;
        // A null area means no audience display is in use, so the window is shown as a normal
        // window instead.
        _windowed = area is null;
        if (area is not null)
        {
            // The window is moved onto the display's outer bounds first and then switched to full
            // screen there.
            appWindow.MoveAndResize(area.OuterBounds);
            appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        }
        else
        {
            // The presenter is switched to overlapped before sizing, and the window is then
            // centred: a work area at 0,0 of 1920 by 1040 gives a position of 480, 250.
            appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            var work = DisplayArea.Primary.WorkArea;
            appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
                work.X + (work.Width - 960) / 2, work.Y + (work.Height - 540) / 2, 960, 540));
        }
    }
}
