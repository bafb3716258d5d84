using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;
using RALVALIA.App.Platform;
using RALVALIA.Core.Prompter;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace RALVALIA.App.Prompter;

/// <summary>The optional countdown before capture, under the prompter chrome.</summary>
/// <remarks>
/// Two layers crossfade: the count, with a wick drawn to the presentation's progress and a numeral
/// that steps on whole seconds, and the preparing spinner. The <b>timing</b> runs on
/// <c>DispatcherQueue.CreateTimer()</c>, re-armed to the monotonic clock by the
/// <see cref="ArmNextTick"/> method below.
///
/// <para>The timer re-arms against a fixed point on the monotonic clock rather than by
/// adding its interval to itself, so a late tick cannot carry its lateness into every tick after it.
/// Each tick stops its own timer before it runs, and a late callback re-arms itself no closer than
/// a millisecond.</para>
/// </remarks>
public sealed partial class CountdownOverlay : UserControl
{
    private static KeySpline EaseOut() => new() { ControlPoint1 = new Point(0, 0), ControlPoint2 = new Point(0.58, 1.0) };

    private static readonly Color TileInk = StagePalette.FromRgb(0x16130F);
    private static readonly Color GlyphInk = StagePalette.FromRgb(0xFBF6EB);

    // The whole reveal.
    private static readonly TimeSpan RevealDuration = TimeSpan.FromMilliseconds(300);

    // The wick is animated across a single second.
    private static readonly TimeSpan WickDuration = TimeSpan.FromSeconds(1);

    // State and timing

    private readonly DispatcherQueueTimer _tick;
    private readonly CountdownRun _run = new();
    private readonly UISettings _ui = new();
    private readonly LayerFade _counting;
    private readonly LayerFade _preparing;
    private StagePalette _stage = StagePalette.Night;

    private long _due;
    private double _height;
    private int _generation;
    private System.Action? _finished;
    private Storyboard? _wickRun;
    private double _wickTarget;
    private Storyboard? _spin;

    /// <summary>Fires after a pass's render has been committed.</summary>
    public event System.Action<CountdownPresentation>? Presented;

    /// <summary>Raised when Esc cancels an active count.</summary>
    public event System.Action? Cancelled;

    public CountdownOverlay()
    {
        this.InitializeComponent();
        _tick = DispatcherQueue.CreateTimer();
        _tick.IsRepeating = false;
        // Ticks reach OnTick through UiDispatch.
        _tick.Tick += (sender, args) => UiDispatch.Run(() => OnTick(sender, args));
        _counting = new LayerFade(CountingLayer);
        _preparing = new LayerFade(PreparingLayer);

        GetReadyText.Text = "Get ready";
        HintText.Text = "Press Esc to cancel";
        PreparingText.Text = "Getting ready…";

        BuildMark();
        // Painting here gives the layers stage colours before any palette is set.
        Paint();

        // Unloading stops the timer and the spinner, and drops any pending callback.
        Unloaded += (_, _) => Reset();
    }

    /// <summary>
    /// The deck's running stage, so the count's ink is watchable from where the subject is standing.
    /// Set before <see cref="Begin"/>, which paints at its own instant.
    /// </summary>
    internal StagePalette Palette { set { _stage = value; Paint(); } }

    /// <summary>Mirrors the overlay along with the face it stands over.</summary>
    public bool Mirrored
    {
        // The root's render origin is its centre, so the flip mirrors the overlay in place.
        set => Root.RenderTransform = value ? new ScaleTransform { ScaleX = -1.0 } : null;
    }

    /// <summary>The current stage of the count.</summary>
    public CountdownStage Stage => _run.Stage;

    /// <summary>Whether the count is in any stage but idle.</summary>
    public bool IsUp => _run.Stage != CountdownStage.Idle;

