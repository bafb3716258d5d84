using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.Core.Prompter;

namespace RALVALIA.App.Prompter;

/// <summary>
/// The Talk Time capsule: the elapsed talk time while the prompter is following your
/// voice, hidden the rest of the time. Painted in the stage's own backdrop and text ink.
/// </summary>
public sealed partial class TalkClockCapsule : UserControl
{
    private const double HairlineOpacity = 0.1;
    /// <summary>
    /// The tick lands a little after the second boundary, so the floor of the elapsed time has
    /// already moved on and each tick shows a new value.
    /// </summary>
    private const double TickLead = 0.003;

    private readonly DispatcherQueueTimer _timer;
    private TalkClock? _clock;
    private TalkPhase _phase;

    /// <summary>The capsule's outer border.</summary>
    internal FrameworkElement Surface => Island;

    private StagePalette _stage = StagePalette.Night;
    private double _bodyFontSize = 26d;

    public TalkClockCapsule()
    {
        InitializeComponent();
        var caption = "Time while the prompter is following your voice. Excludes setup and pauses.";
        AutomationProperties.SetHelpText(this, caption);
        ToolTipService.SetToolTip(this, caption);
        _timer = DispatcherQueue.CreateTimer();
        // One-shot timer: every refresh computes its own interval, so a repeating timer would
        // drift away from whole seconds.
        _timer.IsRepeating = false;
        // Ticks go through UiDispatch so the refresh runs on the UI thread.
        _timer.Tick += (sender, args) => UiDispatch.Run(() => OnTick(sender, args));
        Paint();
        // Stopping on unload keeps a pending tick from refreshing a capsule that has been taken
        // off screen.
        Unloaded += (_, _) => _timer.Stop();
    }

    public bool EtaWingOn { get; set; }

    public bool TargetArmed { get; set; }

    internal StagePalette Palette { set { _stage = value; Paint(); } }

    public double BodyFontSize
    {
        set
        {
            _bodyFontSize = value;
            Readout.FontSize = TalkClockWing.ReadoutSize(value);
        }
    }

    public void Attach(TalkClock clock)
    {
        _clock = clock;
        Refresh();
    }

    /// <summary>Takes the talk phase relayed by the shell and refreshes the capsule.</summary>
    public void PhaseChanged(TalkPhase phase)
    {
        _phase = phase;
        Refresh();
    }

    /// <summary>Shows the capsule only when the wing rules allow it, and while the clock runs schedules the next update just after the next whole second.</summary>
    public void Refresh()
    {
        // Any pending tick is cancelled first, so no more than one update is ever scheduled.
        _timer.Stop();
        if (_clock == null) { Visibility = Visibility.Collapsed; return; }
        var shown = TalkClockWing.Shows(true, EtaWingOn, TargetArmed, _phase, _clock.Started);
        Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) { return; }
        var elapsed = _clock.Seconds(TalkClock.Uptime());
        Readout.Text = TalkClockFormat.Text(elapsed);
        AutomationProperties.SetName(this, TalkClockCopy.Capsule(elapsed));
        if (!_clock.IsRunning) { return; }
        // At 12.4 s elapsed the next update comes in 0.603 s, just after 13 s.
        var toNextSecond = 1.0 - (elapsed - Math.Floor(elapsed)) + TickLead;
        _timer.Interval = TimeSpan.FromSeconds(toNextSecond);
        _timer.Start();
    }

    private void OnTick(DispatcherQueueTimer sender, object args)
    {
        sender.Stop();
        Refresh();
    }

    private void Paint()
    {
        var stage = _stage;
        Island.Background = new SolidColorBrush(stage.Backdrop);
        // The hairline uses the text ink at 10 % opacity, so it follows the theme without needing
        // a separate token.
        Island.BorderBrush = new SolidColorBrush(stage.Text) { Opacity = HairlineOpacity };
        Readout.Foreground = new SolidColorBrush(stage.Text);
        Readout.FontSize = TalkClockWing.ReadoutSize(_bodyFontSize);
    }
}
