/*
 * Shows a dialog that replays a slide's builds one batch at a time and then the transition to the
 * next slide, drawn onto a Skia canvas. ShowAsync asks the editor to prepare, reads a snapshot,
 * preloads assets for the current and next display lists, then reads the snapshot again and opens
 * the dialog only if the scope still matches. Inside the control, Advance starts either a build
 * batch or the transition, and a 16 ms DispatcherTimer keeps invalidating the surface. OnTick
 * commits the batch or ends the transition once the stopwatch passes its duration. Stop unhooks
 * the handlers once, after which Reset, Previous, Advance and ticks return early.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Home;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using Windows.System;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Editor;

/// <summary>Dialog content that replays authored builds and slide transitions.</summary>
public sealed partial class SlidesAnimationPreview : UserControl
{
    private readonly SkiaSharp.Views.Windows.SKXamlCanvas _surface = SkiaSurfaces.Track(new SkiaSharp.Views.Windows.SKXamlCanvas());
    private readonly SlidesAnimationPreviewSnapshot _snapshot;
    private readonly SlideRenderer _renderer;
    private readonly DisplayList _current;
    private readonly DisplayList? _next;
    private readonly IReadOnlyList<BuildValue> _builds;
    private readonly bool _reduceMotion;
    /// <summary>
    /// A 16 ms interval gives about 62 ticks per second, and each tick repaints while a batch or
    /// transition runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// This is the group of builds playing now, and it is null when nothing is animating.
    /// </summary>
    private SlidesPreviewBuildBatch? _batch;
    /// <summary>
    /// This counts the builds already finished and is also the index of the next build in _builds.
    /// </summary>
    private int _completed;
    private bool _transition;
    /// <summary>
    /// _transition is true while the transition animates, and _nextSlide is true once it has
    /// finished and the next slide is held at full progress.
    /// </summary>
    private bool _nextSlide;
    private bool _closed;
    private double _transitionSeconds;

    /// <summary>
    /// Reduce motion is read once from UISettings. The 740 by 420 size is a default that
    /// ShowCoreAsync replaces, and MorphStatus is shown only for the "morph" transition.
    /// </summary>
    private SlidesAnimationPreview(SlidesAnimationPreviewSnapshot snapshot, SlideRenderer renderer)
    { _snapshot = snapshot; _renderer = renderer; _current = snapshot.Current; _next = snapshot.Next; _builds = snapshot.Builds; _reduceMotion = !new UISettings().AnimationsEnabled; InitializeComponent();
        SurfaceHost.Content = _surface; _surface.PaintSurface += OnPaintSurface; _surface.Height = 420; _surface.Width = 740; _timer.Tick += OnTick;
        MorphStatus.Visibility = snapshot.Transition == "morph" ? Visibility.Visible : Visibility.Collapsed; UpdateControls(); }

    public static async Task ShowAsync(SlidesEditorViewModel editor, SlideRenderer renderer, XamlRoot root, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(editor); ArgumentNullException.ThrowIfNull(root);
        // Cancellation is swallowed only when this token asked for it. The listed exception types
        // become a failure message on the editor, and any other exception propagates.
        try { await ShowCoreAsync(editor, renderer, root, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is SlidesException or IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { editor.ReportAnimationPreviewFailure("The animation preview could not open. Try again after closing any other dialog."); } }

    private static async Task ShowCoreAsync(SlidesEditorViewModel editor, SlideRenderer renderer, XamlRoot root, CancellationToken cancellationToken)
    {
        // A null renderer, an early cancel or a false result from PrepareToCloseAsync ends the
        // call silently without a dialog.
        if (renderer is not null && !cancellationToken.IsCancellationRequested && await editor.PrepareToCloseAsync())
        {
            cancellationToken.ThrowIfCancellationRequested(); SlidesAnimationPreviewSnapshot? snapshot = await editor.ReadAnimationPreviewSnapshotAsync(cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            if (snapshot is null) return;
            await SlidesPreviewHost.PrepareAssetsAsync(renderer, snapshot.Current, cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            if (snapshot.Next is not null) await SlidesPreviewHost.PrepareAssetsAsync(renderer, snapshot.Next, cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            // The snapshot is read again after the slow asset preparation. If it is null or no
            // longer has the same scope, no dialog opens.
            SlidesAnimationPreviewSnapshot? latest = await editor.ReadAnimationPreviewSnapshotAsync(cancellationToken); cancellationToken.ThrowIfCancellationRequested();
            if (latest is not null && snapshot.HasSameScope(latest))
            {
                SlidesAnimationPreview content = new(snapshot, renderer);
                // The width is clamped to 240–740 from the root width minus 96. For example, a 600
                // wide root gives 504. The height keeps the slide's aspect but is capped at 420,
                // so a 1920×1080 slide at 504 wide gets 283.5.
                content._surface.Width = Math.Min(740.0, Math.Max(240.0, root.Size.Width - 96.0));
                content._surface.Height = Math.Min(420.0, content._surface.Width * snapshot.Current.Height / snapshot.Current.Width);
                ContentDialog dialog = new()
                {
                    Title = "Preview builds & transition",
                    Content = new ScrollViewer
                    {
                        Content = content,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        MaxHeight = Math.Max(180, root.Size.Height - 180)
                    },
                    CloseButtonText = "Done",
                    XamlRoot = root,
                    RequestedTheme = ElementTheme.Dark
                };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(dialog, "SlidesAnimationPreviewDialog");
                // The dialog's maximum width is clamped between 288 and 850.
                dialog.Resources["ContentDialogMaxWidth"] = Math.Min(850, Math.Max(288, root.Size.Width - 48));
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(dialog, "SlidesAnimationPreviewDialog");
                using CancellationTokenRegistration ownerRegistration = cancellationToken.Register(() => content.DispatcherQueue!.TryEnqueue(dialog.Hide));
                // The finally block stops the timer and detaches handlers even if showing the
                // dialog throws.
                try { cancellationToken.ThrowIfCancellationRequested(); await DialogFit.ShowFittedAsync(dialog); }
                finally { content.Stop(); }
            }
        }
    }

    /// <summary>
    /// Element states are recomputed on each access from the completed count, the active batch and
    /// the elapsed seconds.
    /// </summary>
    private IReadOnlyDictionary<string, AnimationElementState> States => SlidesAnimationPreviewTimeline.States(_builds, _completed, _batch, _clock.Elapsed.TotalSeconds, _current.Width, _reduceMotion);

    private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
    {
        SKCanvas canvas = args.Surface.Canvas; canvas.Clear(SKColors.Black);
        // The scale fits the slide inside the surface without distortion and centres it. For a
        // 740×420 surface and a 1920×1080 slide, the scale is min(0.385, 0.389) = 0.385. The drawn
        // height is 416.25, so the vertical offset is 1.875.
        float scale = (float)Math.Min(args.Info.Width / _current.Width, args.Info.Height / _current.Height); canvas.Translate((float)((args.Info.Width - _current.Width * scale) / 2), (float)((args.Info.Height - _current.Height * scale) / 2));
        if ((_transition || _nextSlide) && _next is not null)
        {
            // Progress is pinned to 1 once the next slide is showing or when the duration is zero.
            // Otherwise it is the eased fraction of elapsed time over duration.
            double progress = _nextSlide || _transitionSeconds <= 0 ? 1 : SlidesAnimationPreviewTimeline.Ease(_clock.Elapsed.TotalSeconds / _transitionSeconds);
            // With reduce motion on, any transition other than "none" is drawn as a fade.
            string transition = _reduceMotion && _snapshot.Transition != "none" ? "fade" : _snapshot.Transition;
            _renderer.DrawAnimationTransition(canvas, _current, _next, scale, transition, progress, States, _snapshot.Frames);
        }
        else _renderer.DrawAnimationPreview(canvas, _current, scale, States, _snapshot.Frames);
    }

    private void OnReset(object sender, RoutedEventArgs args) => Reset();

    private void Reset()
    {
        if (_closed) return;
        _timer.Stop();
        _clock.Reset();
        _batch = null;
        _completed = 0;
        _transition = _nextSlide = false;
        UpdateControls();
        _surface.Invalidate();
    }

    private void OnPrevious(object sender, RoutedEventArgs args)
    {
        // Previous is ignored while a batch or transition runs. It steps back one build, not one
        // batch, and clearing _nextSlide returns the view to the current slide.
        if (_closed || _batch is not null || _transition) return;
        _nextSlide = false;
        _completed = Math.Max(0, _completed - 1);
        _clock.Reset();
        UpdateControls();
        _surface.Invalidate();
    }

    private void OnNext(object sender, RoutedEventArgs args) => Advance();

    private void Advance()
    {
        if (_closed || _batch is not null || _transition || _nextSlide) return;
        // Builds are played first, as a batch starting at _completed. After the last build, the
        // transition starts if there is a next slide. A "none" transition gets zero seconds, so
        // the first tick ends it.
        if (_completed < _builds.Count) _batch = SlidesAnimationPreviewTimeline.Batch(_builds, _completed);
        else if (_next is not null) { _transition = true; _transitionSeconds = _snapshot.Transition == "none" ? 0 : SlidesAnimationPreviewTimeline.SafeTime(_snapshot.TransitionDuration, 30); }
        else return;
        // Elapsed time is measured from the start of this batch or transition.
        _clock.Restart();
        _timer.Start();
        UpdateControls();
        _surface.Invalidate();
    }

    private void OnTick(object sender, object args)
    {
        if (_closed) return;
        SlidesPreviewBuildBatch? batch = _batch;
        // The batch is read into a local once per tick. On completion, _completed jumps to the
        // batch's EndIndex and the clock is reset, so states are drawn at rest.
        if (batch is not null && _clock.Elapsed.TotalSeconds >= batch.Duration)
        { _completed = batch.EndIndex; _batch = null; _clock.Reset(); _timer.Stop(); UpdateControls(); }
        // The clock is not reset here, but _nextSlide forces progress to 1 in paint.
        if (_transition && _clock.Elapsed.TotalSeconds >= _transitionSeconds)
        { _transition = false; _nextSlide = true; _timer.Stop(); UpdateControls(); }
        _surface.Invalidate(); }

    private void UpdateControls()
    {
        bool busy = _batch is not null || _transition;
        PreviousButton.IsEnabled = _completed > 0 && !busy;
        // Next stays enabled while builds remain or a next slide exists. It is disabled during
        // animation and after the next slide is shown.
        NextButton.IsEnabled = !busy && !_nextSlide && (_completed < _builds.Count || _next is not null);
        NextButton.Content = _completed < _builds.Count ? "Next build" : "Next slide";
        Status.Text = _nextSlide || _transition ? "Transition preview" : $"{_completed} of {_builds.Count} builds";
        // This line describes the upcoming build. It is empty once every build is done or the next
        // slide is shown.
        NextStatus.Text = !_nextSlide && _completed < _builds.Count ? Describe(_builds[_completed]) : "";
    }

    /// <summary>
    /// For "onWords" triggers, the description adds the phrase and a 1-based word number. An offset
    /// of 2 shows "word 3", and a null offset shows word 1.
    /// </summary>
    private static string Describe(BuildValue build)
        => $"Next: {build.Effect} · {TriggerTitle(build.Trigger)} · {build.Duration:0.##} s" +
            (build.Trigger == "onWords" ? $"\nOn the words “{build.BeatPhrase}” (word {(build.BeatWordOffset ?? 0) + 1}). Press Next to preview it." : "");
    /// <summary>
    /// Any unrecognised trigger is shown as "On click".
    /// </summary>
    private static string TriggerTitle(string trigger) => trigger switch { "withPrevious" => "With previous", "afterPrevious" => "After previous", "onWords" => "On words", _ => "On click" };

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // R and Space act only when neither Control nor Alt (Menu) is held down.
        if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0 || (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0) return;
        if (args.Key == VirtualKey.R) { args.Handled = true; Reset(); }
        else if (args.Key == VirtualKey.Space) { args.Handled = true; Advance(); }
    }

    private void OnUnloaded(object sender, RoutedEventArgs args) => Stop();

    /// <summary>
    /// The _closed flag makes this run once, although both Unloaded and ShowCoreAsync's finally
    /// block call it.
    /// </summary>
    private void Stop()
    {
        if (_closed) return;
        _closed = true;
        _timer.Stop();
        _clock.Stop();
        _timer.Tick -= OnTick;
        _surface.PaintSurface -= OnPaintSurface;
    }
}