    /// <summary>
    /// Starts a count. The caller decides what reaching the end means through
    /// <paramref name="finished"/>.
    /// </summary>
    /// <remarks>
    /// Returns <b>false</b> when one is already running: a second gesture delivered while the count
    /// is up starts nothing.
    /// </remarks>
    public bool Begin(int seconds, System.Action finished)
    {
        System.ArgumentNullException.ThrowIfNull(finished);
        // The gate accepts only the idle stage. A second call while counting or preparing returns
        // false and keeps the first callback.
        if (_run.Stage != CountdownStage.Idle) return false;

        // A stale callback from a previous but incomplete fade ignores itself: it captured the
        // generation it was started under, and that one is no longer current once this count begins.
        _generation++;
        _finished = finished;

        // The due point starts at now, so the first tick lands one second after Begin.
        _due = Stopwatch.GetTimestamp();   // nothing ticks yet; ArmNextTick measures from here
        Paint();
        Visibility = Visibility.Visible;   // the layers stay at opacity 0 until Render says otherwise

        // Rendering and the first tick happen only if Start left the run counting. Any other stage
        // is reached through OnCountOver or by the run itself.
        _run.Start(seconds, OnCountOver);
        if (_run.Stage == CountdownStage.Counting)
        {
            Render();
            ArmNextTick();
        }
        return true;
    }

    /// <summary>
    /// Closes the overlay without running the finished callback.
    /// </summary>
    public void Cancel()
    {
        // Cancel acts only while counting. Ending the preparing stage goes through End.
        if (_run.Stage != CountdownStage.Counting) return;
        _tick.Stop();
        _finished = null;
        _run.Cancel();
        Render();
    }

    /// <summary>Ends a count or the preparing stage without running the finished callback.</summary>
    public void End()
    {
        _tick.Stop();
        // The run is cancelled only while counting. EndPreparing is called in every case, so End
        // also closes the preparing stage.
        if (_run.Stage == CountdownStage.Counting) _run.Cancel();
        _run.EndPreparing();
        _finished = null;
        Render();
    }

    /// <summary>
    /// Routes a key through the count and reports whether the count consumed it.
    /// </summary>
    public bool HandleKey(VirtualKey key)
    {
        // Keys other than Space and Escape map to Other, so the route table decides on them by
        // stage alone.
        var action = CountdownKeys.Route(_run.Stage, key switch
        {
            VirtualKey.Space => CountdownKey.Space,
            VirtualKey.Escape => CountdownKey.Escape,
            _ => CountdownKey.Other,
        });
        switch (action)
        {
            case CountdownKeyAction.Swallow:
                return true;

            case CountdownKeyAction.Cancel:
                // Cancel has already stopped everything before the event fires.
                Cancel();
                Cancelled?.Invoke();
                return true;

            case CountdownKeyAction.PassThrough:
            default:
                return false;
        }
    }

    // State

    private void Reset()
    {
        _tick.Stop();
        _finished = null;
        _run.Reset();
        Spin(false);
    }

    // The run, and the timer that paces it

    private void OnCountOver()
    {
        _tick.Stop();
        Render();
        // The callback is taken and cleared before it runs, so it runs at most once. If it begins
        // a new count, the new callback is not wiped afterwards.
        var finished = _finished;
        _finished = null;
        finished?.Invoke();
    }

    /// <summary>
    /// One second after the callback that last called it, by the monotonic clock — never
    /// self-relative: a tick that runs late must not delay every tick after it too.
    /// </summary>
    private void ArmNextTick()
    {
        var frequency = Stopwatch.Frequency;
        var step = (long)(1.0 * frequency);
        var now = Stopwatch.GetTimestamp();

        // The step is one second in clock ticks. At a frequency of 10,000,000, a first due point
        // at 0 moves to 10,000,000. If the tick runs at 25,000,000, the loop moves it on to
        // 30,000,000 and arms for 0.5 s.
        _due += step;
        while (_due <= now) _due += step;   // a gap longer than a second slept through its ticks — none in between

        // The floor of one millisecond keeps the interval positive when the due point is almost
        // reached, so the timer is never armed with zero or a negative span.
        _tick.Interval = TimeSpan.FromSeconds(System.Math.Max(0.001, (_due - now) / (double)frequency));
        _tick.Start();
    }

