/*
 * Turns pointer and keyboard input into annotation-session calls, and draws the session's frames
 * over a slide through a composition renderer. The constructor builds the layers: an optional
 * hosted clean slide, an overlay, and a HUD on interactive surfaces. It also wires pointer, key
 * and HUD events. Loading subscribes to session events, creates the renderer and starts the
 * per-frame render hook and the idle timer; unloading or Dispose takes all of that down again.
 * Input handlers check the session epoch, the stroke sequence and a pointer-clock boundary, so
 * input that belongs to an earlier slide, clear or stroke is dropped. A stroke begins on press or
 * Enter, grows on move or arrow key, and ends on release, Enter or key up; its tool, start and end
 * may then play a playful effect.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Present;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Presentation.Slides.Annotation;
using RALVALIA.Slides.Rendering.Annotation;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Annotation;

public sealed partial class AnnotationInputSurface : Grid, IDisposable
{
    /// <summary>
    /// Pointer id passed to the session for strokes drawn with the arrow keys and Enter, so they
    /// use the same begin, append and end calls as real pointers.
    /// </summary>
    private const uint KeyboardPointer = uint.MaxValue;
    private readonly AnnotationSession _session;
    /// <summary>
    /// Holds the caller's slide when the surface hosts it; its visual becomes the renderer's clean
    /// source.
    /// </summary>
    private readonly Grid _clean = new();
    /// <summary>
    /// Panel the composition renderer draws into; it is collapsed after a render fault.
    /// </summary>
    private readonly Grid _overlay = new();
    private readonly AnnotationHud _hud;
    private readonly UISettings _settings = new();
    private readonly AccessibilitySettings _accessibility = new();
    /// <summary>
    /// Both frame callbacks are stored once, so the per-frame TryReadFrame calls do not build a new
    /// delegate every frame.
    /// </summary>
    private readonly Action<AnnotationOverlayFrame> _renderFrame;
    private readonly Action<AnnotationOverlayFrame> _prepareTextFrame;
    /// <summary>
    /// Each tick refreshes accessibility flags, drains queued session actions and advances the
    /// session model.
    /// </summary>
    private readonly DispatcherTimer _idle = new();
    private AnnotationCompositionRenderer? _renderer;
    /// <summary>
    /// Session epoch captured when the current stroke or hover began; later calls pass it back so
    /// the session can reject work from a previous slide.
    /// </summary>
    private AnnotationSlideEpoch _pointerEpoch;
    /// <summary>
    /// Cursor for keyboard drawing, in deck coordinates; OnLoaded centres it on the deck.
    /// </summary>
    private AnnotationPoint _keyboardCursor;
    /// <summary>
    /// Id of the pointer captured for erasing; null when no erase drag is in progress or capture
    /// failed.
    /// </summary>
    private uint? _erasingPointer;
    /// <summary>
    /// Together with _erasePending, coalesces erase requests so only one EraseAsync runs at a time
    /// and only the newest waiting point is kept.
    /// </summary>
    private bool _eraseBusy;
    private AnnotationPoint? _erasePending;
    /// <summary>
    /// First and last accepted samples of the current stroke; release falls back to _lastPoint when
    /// the release position cannot be mapped onto the deck.
    /// </summary>
    private AnnotationPoint _startPoint, _lastPoint;
    private uint _activePointer;
    /// <summary>
    /// Session stroke sequence captured at stroke start; a different value later means the session
    /// has moved on to another stroke.
    /// </summary>
    private long _strokeSequence;
    /// <summary>
    /// Pointer, epoch and time of the last hover or stroke update; a pointer exit clears the effect
    /// only when all three still match.
    /// </summary>
    private uint _hoverPointer;
    private AnnotationSlideEpoch _hoverEpoch;
    private double _lastHoverTime, _lastPenRangeTime;
    /// <summary>
    /// Pointer-clock boundary captured on construction, load, clear and invalidation; every
    /// timestamp is judged against the latest one.
    /// </summary>
    private ulong _lastBoundary;
    private readonly AnnotationPointerClock _pointerClock = new();
    /// <summary>
    /// 5×5 grid of background colours around a stroke start, reused for each stroke and handed to
    /// the session.
    /// </summary>
    private readonly AnnotationColor[] _backgroundSamples = new AnnotationColor[25];
    /// <summary>
    /// Time of the last accepted movement, used to tell whether the pointer rested before release.
    /// </summary>
    private double _lastMovement;
    private bool _loaded, _disposed, _toolsOpen, _keyboardDrawing;
    private AnnotationTool _strokeTool;
    /// <summary>
    /// Reveal permission from the latest answer or next-slide source; each stroke keeps its own
    /// copy in _strokeReveal, so a later change does not affect a stroke already under way.
    /// </summary>
    private AnnotationGestureReveal? _revealAuthorization;
    private AnnotationGestureReveal? _strokeReveal;
    private bool _measuring;
    /// <summary>
    /// Set by RenderFrame during a measured frame, so the performance counter knows whether that
    /// frame showed anything.
    /// </summary>
    private bool _renderedVisible;
    /// <summary>
    /// Window content root that also receives the key handlers, so shortcuts work while focus is
    /// outside this surface.
    /// </summary>
    private UIElement? _keyboardRoot;
    private readonly bool _interactive;
    /// The visual that supplies the clean slide: this grid while the surface
    /// hosts the slide, the caller's element otherwise.
    private readonly UIElement _cleanVisualSource;
    private readonly AnnotateFrameStats _frameStats;
    /// <summary>
    /// True while OnHudLayout is attached to LayoutUpdated.
    /// </summary>
    private bool _hudShown;
    /// <summary>
    /// Last HUD scale applied; it starts at zero, so the first fit always applies a transform.
    /// </summary>
    private double _hudScale;
    /// <summary>
    /// Per-stroke diagnostic counters, written only when tracing is on.
    /// </summary>
    private int _traceMoves, _traceMapFailures, _traceAppended, _traceAppendFailures;

    public AnnotationInputSurface(UIElement cleanSlide, AnnotationSession session,
        bool interactive = true, bool hostSlide = true, bool revealTools = true,
        bool stamps = true)
    {
        ArgumentNullException.ThrowIfNull(cleanSlide);
        ArgumentNullException.ThrowIfNull(session);
        _hud = new AnnotationHud(revealTools, stamps)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8),
        };
        _session = session;
        _interactive = interactive;
        // Without a hosted slide, the caller keeps cleanSlide in its own tree and only its visual
        // is used as the clean source.
        _cleanVisualSource = hostSlide ? _clean : cleanSlide;
        _frameStats = new AnnotateFrameStats(
            interactive ? "presenter ink surface OnRendering" : "audience ink surface OnRendering");
        // Only the presenter surface takes focus; the audience surface renders only.
        IsTabStop = interactive;
        // A transparent brush, unlike no brush, lets the grid receive pointer input over its whole
        // area, including where no ink is drawn.
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent);
        if (hostSlide)
        {
            // The hosted slide sits below the overlay, and the HUD is added last so it stays on
            // top.
            _clean.Children.Add(cleanSlide);
            Children.Add(_clean);
        }
        Children.Add(_overlay);
        if (interactive) Children.Add(_hud);
        AutomationProperties.SetName(this, "Presentation annotations");
        AutomationProperties.SetAutomationId(this, "AnnotationInputSurface");
        AutomationProperties.SetHelpText(this, "Hold P to draw, L for laser, C to clear. F10 opens tools. With a tool selected, arrows move and Enter draws.");
        // Cached method group: RenderFrame draws each frame, while the lambda below only primes
        // text layout for the current frame.
        _renderFrame = RenderFrame;
        _prepareTextFrame = frame => _renderer?.PrepareText(frame.Epoch, frame.Ink, frame.PlayfulEffects);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _idle.Tick += OnIdle;
        // Input and HUD events are wired only on interactive surfaces.
        if (interactive)
        {
            PointerPressed += OnPointerPressed;
            PointerMoved += OnPointerMoved;
            PointerReleased += OnPointerReleased;
            PointerCanceled += OnPointerCanceled;
            // A lost capture is treated the same as a cancel, so a stroke cannot stay open after
            // its pointer has gone elsewhere.
            PointerCaptureLost += OnPointerCanceled;
            PointerEntered += OnPointerEntered;
            PointerExited += OnPointerExited;
            // PreviewKeyDown sees keys before focused children handle them; the HUD and text-box
            // filters inside OnKeyDown decide what to keep.
            PreviewKeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            _hud.ToolSelected += SelectTool;
            // The HUD's clear button calls the session directly, with no tool or content check,
            // unlike the C key.
            _hud.ClearRequested += _session.Clear;
            _hud.UndoRequested += Undo;
            _hud.SaveRequested += Save;
            _hud.PlayfulChanged += SetPlayful;
            _hud.StampSelected += stamp => Stamp = stamp;
            _hud.ColorSelected += colour => { _session.Color = colour; _hud.SetColor(colour); };
            _hud.CloseRequested += PutToolsAway;
            _hud.SetColor(_session.Color);
        }
        // Sets an initial boundary so timestamps can be checked even before the surface loads.
        _lastBoundary = _pointerClock.CaptureBoundary();
    }

    /// <summary>
    /// Null until the surface loads, and again after it unloads.
    /// </summary>
    public AnnotationCompositionRenderer? Renderer => _renderer;
    /// <summary>
    /// Optional colour sampler for deck points; when set, stroke starts record the 5×5 background
    /// grid. Navigation resets it to null.
    /// </summary>
    public Func<AnnotationPoint, AnnotationColor>? BackgroundAt { get; set; }

    public string Stamp { get; set; } = "check";

    public string? AuthoredUnderlayId { get; private set; }

    public event Action<Exception>? Failed;

    /// Raised when the tools are put away.
    public event Action? ToolsDismissed;
    /// <summary>Raised after production-frame composition failure cancels painting.</summary>
    public event Action<Exception>? RenderFaulted;

    public void DetachCleanSlide(UIElement cleanSlide)
    {
        ArgumentNullException.ThrowIfNull(cleanSlide);
        // Only affects _clean, so this matters only when the surface hosts the slide.
        _clean.Children.Remove(cleanSlide);
    }

    private Visual CleanVisual() => ElementCompositionPreview.GetElementVisual(_cleanVisualSource);

    /// <summary>
    /// Stores the refresh rate in the session and turns on per-frame measurement; if the renderer
    /// does not exist yet, OnLoaded starts its counter.
    /// </summary>
    public void StartMeasurement(double actualRefreshHz)
    {
        // Refresh rates that are not finite, or are zero or less, would make frame timing
        // meaningless.
        if (!double.IsFinite(actualRefreshHz) || actualRefreshHz <= 0)
            throw new ArgumentOutOfRangeException(nameof(actualRefreshHz));
        _session.RefreshHz = actualRefreshHz;
        _measuring = true;
        _renderer?.Performance.StartMeasurement();
    }

    public void StopMeasurement() => _measuring = false;

    public AnnotationPerformanceSnapshot? ReadMeasurement() => _renderer?.Performance.Snapshot();

    /// <summary>
    /// Puts an answer underlay beneath the ink and permits reveal gestures inside the prepared
    /// region. It returns false when the preparation is for another epoch, the session is inactive,
    /// the surface is not loaded, or the renderer refuses the sources.
    /// </summary>
    public bool SetAnswerSource(AnnotationPreparedAnswer prepared, UIElement underlay)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(underlay);
        if (prepared.Epoch != _session.Epoch || !_session.IsActive || _renderer is null) return false;
        var work = prepared.Frame;
        if (!_renderer.SetSources(prepared.Epoch.Generation, CleanVisual(),
                ElementCompositionPreview.GetElementVisual(underlay), work.UnderlayerId, nextSlide: false,
                work.Region, work.AuthorizedRegions))
            return false;
        // State changes only after the renderer accepts the sources, so a refusal leaves the
        // previous underlay and permission in place.
        AuthoredUnderlayId = work.UnderlayerId;
        _revealAuthorization = new AnnotationGestureReveal(
            prepared.Epoch, work.UnderlayerId, work.Region, false);
        return true;
    }

    /// <summary>
    /// Like SetAnswerSource, but the underlay is the next slide; there is no authored id, and the
    /// reveal permission covers the whole deck.
    /// </summary>
    public bool SetNextSlideSource(AnnotationPreparedNextSlide prepared, UIElement nextSlide)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(nextSlide);
        if (prepared.Epoch != _session.Epoch || !_session.IsActive || _renderer is null) return false;
        if (!_renderer.SetSources(prepared.Epoch.Generation, CleanVisual(),
                ElementCompositionPreview.GetElementVisual(nextSlide), null, nextSlide: true, null, null))
            return false;
        AuthoredUnderlayId = null;
        _revealAuthorization = new AnnotationGestureReveal(
            prepared.Epoch, null, new AnnotationBounds(0, 0, _session.DeckWidth, _session.DeckHeight), true);
        return true;
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Guards against a repeated Loaded event and against reloading after Dispose.
        if (_loaded || _disposed) return;
        using var guard = AnnotateTrace.Region(
            _interactive ? "InkSurface.OnLoaded (presenter)" : "InkSurface.OnLoaded (audience)");
        _loaded = true;
        _lastBoundary = _pointerClock.CaptureBoundary();
        _session.Invalidated += OnInvalidated;
        _session.Cleared += OnCleared;
        _session.ModelFailed += OnModelFailed;
        _session.InputAccepted += OnInputAccepted;
        // The animations-changed event is subscribed only on Windows builds 20348 and later; on
        // other builds, the idle timer and input handlers still refresh the flag.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0))
            _settings.AnimationsEnabledChanged += OnAnimationsChanged;
        RefreshAccessibility();
        var swRenderer = AnnotateTrace.Start();
        // A new renderer is created after each unload, because OnUnloaded disposes the old one.
        _renderer ??= new AnnotationCompositionRenderer(_overlay);
        if (AnnotateTrace.On) AnnotateTrace.Span("renderer constructed", swRenderer, detail: _renderer.DescribePools());
        var epoch = _session.Epoch;
        // The renderer is told about the slide only when the epoch names one.
        if (!string.IsNullOrEmpty(epoch.SlideId)) _renderer.BeginSlide(epoch.Generation, epoch.SlideId);
        // Starts with the clean slide alone; answer or next-slide underlays are added later
        // through SetAnswerSource or SetNextSlideSource.
        _renderer.SetSources(CleanVisual(), null, null);
        // Primes text layout from the current frame before the first Rendering callback draws it.
        _session.TryReadFrame(_prepareTextFrame);
        if (_interactive)
        {
            var root = XamlRoot?.Content;
            // Skipped when the surface is itself the root content, where its own handlers would
            // otherwise run twice for each key.
            if (root is not null && !ReferenceEquals(root, this))
            {
                _keyboardRoot = root;
                root.PreviewKeyDown += OnKeyDown;
                root.KeyUp += OnKeyUp;
            }
        }
        // Resumes a measurement that was requested before the renderer existed.
        if (_measuring) _renderer.Performance.StartMeasurement();
        // Centre of the deck, full pressure, time zero.
        _keyboardCursor = new AnnotationPoint(_session.DeckWidth / 2, _session.DeckHeight / 2, 1, 0);
        CompositionTarget.Rendering += OnRendering;
        _idle.Start();
        if (_interactive) ShowHud(_toolsOpen || _session.Input.Tool != AnnotationTool.None);
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Unloaded can arrive without a matching load, and Dispose calls this directly.
        if (!_loaded) return;
        using var guard = AnnotateTrace.Region(
            _interactive ? "InkSurface.OnUnloaded (presenter)" : "InkSurface.OnUnloaded (audience)");
        _loaded = false;
        _session.Invalidated -= OnInvalidated;
        _session.Cleared -= OnCleared;
        _session.ModelFailed -= OnModelFailed;
        _session.InputAccepted -= OnInputAccepted;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0))
            _settings.AnimationsEnabledChanged -= OnAnimationsChanged;
        if (_keyboardRoot is not null)
        {
            _keyboardRoot.PreviewKeyDown -= OnKeyDown;
            _keyboardRoot.KeyUp -= OnKeyUp;
            _keyboardRoot = null;
        }
        CompositionTarget.Rendering -= OnRendering;
        _idle.Stop();
        // Detaching the layout handler and resetting _hudShown lets the next ShowHud(true) attach
        // it again.
        LayoutUpdated -= OnHudLayout;
        _hudShown = false;
        var swDispose = AnnotateTrace.Start();
        // Pool details are read before disposal, while the renderer still holds them.
        var describe = AnnotateTrace.On && _renderer is not null ? _renderer.DescribePools() : "";
        _renderer?.Dispose();
        _renderer = null;
        AnnotateTrace.Span("renderer disposed", swDispose, detail: describe);
        // Ends any pointer capture held for a stroke or erase drag.
        ReleasePointerCaptures();
    }

    /// <summary>
    /// Runs once per composition frame and draws the session's current frame. In measurement mode,
    /// it brackets the draw with the renderer's frame counter.
    /// </summary>
    private void OnRendering(object? sender, object args)
    {
        if (!_loaded || _disposed) return;
        var frameStart = AnnotateTrace.Start();
        try
        {
            // Holds the annotation priority scope for the whole frame read.
            using var scope = AnnotationPriorityScope.Enter();
            if (!_measuring)
            {
                _session.TryReadFrame(_renderFrame);
                _frameStats.Add(frameStart);
                return;
            }
            var measured = _renderer!.Performance;
            // Reset first, so a frame in which RenderFrame never runs is counted as not visible.
            _renderedVisible = false;
            measured.BeginFrame();
            try
            {
                _session.TryReadFrame(_renderFrame);
            }
            finally
            {
                // A failed read must not unbalance BeginFrame/EndFrame on the
                // next frame.
                measured.EndFrame(_renderedVisible, _session.RefreshHz);
            }
            _frameStats.Add(frameStart);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            StopAfterRenderFault(error);
        }
    }

    /// <summary>Draws the session's current frame over the slide at the surface's size.</summary>
    private void RenderFrame(AnnotationOverlayFrame frame)
    {
        // The callback can run when no renderer exists; the frame is then skipped.
        if (_renderer is not { } renderer) return;
        renderer.Apply(frame, ActualWidth, ActualHeight);
        _renderedVisible = frame.IsVisible;
    }

    /// <summary>
    /// Stops the Rendering hook and idle timer, hides the overlay and raises RenderFaulted.
    /// Rendering stays off until the surface is unloaded and loaded again.
    /// </summary>
    private void StopAfterRenderFault(Exception error)
    {
        CompositionTarget.Rendering -= OnRendering;
        _idle.Stop();
        // Hiding the overlay keeps stale ink off screen. The listed exceptions are ignored so that
        // the fault is still reported while the element is being torn down.
        try { _overlay.Visibility = Visibility.Collapsed; }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { }
        if (AnnotateTrace.On) AnnotateTrace.Write("render fault: " + error);
        RenderFaulted?.Invoke(error);
    }

    /// <summary>
    /// Lets another component prime text layout; work for any epoch but the current one is ignored.
    /// </summary>
    public void PrepareText(AnnotationSlideEpoch epoch, AnnotationRenderFrame? ink,
        IReadOnlyList<AnnotationPlayfulEffect>? effects)
    {
        if (epoch == _session.Epoch)
            _renderer?.PrepareText(epoch.Generation, ink, effects);
    }

    /// <summary>
    /// Reports input latency to the performance counter, converting seconds to stopwatch ticks. For
    /// example, 0.004 s with a 10 MHz frequency gives 40,000 ticks. Values that are not finite, or
    /// are zero or less, are dropped.
    /// </summary>
    private void OnInputAccepted(double seconds)
    {
        if (_measuring && _renderer is { } measured && double.IsFinite(seconds) && seconds > 0)
            measured.Performance.InputReceived((long)(seconds * Stopwatch.Frequency));
    }

    /// <summary>
    /// Timer tick handler: as async void it must catch its own failures, and the epoch is captured
    /// first so a failure on a previous slide is not reported.
    /// </summary>
    private async void OnIdle(object sender, object args)
    {
        var idleStart = AnnotateTrace.Start();
        var epoch = _session.Epoch;
        try
        {
            RefreshAccessibility();
            _session.DrainActions();
            // Resumes on the UI thread so the following trace and later UI work stay on the
            // dispatcher.
            await _session.TickModelAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
        AnnotateTrace.Span("InkSurface.OnIdle", idleStart, 8);
    }

    /// <summary>
    /// Handles a clear on the current slide: the new boundary rejects input stamped before the
    /// clear, and the drawn ink is removed. The slide sources and reveal permission are kept, but
    /// the permission moves to the new epoch.
    /// </summary>
    private void OnCleared(AnnotationSlideEpoch epoch)
    {
        // Pointer capture, the HUD and the renderer belong to the UI thread, so a clear from any
        // other thread is refused loudly.
        if (!DispatcherQueue.HasThreadAccess)
            throw new InvalidOperationException("Annotation Clear must run on the presentation thread.");
        _lastBoundary = _pointerClock.CaptureBoundary();
        // Zero lets the first pen-range or hover event after the clear be accepted.
        _lastHoverTime = _lastPenRangeTime = 0;
        _keyboardDrawing = false;
        ReleasePointerCaptures();
        _renderer?.ClearAnnotations(epoch.Generation);
        if (_revealAuthorization is { } authorized)
            _revealAuthorization = authorized with { Epoch = epoch };
        _strokeReveal = null;
        ShowHud(_toolsOpen || _session.Input.Tool != AnnotationTool.None);
        _hud.ClearError();
    }

    /// <summary>
    /// Handles navigation to another slide or generation. It rejects earlier input, resets the
    /// renderer to the new slide's clean source, and drops every slide-specific underlay, reveal
    /// permission, sampler and background grid.
    /// </summary>
    private void OnInvalidated(AnnotationSlideEpoch epoch)
    {
        if (!DispatcherQueue.HasThreadAccess)
            throw new InvalidOperationException("Annotation navigation must run on the presentation thread.");
        using var guard = AnnotateTrace.Region(
            _interactive ? "InkSurface.OnInvalidated (presenter)" : "InkSurface.OnInvalidated (audience)", 2);
        _lastBoundary = _pointerClock.CaptureBoundary();
        _lastHoverTime = _lastPenRangeTime = 0;
        _keyboardDrawing = false;
        ReleasePointerCaptures();
        _renderer?.Invalidate(epoch.Generation);
        if (!string.IsNullOrEmpty(epoch.SlideId)) _renderer?.BeginSlide(epoch.Generation, epoch.SlideId);
        _renderer?.SetSources(CleanVisual(), null, null);
        AuthoredUnderlayId = null;
        _revealAuthorization = null;
        _strokeReveal = null;
        BackgroundAt = null;
        _session.BackgroundSamples = null;
        ShowHud(false);
        // A pending model failure stays visible in the HUD across navigation.
        if (_session.LastFailure is null) _hud.ClearError();
    }

    /// <summary>
    /// Converts a pointer event to a deck sample. It fails when the position is outside the deck
    /// viewport or the pointer clock rejects the timestamp against the current boundary. Only pens
    /// report real pressure; mouse and touch count as full pressure, clamped to 0–1.
    /// </summary>
    private bool Map(PointerRoutedEventArgs args, out AnnotationPoint sample)
    {
        var point = args.GetCurrentPoint(this);
        var viewport = new AnnotationViewport(_session.DeckWidth, _session.DeckHeight, ActualWidth, ActualHeight);
        if (!viewport.TryMap(point.Position.X, point.Position.Y, out sample)) return false;
        if (!_pointerClock.TryTimestamp(point.Timestamp, _lastBoundary, out var time)) return false;
        var pressure = args.Pointer.PointerDeviceType == PointerDeviceType.Pen
            ? point.Properties.Pressure : 1f;
        sample = sample with { Pressure = Math.Clamp(pressure, 0f, 1f), Time = time };
        return true;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs args)
    {
        // Presses on the HUD belong to its own buttons.
        if (args.OriginalSource is DependencyObject origin && IsHudChild(origin)) return;
        if (!Map(args, out var point))
        {
            if (AnnotateTrace.On) AnnotateTrace.Write(
                (_interactive ? "presenter" : "audience") + " pointer pressed: not mapped (outside the deck or rejected by the pointer clock)");
            return;
        }
        // Pen and touch map directly; every other device type is treated as a mouse.
        var kind = args.Pointer.PointerDeviceType switch
        {
            PointerDeviceType.Pen => AnnotationPointerKind.Pen,
            PointerDeviceType.Touch => AnnotationPointerKind.Touch,
            _ => AnnotationPointerKind.Mouse,
        };
        var current = args.GetCurrentPoint(this);
        // For the mouse, only the left button starts drawing or erasing.
        if (kind == AnnotationPointerKind.Mouse && !current.Properties.IsLeftButtonPressed) return;
        var epoch = _session.Epoch;
        RefreshAccessibility();
        // The eraser erases on press and, if capture succeeded, along the drag. If capture fails,
        // _erasingPointer stays null and only the press point is erased.
        if (_session.Input.Tool == AnnotationTool.Eraser)
        {
            _erasingPointer = CapturePointer(args.Pointer) ? args.Pointer.PointerId : null;
            Focus(FocusState.Pointer);
            ShowHud(true);
            EraseAt(point);
            args.Handled = true;
            return;
        }
        // The session decides whether a stroke may start, given the tool, epoch and reveal
        // permission; on refusal nothing is captured or handled.
        if (!_session.TryBeginStroke(
            epoch, args.Pointer.PointerId, kind, point, _revealAuthorization))
        {
            if (AnnotateTrace.On) AnnotateTrace.Write(
                "pointer pressed: the session refused the stroke (tool " + _session.Input.Tool +
                ", active " + _session.IsActive + ")");
            return;
        }
        if (AnnotateTrace.On)
        {
            // Diagnostic counters restart for each stroke and are reported on release.
            _traceMoves = _traceMapFailures = _traceAppended = _traceAppendFailures = 0;
            AnnotateTrace.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"pointer pressed: stroke begins, tool {_session.Input.StrokeTool}, kind {kind}, at {point.X:F0},{point.Y:F0}"));
        }
        // Stroke state is captured here; release, key up and cancel compare against it to
        // recognise this stroke.
        _pointerEpoch = epoch;
        _strokeReveal = _revealAuthorization;
        _strokeTool = _session.Input.StrokeTool;
        _startPoint = _lastPoint = point;
        _activePointer = args.Pointer.PointerId;
        _hoverPointer = args.Pointer.PointerId;
        _hoverEpoch = epoch;
        _lastHoverTime = point.Time;
        _strokeSequence = _session.Input.StrokeSequence;
        _lastMovement = point.Time;
        // Background colours are sampled once at the stroke start.
        SampleBackgrounds(point);
        // If capture fails, the stroke is cancelled so the session does not keep a stroke open
        // that this surface cannot follow.
        if (!CapturePointer(args.Pointer))
        {
            _session.CancelStroke();
            return;
        }
        Focus(FocusState.Pointer);
        ShowHud(true);
        UpdatePointer(point);
        args.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs args)
    {
        if (AnnotateTrace.On && _session.Input.IsDrawing) _traceMoves++;
        if (!Map(args, out var point))
        {
            if (AnnotateTrace.On && _session.Input.IsDrawing) _traceMapFailures++;
            return;
        }
        // An erase drag continues only for the pointer captured on press, and only while the
        // eraser is still selected.
        if (_erasingPointer == args.Pointer.PointerId && _session.Input.Tool == AnnotationTool.Eraser)
        {
            EraseAt(point);
            args.Handled = true;
            return;
        }
        if (_session.Input.IsDrawing)
        {
            // The session may refuse a sample, for example from another pointer or an older epoch
            // or sequence; refused samples change no local state.
            var appended = _session.AppendStroke(
                _pointerEpoch, args.Pointer.PointerId, point, _strokeSequence);
            if (AnnotateTrace.On)
            {
                if (appended) _traceAppended++; else _traceAppendFailures++;
            }
            if (appended)
            {
                _lastMovement = point.Time;
                _lastPoint = point;
                _hoverPointer = args.Pointer.PointerId;
                _hoverEpoch = _pointerEpoch;
                _lastHoverTime = point.Time;
                UpdatePointer(point);
                args.Handled = true;
            }
            return;
        }
        // Hover tools follow the pointer without any button pressed. _strokeTool is reused here so
        // UpdatePointer picks the matching effect.
        if (_session.Input.Tool is AnnotationTool.Laser or AnnotationTool.Spotlight or AnnotationTool.Magnifier)
        {
            _pointerEpoch = _session.Epoch;
            _strokeTool = _session.Input.Tool;
            _hoverPointer = args.Pointer.PointerId;
            _hoverEpoch = _pointerEpoch;
            _lastHoverTime = point.Time;
            UpdatePointer(point);
            args.Handled = true;
        }
    }

    /// <summary>
    /// Finishes an erase drag or the current stroke, then may play a playful effect. Being async
    /// void, it reports its own failures.
    /// </summary>
    private async void OnPointerReleased(object sender, PointerRoutedEventArgs args)
    {
        if (_erasingPointer == args.Pointer.PointerId)
        {
            _erasingPointer = null;
            ReleasePointerCapture(args.Pointer);
            args.Handled = true;
            return;
        }
        // The stroke's epoch, not the current one, so failures after navigation are not reported.
        var epoch = _pointerEpoch;
        try
        {
            if (AnnotateTrace.On && _session.Input.IsDrawing) AnnotateTrace.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"pointer released: {_traceMoves} moves seen, {_traceMapFailures} not mapped, {_traceAppended} appended, {_traceAppendFailures} refused, {_session.Input.Points.Count} points in the stroke"));
            // Ignores releases when no stroke is open, or the release comes from another pointer
            // or belongs to an earlier slide or stroke.
            if (!_session.Input.IsDrawing || args.Pointer.PointerId != _activePointer ||
                _pointerEpoch != _session.Epoch || _strokeSequence != _session.Input.StrokeSequence) return;
            var current = args.GetCurrentPoint(this);
            // A release stamped before the boundary or before the stroke began belongs to earlier
            // input.
            if (!_pointerClock.TryTimestamp(current.Timestamp, _lastBoundary, out var releaseTime) ||
                releaseTime < _startPoint.Time) return;
            args.Handled = true;
            var releaseNow = Now();
            // The release position is appended when it maps onto the deck; otherwise the last
            // accepted sample becomes the end point.
            var mapped = Map(args, out var release);
            var end = mapped ? release : _lastPoint;
            // Snapshot before any await, because later input can overwrite these fields while the
            // end and effect are pending.
            var tool = _strokeTool; var start = _startPoint; var underlay = _strokeReveal;
            // An authored underlay id is passed on only when the permission came from an answer
            // source, not the next slide.
            string? authoredUnderlay = underlay is { IsNextSlide: false } ? underlay.UnderlayId : null;
            string stamp = Stamp;
            // Holding Shift on release passes keepAfterRelease, which also becomes the pin flag of
            // any effect.
            var keepAfterRelease = Down(VirtualKey.Shift);
            if (mapped) _session.AppendStroke(_pointerEpoch, args.Pointer.PointerId, end, _strokeSequence);
            // The fourth argument is true when the pointer rested at least 0.35 s: last movement
            // at 10.00 s and release at 10.40 s give 0.40, so it is true.
            var task = _session.EndStrokeAsync(_pointerEpoch, args.Pointer.PointerId, keepAfterRelease, releaseNow - _lastMovement >= 0.35, strokeSequence: _strokeSequence);
            // Read right after EndStrokeAsync starts and before it is awaited; it is passed on as
            // the effect's path.
            var completed = _session.LastCompletedStroke;
            ReleasePointerCapture(args.Pointer);
            ShowHud(_toolsOpen || _session.Input.Tool != AnnotationTool.None);
            await task.ConfigureAwait(true);
            // No effect is played if the slide changed while the stroke was ending.
            if (_session.Epoch == epoch)
                await CompletePlayfulAsync(tool, start, end, completed, authoredUnderlay, stamp, keepAfterRelease, underlay).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
    }

    /// <summary>
    /// Turns a finished stroke into a playful effect when playful mode is on. Sticky notes open a
    /// dialog; Encircle, SpotlightRegion, Reveal and Seek need a reveal permission that allows
    /// them; Callout needs none and carries the stamp.
    /// </summary>
    private async Task CompletePlayfulAsync(
        AnnotationTool tool, AnnotationPoint start, AnnotationPoint point,
        IReadOnlyList<AnnotationPoint>? path, string? underlay, string stamp, bool pin,
        AnnotationGestureReveal? reveal)
    {
        if (!_session.PlayfulEnabled) return;
        if (tool == AnnotationTool.StickyNote)
        {
            await AddNoteAsync(point, pin).ConfigureAwait(true);
            return;
        }
        // Tools without a playful counterpart produce no effect.
        var kind = tool switch
        {
            AnnotationTool.Encircle => AnnotationPlayfulKind.Encircle,
            AnnotationTool.SpotlightRegion => AnnotationPlayfulKind.Spotlight,
            AnnotationTool.Reveal => AnnotationPlayfulKind.Reveal,
            AnnotationTool.Seek => AnnotationPlayfulKind.Seek,
            AnnotationTool.Callout => AnnotationPlayfulKind.Callout,
            _ => (AnnotationPlayfulKind?)null,
        };
        if (kind is null) return;
        if (tool is AnnotationTool.Encircle or AnnotationTool.SpotlightRegion or AnnotationTool.Reveal or AnnotationTool.Seek)
        {
            if (reveal is null || !reveal.Allows(kind.Value, _session.Epoch)) return;
        }
        // Reveal and Seek act on the whole deck; other effects use the box from start to end, at
        // least 1×1. For example, start (100,200) and end (40,260) give x 40, y 200, 60×60.
        var box = tool is AnnotationTool.Reveal or AnnotationTool.Seek
            ? new AnnotationBounds(0, 0, _session.DeckWidth, _session.DeckHeight)
            : new AnnotationBounds(Math.Min(start.X, point.X), Math.Min(start.Y, point.Y),
                Math.Max(1, Math.Abs(point.X - start.X)), Math.Max(1, Math.Abs(point.Y - start.Y)));
        await _session.PlayAsync(kind.Value, box, tool == AnnotationTool.Callout ? stamp : null,
            underlay, path: path, pin: pin).ConfigureAwait(true);
    }

    /// <summary>
    /// Asks for note text and adds a 240×140 sticky note at the given deck point.
    /// </summary>
    private async Task AddNoteAsync(AnnotationPoint point, bool pin)
    {
        // Captured before the dialog, because the slide can change while the dialog is open.
        var epoch = _session.Epoch;
        var box = new TextBox
        {
            AcceptsReturn = true,
            MaxLength = 2_048,
            PlaceholderText = "Your note",
        };
        AutomationProperties.SetName(box, "Sticky note text");
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Sticky Note",
            Content = box,
            RequestedTheme = ActualTheme,
            PrimaryButtonText = "Add Note",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Nothing is added if the dialog is dismissed, the slide changed meanwhile, or the text is
        // blank.
        if (await DialogFit.ShowFittedAsync(dialog).ConfigureAwait(true) != ContentDialogResult.Primary
            || epoch != _session.Epoch || string.IsNullOrWhiteSpace(box.Text)) return;
        await _session.PlayAsync(AnnotationPlayfulKind.StickyNote,
            new AnnotationBounds(point.X, point.Y, 240, 140), box.Text, path: null, pin: pin)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Ends an erase drag and asks the session to cancel the stroke; cancels stamped before the
    /// boundary or before the stroke start are ignored.
    /// </summary>
    private void OnPointerCanceled(object sender, PointerRoutedEventArgs args)
    {
        if (_erasingPointer == args.Pointer.PointerId) _erasingPointer = null;
        if (!_pointerClock.TryTimestamp(args.GetCurrentPoint(this).Timestamp, _lastBoundary, out var canceled) ||
            canceled < _startPoint.Time) return;
        // The session cancels only a stroke matching this epoch, pointer and sequence; the HUD
        // then stays visible only if the tools are open.
        if (_session.CancelStroke(_pointerEpoch, args.Pointer.PointerId, _strokeSequence))
            ShowHud(_toolsOpen);
    }

    /// <summary>
    /// Marks the pen as in range. _lastPenRangeTime keeps enter and exit events in timestamp order,
    /// so an older event cannot undo a newer one.
    /// </summary>
    private void OnPointerEntered(object sender, PointerRoutedEventArgs args)
    {
        if (!_pointerClock.TryTimestamp(args.GetCurrentPoint(this).Timestamp, _lastBoundary, out var entered)) return;
        if (args.Pointer.PointerDeviceType == PointerDeviceType.Pen && entered >= _lastPenRangeTime)
        {
            _lastPenRangeTime = entered;
            _session.Input.PenInRange = true;
        }
    }

    /// <summary>
    /// Marks the pen as out of range, and clears the hover effect when this pointer drove it on the
    /// current slide and no stroke is open.
    /// </summary>
    private void OnPointerExited(object sender, PointerRoutedEventArgs args)
    {
        if (!_pointerClock.TryTimestamp(args.GetCurrentPoint(this).Timestamp, _lastBoundary, out var exited)) return;
        if (args.Pointer.PointerDeviceType == PointerDeviceType.Pen && exited >= _lastPenRangeTime)
        {
            _lastPenRangeTime = exited;
            _session.Input.PenInRange = false;
        }
        if (!_session.Input.IsDrawing && _hoverPointer == args.Pointer.PointerId &&
            _hoverEpoch == _session.Epoch && exited >= _lastHoverTime)
            _session.SetPointer(_hoverEpoch, AnnotationPointerEffect.None, null);
    }

    /// <summary>
    /// Sends the pointer effect for _strokeTool at the given point; tools with no effect send None
    /// and no position.
    /// </summary>
    private void UpdatePointer(AnnotationPoint point)
    {
        var effect = _strokeTool switch
        {
            AnnotationTool.Laser => AnnotationPointerEffect.Laser,
            AnnotationTool.Spotlight => AnnotationPointerEffect.Spotlight,
            AnnotationTool.Magnifier => AnnotationPointerEffect.Magnifier,
            _ => AnnotationPointerEffect.None,
        };
        _session.SetPointer(_pointerEpoch, effect, effect == AnnotationPointerEffect.None ? null : point);
    }

    /// <summary>
    /// Keyboard shortcuts for tools, undo, save, clear, the tool bar, and keyboard drawing with the
    /// arrows and Enter. Being async void, it reports its own failures.
    /// </summary>
    private async void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        var epoch = _session.Epoch;
        try
        {
            // Keys typed into any text field, including the sticky-note box, are not treated as
            // shortcuts.
            if (args.Handled || !_session.IsActive || IsTextInput(args.OriginalSource as DependencyObject)) return;
            // Within the HUD, only Escape and F10 act on the surface; other keys serve the HUD's
            // controls.
            if (args.OriginalSource is DependencyObject source && IsHudChild(source) &&
                args.Key is not (VirtualKey.Escape or VirtualKey.F10)) return;
            // Key messages older than the latest clear or navigation are ignored.
            if (!AnnotationPointerClock.MessageAtOrAfterBoundary(_lastBoundary)) return;
            // Taken again after the checks, so reported failures match the epoch the shortcut
            // acted on.
            epoch = _session.Epoch;
            var control = Down(VirtualKey.Control);
            RefreshAccessibility();
            if (control && args.Key == VirtualKey.Z)
            {
                args.Handled = true;
                await _session.UndoAsync().ConfigureAwait(true);
                return;
            }
            if (control && Down(VirtualKey.Shift) && args.Key == VirtualKey.S)
            {
                args.Handled = true;
                await _session.SaveToSlideAsync().ConfigureAwait(true);
                return;
            }
            // Any other Control or Alt combination is left to the rest of the application.
            if (control || Down(VirtualKey.Menu)) return;
            switch (args.Key)
            {
                // P and L select their tool only while held; OnKeyUp releases it.
                case VirtualKey.P:
                    _session.Input.Hold(AnnotationTool.Pen);
                    break;
                case VirtualKey.L:
                    _session.Input.Hold(AnnotationTool.Laser);
                    break;
                case VirtualKey.E:
                    SelectTool(AnnotationTool.Eraser);
                    break;
                case VirtualKey.F10:
                    _toolsOpen = !_toolsOpen;
                    break;
                // C clears only while a tool is active and there is ink or a failure to clear;
                // otherwise the key passes through unhandled.
                case VirtualKey.C:
                    if (_session.Input.Tool != AnnotationTool.None && (_session.HasAnnotations || _session.LastFailure is not null))
                    {
                        args.Handled = true;
                        _session.Clear();
                    }
                    return;
                // Escape is consumed only while a tool is active: it stops drawing, deselects the
                // tool and closes the tools.
                case VirtualKey.Escape:
                    if (_session.Input.Tool == AnnotationTool.None) return;
                    _keyboardDrawing = false;
                    _session.CancelStroke();
                    _session.Input.SelectTool(AnnotationTool.None);
                    _toolsOpen = false;
                    args.Handled = true;
                    ToolsDismissed?.Invoke();
                    return;
                // With the eraser, Enter erases at the keyboard cursor; with another tool, it
                // starts or finishes a keyboard stroke.
                case VirtualKey.Enter:
                    if (_session.Input.Tool == AnnotationTool.Eraser)
                    {
                        args.Handled = true;
                        EraseAt(_keyboardCursor);
                        break;
                    }
                    if (_session.Input.Tool == AnnotationTool.None) return;
                    args.Handled = true;
                    await KeyboardDrawAsync().ConfigureAwait(true);
                    break;
                case VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down:
                    if (_session.Input.Tool == AnnotationTool.None) return;
                    MoveKeyboardCursor(args.Key);
                    break;
                default:
                    return;
            }
            // After awaited work, a disposed surface or a changed slide skips the HUD update.
            if (_disposed || epoch != _session.Epoch) return;
            ShowHud(_toolsOpen || _session.Input.Tool != AnnotationTool.None);
            // Opening the tools with F10 moves focus into the HUD; closing them returns focus to
            // the surface.
            if (args.Key == VirtualKey.F10) { if (_toolsOpen) _hud.FocusFirst(); else Focus(FocusState.Keyboard); }
            args.Handled = true;
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
    }

    /// <summary>
    /// Releases a held P or L tool, ending its stroke first when that stroke is still current.
    /// Being async void, it reports its own failures.
    /// </summary>
    private async void OnKeyUp(object sender, KeyRoutedEventArgs args)
    {
        var epoch = _session.Epoch;
        try
        {
            if (args.Handled || !_session.IsActive) return;
            if (!AnnotationPointerClock.MessageAtOrAfterBoundary(_lastBoundary)) return;
            var held = args.Key == VirtualKey.P ? AnnotationTool.Pen
                : args.Key == VirtualKey.L ? AnnotationTool.Laser : AnnotationTool.None;
            if (held == AnnotationTool.None) return;
            if (!_session.Input.IsHeld(held)) return;
            args.Handled = true;
            epoch = _session.Epoch;
            var ending = Task.CompletedTask;
            // A stroke is ended only if the released tool drew it and its sequence and epoch are
            // still current.
            if (_strokeTool == held && _session.Input.IsDrawing &&
                _strokeSequence == _session.Input.StrokeSequence && _pointerEpoch == _session.Epoch &&
                _session.Input.ActivePointerId is { } pointer)
            {
                ending = _session.EndStrokeAsync(_pointerEpoch, pointer, Down(VirtualKey.Shift),
                    Now() - _lastMovement >= 0.35, strokeSequence: _strokeSequence);
                _keyboardDrawing = false;
                ReleasePointerCaptures();
            }
            _session.Input.Release(held);
            // Releasing L also removes the laser dot at once.
            if (held == AnnotationTool.Laser) _session.SetPointer(_session.Epoch, AnnotationPointerEffect.None, null);
            ShowHud(_toolsOpen || _session.Input.IsDrawing);
            await ending.ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
    }

    /// <summary>
    /// Erases at a point, coalescing bursts. While one EraseAsync is pending, new points only
    /// replace _erasePending. For example, three moves during one erase lead to a single further
    /// erase at the third point. The loop stops if the surface is disposed or the slide changes.
    /// </summary>
    private async void EraseAt(AnnotationPoint point)
    {
        if (_eraseBusy) { _erasePending = point; return; }
        _eraseBusy = true;
        var epoch = _session.Epoch;
        try
        {
            var next = (AnnotationPoint?)point;
            while (next is { } current)
            {
                if (_disposed || epoch != _session.Epoch) break;
                _erasePending = null;
                await _session.EraseAsync(epoch, current).ConfigureAwait(true);
                next = _erasePending;
            }
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
        finally
        {
            // Cleared in every case, so a failure or stop cannot block later erases.
            _eraseBusy = false;
            _erasePending = null;
        }
    }

    /// <summary>
    /// Enter toggles keyboard drawing: the first press starts a stroke at the cursor, and the
    /// second ends it there and may play a playful effect.
    /// </summary>
    private async Task KeyboardDrawAsync()
    {
        if (_keyboardDrawing)
        {
            var epoch = _pointerEpoch;
            _keyboardDrawing = false;
            var tool = _strokeTool; var start = _startPoint; var end = _keyboardCursor; var underlay = _strokeReveal;
            string? authoredUnderlay = underlay is { IsNextSlide: false } ? underlay.UnderlayId : null;
            string stamp = Stamp;
            var keepAfterRelease = Down(VirtualKey.Shift);
            // Keyboard strokes never count as rested, so the pause argument is false.
            var task = _session.EndStrokeAsync(epoch, KeyboardPointer,
                keepAfterRelease, false, strokeSequence: _strokeSequence);
            var path = _session.LastCompletedStroke;
            await task.ConfigureAwait(true);
            if (_session.Epoch == epoch)
                await CompletePlayfulAsync(tool, start, end, path, authoredUnderlay, stamp, keepAfterRelease, underlay).ConfigureAwait(true);
        }
        else
        {
            _pointerEpoch = _session.Epoch;
            // The cursor is stamped with the current stopwatch time, so the stroke starts with a
            // fresh time.
            _keyboardCursor = _keyboardCursor with { Time = Now() };
            _startPoint = _keyboardCursor; _lastMovement = _keyboardCursor.Time;
            // If the session refuses the stroke, _keyboardDrawing stays false and the next Enter
            // tries to start again.
            _keyboardDrawing = _session.TryBeginStroke(_pointerEpoch, KeyboardPointer,
                AnnotationPointerKind.Mouse, _keyboardCursor, _revealAuthorization);
            _strokeSequence = _session.Input.StrokeSequence;
            _strokeTool = _session.Input.StrokeTool;
            _strokeReveal = _keyboardDrawing ? _revealAuthorization : null;
            if (_keyboardDrawing) SampleBackgrounds(_keyboardCursor);
            UpdatePointer(_keyboardCursor);
        }
    }

    /// <summary>
    /// Moves the keyboard cursor 8 deck units per arrow press, or 1 with Shift, clamped to the
    /// deck. For example, X = 5 and Left gives −3, clamped to 0.
    /// </summary>
    private void MoveKeyboardCursor(VirtualKey key)
    {
        var step = Down(VirtualKey.Shift) ? 1 : 8;
        _keyboardCursor = new AnnotationPoint(
            Math.Clamp(_keyboardCursor.X + (key == VirtualKey.Right ? step : key == VirtualKey.Left ? -step : 0), 0, _session.DeckWidth),
            Math.Clamp(_keyboardCursor.Y + (key == VirtualKey.Down ? step : key == VirtualKey.Up ? -step : 0), 0, _session.DeckHeight),
            1, Now());
        _lastMovement = _keyboardCursor.Time;
        // While drawing, each move adds a sample; otherwise the hover effect switches to the
        // currently selected tool.
        if (_keyboardDrawing) _session.AppendStroke(_pointerEpoch, KeyboardPointer, _keyboardCursor, _strokeSequence);
        else { _pointerEpoch = _session.Epoch; _strokeTool = _session.Input.Tool; }
        UpdatePointer(_keyboardCursor);
    }

    /// <summary>
    /// Samples a 5×5 grid of background colours around the centre, stored row by row. Spacing is
    /// twice the session width, clamped to 2–16: width 3 gives spacing 6, so samples run from −12
    /// to +12 on each axis, clamped to the deck.
    /// </summary>
    private void SampleBackgrounds(AnnotationPoint center)
    {
        var sampler = BackgroundAt;
        if (sampler is null)
        {
            // Without a sampler, earlier samples are cleared rather than reused.
            _session.BackgroundSamples = null;
            return;
        }
        var spacing = Math.Clamp(_session.Width * 2, 2, 16);
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 5; column++)
            {
                _backgroundSamples[row * 5 + column] = sampler(center with
                {
                    X = Math.Clamp(center.X + (column - 2) * spacing, 0, _session.DeckWidth),
                    Y = Math.Clamp(center.Y + (row - 2) * spacing, 0, _session.DeckHeight),
                });
            }
        }
        _session.BackgroundSamples = _backgroundSamples;
    }

    /// <summary>
    /// Lets callers abandon any keyboard or pointer stroke and release captures without changing
    /// the selected tool.
    /// </summary>
    public void CancelInput()
    {
        _keyboardDrawing = false;
        _session.CancelStroke();
        ReleasePointerCaptures();
    }

    /// <summary>
    /// Selecting a tool from the HUD or with E also marks the tools as open, so the HUD stays
    /// visible.
    /// </summary>
    private void SelectTool(AnnotationTool tool)
    {
        RefreshAccessibility();
        _session.Input.SelectTool(tool);
        _toolsOpen = true;
        ShowHud(true);
    }

    /// <summary>
    /// Deselects the tool, cancels any stroke, closes the tools and hides the HUD.
    /// </summary>
    private void PutToolsAway()
    {
        _keyboardDrawing = false;
        _session.CancelStroke();
        _session.Input.SelectTool(AnnotationTool.None);
        _toolsOpen = false;
        ToolsDismissed?.Invoke();
        ShowHud(false);
    }

    private void RefreshAccessibility()
    {
        // Copies the system animation and high-contrast settings into the session before input or
        // model work.
        _session.ReduceMotion = !_settings.AnimationsEnabled;
        _session.HighContrast = _accessibility.HighContrast;
    }

    /// <summary>
    /// Moves the refresh onto the surface's dispatcher queue before it touches the session.
    /// </summary>
    private void OnAnimationsChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs args) =>
        DispatcherQueue.TryEnqueue(RefreshAccessibility);

    private void SetPlayful(bool enabled) => _session.PlayfulEnabled = enabled;

    private async void Undo()
    {
        var epoch = _session.Epoch;
        try
        {
            await _session.UndoAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
    }

    private async void Save()
    {
        var epoch = _session.Epoch;
        try
        {
            await _session.SaveToSlideAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            ReportFailure(error, epoch);
        }
    }

    /// <summary>
    /// Raises Failed only for live surfaces and failures on the current slide. The session's own
    /// LastFailure is skipped because OnModelFailed reports it.
    /// </summary>
    private void ReportFailure(Exception error, AnnotationSlideEpoch epoch)
    {
        if (!_disposed && epoch == _session.Epoch && !ReferenceEquals(error, _session.LastFailure)) Failed?.Invoke(error);
    }

    /// <summary>
    /// Model failures are handled on the dispatcher queue, and only if the failure is still the
    /// session's latest when that queued work runs.
    /// </summary>
    private void OnModelFailed(Exception error)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_disposed || !ReferenceEquals(_session.LastFailure, error)) return;
            _hud.ReportFailure();
            ShowHud(true);
            Failed?.Invoke(error);
        });
    }

    /// <summary>
    /// Pushes the tool and colour to the HUD on every call, but attaches or detaches the layout
    /// handler only when visibility changes.
    /// </summary>
    private void ShowHud(bool visible)
    {
        _hud.SetActiveTool(_session.Input.Tool);
        _hud.SetColor(_session.Color);
        _hud.SetVisible(visible);
        if (visible == _hudShown) return;
        _hudShown = visible;
        if (visible)
        {
            LayoutUpdated += OnHudLayout;
            FitHud();
        }
        else
        {
            LayoutUpdated -= OnHudLayout;
        }
    }

    private void OnHudLayout(object? sender, object args) => FitHud();

    /// <summary>
    /// Keeps the HUD readable when the surface is scaled down. The scale is the rendered width
    /// divided by the layout width, and the HUD gets the inverse, clamped to 1–4. A surface drawn
    /// at 0.5 gets a 2× HUD; at 0.1 the HUD gets 4×.
    /// </summary>
    private void FitHud()
    {
        if (!_loaded || _disposed || ActualWidth <= 0 || XamlRoot is null) return;
        double scale;
        try
        {
            scale = TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(
                0, 0, ActualWidth, ActualHeight)).Width / ActualWidth;
        }
        // The HUD can transiently have no window target; never let a layout
        // pass during window/deck teardown fault a key event.
        catch (ArgumentException) { return; }
        catch (InvalidOperationException) { return; }
        catch (COMException) { return; }
        // Scales that are not finite, or below 0.05, are ignored rather than clamped.
        if (!double.IsFinite(scale) || scale < 0.05) return;
        var fitted = Math.Clamp(1 / scale, 1, 4);
        // Changes under 0.01 are skipped, so setting the transform does not keep retriggering
        // layout.
        if (Math.Abs(fitted - _hudScale) < 0.01) return;
        _hudScale = fitted;
        // Scaling from the bottom centre matches the HUD's bottom-centre alignment, so it grows
        // upward in place.
        _hud.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1);
        _hud.RenderTransform = new ScaleTransform { ScaleX = fitted, ScaleY = fitted };
    }

    /// <summary>
    /// Walks up the visual tree from the event source, looking for the HUD.
    /// </summary>
    private bool IsHudChild(DependencyObject source)
    {
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, _hud)) return true;
        }
        return false;
    }
    /// <summary>
    /// True when the source is a text field or lies inside one.
    /// </summary>
    private static bool IsTextInput(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is TextBox or RichEditBox or PasswordBox) return true;
        }
        return false;
    }
    /// <summary>
    /// Reads the live key state, so modifier checks reflect the moment each handler runs.
    /// </summary>
    private static bool Down(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;
    /// <summary>
    /// Current stopwatch time in seconds, used for rest checks and keyboard sample times.
    /// </summary>
    private static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>
    /// Runs the unload path and marks the surface disposed, so later Loaded events, async
    /// continuations and failure reports do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Does nothing when the surface is not loaded; the lines after it still detach the session
        // events and dispose any renderer.
        OnUnloaded(this, new RoutedEventArgs());
        _disposed = true;
        _session.Invalidated -= OnInvalidated;
        _session.Cleared -= OnCleared;
        _session.ModelFailed -= OnModelFailed;
        _renderer?.Dispose();
        _renderer = null;
    }
}