    private void OnTick(DispatcherQueueTimer sender, object args)
    {
        // The timer is not repeating, so the count advances only when ArmNextTick starts it again.
        // Stopping it first means a tick that ends the count leaves nothing armed.
        sender.Stop();                            // re-armed by the call below, never by implication
        _run.Tick();
        if (_run.Stage == CountdownStage.Counting)
        {
            Render();
            ArmNextTick();
        }
    }

    // Render and the reveal

    private void Render()
    {
        var presentation = _run.Stage switch
        {
            CountdownStage.Counting => CountdownPresentation.ForRemaining(_run.Remaining, _run.Total),
            CountdownStage.Preparing => CountdownPresentation.Preparing,
            _ => CountdownPresentation.Finished,
        };

        var counting = presentation.Kind == CountdownPresentationKind.Counting;
        if (counting)
        {
            NumberText.Text = presentation.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            MoveWick(presentation.Progress);
        }
        else if (presentation.Kind == CountdownPresentationKind.Finished)
        {
            StopWick();                            // the wick is never drawn where there is no count
        }
        // The spinner runs only in the preparing stage and is stopped in every other stage.
        Spin(presentation.Kind == CountdownPresentationKind.Preparing);
        AutomationProperties.SetName(this, CountdownSpoken.For(presentation));

        // Each fade-out collapses the overlay only if no count has begun since.
        var generation = _generation;
        var animate = _ui.AnimationsEnabled;
        _counting.Show(counting, animate, () => CollapseWhenGone(generation));
        _preparing.Show(presentation.Kind == CountdownPresentationKind.Preparing, animate, () => CollapseWhenGone(generation));

        // Presented fires after the text, the wick and both layers have been asked for the new
        // state.
        Presented?.Invoke(presentation);
    }

    // A fade-out that finishes late must not collapse a count begun since.
    private void CollapseWhenGone(int generation)
    {
        // Collapse needs all four conditions: the same count, the idle stage and both layers asked
        // to be hidden. A fade-out from an earlier count, or one layer hiding while the other
        // shows, leaves the overlay visible.
        if (generation == _generation && _run.Stage == CountdownStage.Idle && !_counting.Shown && !_preparing.Shown)
        {
            Visibility = Visibility.Collapsed;
        }
    }

    // Wick and spinner

    /// <summary>
    /// Moves the wick to a new reading, replacing any animation in flight. It animates only when
    /// animations are enabled and the wick grows; otherwise the reading is set outright.
    /// </summary>
    private void MoveWick(double fraction)
    {
        StopWick();
        _wickTarget = fraction;

        // The wick animates only when it grows. A reading that shrinks, or any reading under
        // reduced motion, is set outright.
        var animate = _ui.AnimationsEnabled
                      && fraction > WickScale.ScaleX;

        if (!animate)
        {
            WickScale.ScaleX = fraction;
            return;
        }

        var animation = new DoubleAnimation { To = fraction, Duration = WickDuration };
        Storyboard.SetTarget(animation, WickScale);
        Storyboard.SetTargetProperty(animation, "ScaleX");

        var board = new Storyboard();
        board.Children.Add(animation);
        board.Completed += (_, _) =>
        {
            // A board that was replaced or stopped while it ran must not overwrite the reading of
            // the board that replaced it.
            if (!ReferenceEquals(_wickRun, board)) return;
            WickScale.ScaleX = fraction;       // the animation is removed at the moment it ends;
            board.Stop();                      // the committed value goes in under it
            _wickRun = null;
        };
        _wickRun = board;
        board.Begin();
    }

    private void StopWick()
    {
        if (_wickRun is null) return;
        var running = _wickRun;
        _wickRun = null;
        // The committed value goes in before Stop. Stopping hands the property back to its local
        // value, so setting it first keeps the wick from jumping back to an older reading.
        WickScale.ScaleX = _wickTarget;        // stopping removes the animation's value, which restores what the last one set
        running.Stop();
    }

    private void Spin(bool on)
    {
        // Reduced motion stops the spinner outright.
        if (!on || !_ui.AnimationsEnabled)
        {
            if (_spin is null) return;
            _spin.Stop();
            _spin = null;
            // The angle is reset so that a stopped spinner rests upright.
            SpinnerTurn.Angle = 0;
            return;
        }

        // A spinner that is already turning is left alone, so repeated renders in the preparing
        // stage do not restart its turn.
        if (_spin is not null) return;

        // One turn a second.
        var animation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(animation, SpinnerTurn);
        Storyboard.SetTargetProperty(animation, "Angle");
        var board = new Storyboard();
        board.Children.Add(animation);
        _spin = board;
        board.Begin();
    }

    // Layout

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _height = e.NewSize.Height;
        Compose();
    }

    /// <summary>
    /// Sizes the numeral and the mark to the overlay's height. The wick is proportion-only, so it
    /// needs no value of its own.
    /// </summary>
    private void Compose()
    {
        // The composition is derived from the height alone, so it is recomputed on every size
        // change.
        var composition = CountdownComposition.Make(_height);
        NumberText.FontSize = composition.NumberSize;
        MarkBox.Width = composition.MarkSize;
        MarkBox.Height = composition.MarkSize;
    }

    // Ink

    private void Paint()
    {
        var contrast = HighContrast();
        // In high contrast the system's window, text and highlight colours replace the stage
        // palette.
        var ink = contrast
            ? new Ink(_ui.UIElementColor(UIElementType.Window),
                      _ui.UIElementColor(UIElementType.WindowText),
                      _ui.UIElementColor(UIElementType.Highlight))
            : new Ink(_stage.Backdrop, _stage.Text, _stage.Accent);

        CountingBackdrop.Fill = new SolidColorBrush(ink.Backdrop);
        PreparingBackdrop.Fill = new SolidColorBrush(ink.Backdrop);
        // The preparing backdrop is fully opaque in high contrast and otherwise takes the
        // presentation's opacity.
        PreparingBackdrop.Opacity = contrast ? 1.0 : CountdownPresentation.Preparing.BackdropOpacity;

        NumberText.Foreground = new SolidColorBrush(ink.Text);
        GetReadyText.Foreground = new SolidColorBrush(ink.Text) { Opacity = 0.66 };
        PreparingText.Foreground = new SolidColorBrush(ink.Text) { Opacity = 0.66 };
        HintText.Foreground = new SolidColorBrush(ink.Text) { Opacity = 0.66 };
        SpinnerArc.Stroke = new SolidColorBrush(ink.Text);
        Wick.Fill = new SolidColorBrush(ink.Accent);
    }

    private static bool HighContrast()
    {
        // Any of these failures reading the setting falls back to false, and the stage colours are
        // used.
        try { return new AccessibilitySettings().HighContrast; }
        catch (System.Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                            or System.InvalidOperationException
                                            or System.UnauthorizedAccessException
                                            or System.ArgumentException
                                            or System.InvalidCastException)
        {
            return false;
        }
    }

    /// <summary>The three colours the overlay paints with.</summary>
    private readonly record struct Ink(Color Backdrop, Color Text, Color Accent);

    private void BuildMark()
    {
        // The tile fills the 512 by 512 canvas declared in the XAML, and MarkBox scales the whole
        // mark to the composed size.
        var tile = new Rectangle { Width = 512, Height = 512, RadiusX = 122, RadiusY = 122, Fill = new SolidColorBrush(TileInk) };
        var glyph = (Path)XamlReader.Load(
            "<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "Data=\"M324 -3Q373 -3 407.5 -41.0Q442 -79 442 -136Q443 -171 429.0 -201.0Q415 -231 384.0 -263.5Q353 -296 303 -337Q239 -389 196.5 -433.5Q154 -478 134.5 -522.0Q115 -566 119 -618Q125 -695 175.0 -762.5Q225 -830 314.5 -872.0Q404 -914 528 -914Q633 -914 702.5 -887.5Q772 -861 807.0 -819.5Q842 -778 844 -732Q846 -682 821.0 -652.0Q796 -622 757 -622Q709 -622 677.0 -656.5Q645 -691 624 -781Q608 -843 581.0 -867.5Q554 -892 513 -892Q461 -892 427.5 -854.0Q394 -816 393 -752Q392 -712 407.0 -676.5Q422 -641 462.5 -599.5Q503 -558 578 -497Q639 -449 675.5 -408.5Q712 -368 726.5 -328.0Q741 -288 733 -239Q722 -164 666.0 -106.0Q610 -48 520.0 -14.5Q430 19 313 19Q202 19 130.0 -10.5Q58 -40 24.0 -87.5Q-10 -135 -10 -186Q-10 -230 11.5 -260.5Q33 -291 74 -291Q126 -291 155.5 -253.5Q185 -216 205 -129Q224 -60 251.5 -31.5Q279 -3 324 -3Z\" />");
        glyph.Fill = new SolidColorBrush(GlyphInk);
        // The transform places and scales the glyph's path coordinates onto the tile.
        glyph.RenderTransform = new CompositeTransform { TranslateX = 81.9, TranslateY = 442.8, ScaleX = 0.41739, ScaleY = 0.41739 };
        MarkCanvas.Children.Add(tile);
        MarkCanvas.Children.Add(glyph);
    }

    /// <summary>
    /// The fade of one reveal layer: straight to the target when there is to be no animation, else
    /// over <see cref="CountdownOverlay.RevealDuration"/> with the settling curve, and the layer's
    /// callback when a fade-out has finished.
    /// </summary>
    /// <remarks>
    /// One instance per layer, per <see cref="CountdownOverlay"/>; the overlay is reused across counts.
    /// </remarks>
    private sealed class LayerFade
    {
        private readonly UIElement _layer;

        public LayerFade(UIElement layer) => _layer = layer;

        /// <summary>Whether this layer was last asked to be <b>seen</b>.</summary>
        public bool Shown { get; private set; }

        /// <summary>Shows or hides the layer; <paramref name="gone"/> runs once the layer has faded out.</summary>
        public void Show(bool visible, bool animate, System.Action gone)
        {
            var target = visible ? 1.0 : 0.0;
            // Asking again for the same target is ignored while a fade toward it runs, or when the
            // opacity is already there. Without this, every render would restart the fade.
            if (visible == Shown && (_running is not null || System.Math.Abs(_layer.Opacity - target) < 1e-9))
                return;

            Shown = visible;

            if (_running is not null)
            {
                // The running fade is stopped where it stands, as estimated from the elapsed time.
                var elapsed = System.Math.Clamp((Stopwatch.GetTimestamp() - _since) / (double)Stopwatch.Frequency
                                                / RevealDuration.TotalSeconds, 0, 1);
                var value = _from + (_to - _from) * elapsed;
                _running.Stop();
                _layer.Opacity = value;
                _running = null;
            }

            if (!animate)
            {
                _layer.Opacity = target;
                if (!visible) gone();
                return;
            }

            // A new fade starts from wherever the opacity stands, including a value left by a fade
            // that was cut short.
            _from = _layer.Opacity;
            _to = target;
            _since = Stopwatch.GetTimestamp();

            var animation = new SplineDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(RevealDuration), Value = target, KeySpline = EaseOut() };
            var frames = new DoubleAnimationUsingKeyFrames();
            frames.KeyFrames.Add(animation);
            Storyboard.SetTarget(frames, _layer);
            Storyboard.SetTargetProperty(frames, "Opacity");

            var board = new Storyboard();
            board.Children.Add(frames);
            board.Completed += (_, _) =>
            {
                // A completion from a board that has been superseded is ignored, so it cannot set
                // the opacity or call gone for a fade that no longer applies.
                if (!ReferenceEquals(_running, board)) return;
                _layer.Opacity = target;        // committed at the final frame; the animation drops out of it
                board.Stop();
                _running = null;
                if (!visible) gone();
            };
            _running = board;
            board.Begin();
        }

        private Storyboard? _running;
        private double _from, _to;
        private long _since;
    }
}
