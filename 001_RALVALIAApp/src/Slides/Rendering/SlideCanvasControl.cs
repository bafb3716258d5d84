using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using Windows.Foundation;

namespace RALVALIA.App.Slides.Rendering;

/// <summary>
/// Registry of the live Skia surfaces. Every canvas the control creates is registered
/// here, so the surfaces can be quiesced (collapsed) per root or all together.
/// </summary>
internal static class SkiaSurfaces
{
    /// <summary>
    /// Weak references keep this registry from holding canvases alive; dead entries are swept
    /// whenever a canvas is tracked or the registry is quiesced.
    /// </summary>
    private static readonly List<WeakReference<SKXamlCanvas>> Live = [];

    /// <summary>Registers a canvas that owns a Skia surface, sweeping released ones out.</summary>
    public static SKXamlCanvas Track(SKXamlCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Sweeping on each registration keeps the list bounded by the number of live canvases, not
        // by the total ever created.
        Live.RemoveAll(weak => !weak.TryGetTarget(out _));
        Live.Add(new WeakReference<SKXamlCanvas>(canvas));
        return canvas;
    }

    /// <summary>Quiesces every live surface, whatever its root.</summary>
    public static void QuiesceAll() => Quiesce(null, all: true);

    /// <summary>
    /// Quiesces only the surfaces hosted in the given root; a null root quiesces nothing.
    /// </summary>
    public static void QuiesceWithin(XamlRoot? root)
    {
        if (root is not null)
        {
            Quiesce(root, all: false);
        }
    }

    private static void Quiesce(XamlRoot? root, bool all)
    {
        // Iterates a snapshot so the sweep at the end cannot disturb the loop.
        foreach (var weak in Live.ToArray())
        {
            if (!weak.TryGetTarget(out var canvas))
            {
                continue;
            }

            try
            {
                // Reference inequality is checked before Equals, so the virtual call happens only
                // when the references differ.
                if (!all && canvas.XamlRoot != root && !Equals(canvas.XamlRoot, root))
                {
                    continue;
                }

                canvas.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            catch (COMException)
            {
                // the canvas is already gone; nothing left to collapse
            }
        }

        Live.RemoveAll(weak => !weak.TryGetTarget(out _));
    }
}

/// <summary>
/// Renders a validated <see cref="DisplayList"/> on a Skia surface. It never parses or
/// interprets pptx: it simply paints the protocol produced by the app-side converters. The
/// surface is sized from the display list's dimensions and the slide scale.
/// </summary>
public sealed partial class SlideCanvasControl : UserControl
{
    // The live-output dependencies only ever blank this surface (LivePending) or start or
    // stop its overlay timer — they never change size, so none belongs in the layout chain.
    public static readonly DependencyProperty LiveSnapshotProperty =
        DependencyProperty.Register(nameof(LiveSnapshot), typeof(LivePresentationSnapshot), typeof(SlideCanvasControl),
            new PropertyMetadata(null, OnLiveChanged));

    public static readonly DependencyProperty ReduceMotionProperty =
        DependencyProperty.Register(nameof(ReduceMotion), typeof(bool), typeof(SlideCanvasControl), new PropertyMetadata(false, OnLiveChanged));

    public static readonly DependencyProperty LivePendingProperty =
        DependencyProperty.Register(nameof(LivePending), typeof(bool), typeof(SlideCanvasControl), new PropertyMetadata(false, OnLiveChanged));
    public static readonly DependencyProperty DisplayListProperty =
        DependencyProperty.Register(nameof(DisplayList), typeof(DisplayList), typeof(SlideCanvasControl), new PropertyMetadata(null, OnLayoutAffectingChanged));

    public static readonly DependencyProperty SlideScaleProperty =
        DependencyProperty.Register(nameof(SlideScale), typeof(double), typeof(SlideCanvasControl), new PropertyMetadata(1.0, OnLayoutAffectingChanged));

    public static readonly DependencyProperty RendererProperty =
        DependencyProperty.Register(nameof(Renderer), typeof(SlideRenderer), typeof(SlideCanvasControl), new PropertyMetadata(null, OnRepaintChanged));

    /// <summary>
    /// The editable element ids to outline (selection halo). This repaints but never changes bounds.
    /// </summary>
    public static readonly DependencyProperty SelectedElementIdsProperty =
        DependencyProperty.Register(nameof(SelectedElementIds), typeof(IReadOnlyList<string>), typeof(SlideCanvasControl), new PropertyMetadata(null, OnRepaintChanged));
    private static readonly SKColor RingColor = new(0xE0, 0xBD, 0x78);

    // A dark casing under the ring keeps it visible over a bright selected object;
    // the app's gold alone reads fine only against dark slides.
    private static readonly SKColor CasingColor = new(0x14, 0x16, 0x1B, 0x66);

    /// <summary>
    /// Tracked at construction so every canvas the control creates can be collapsed by the
    /// registry.
    /// </summary>
    private readonly SKXamlCanvas _surface = SkiaSurfaces.Track(new SKXamlCanvas());

    // Drives the live overlay as a bounded ~60 fps repaint. Running only while the live
    // snapshot is animating keeps the idle cost at zero.
    private readonly DispatcherTimer _liveTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };

    // A Region is an editor concern: what stays painted while a tall slide keeps its
    // natural, aspect-derived height. Backing a scrolling host with a full-size surface
    // lets the compositor cap the texture and smear the slide over itself across the
    // scroll range.
    private System.Nullable<Windows.Foundation.Rect> _region;
    private bool _tiled;
    private double _tileLeft;
    private double _tileTop;
    private DisplayList? _boundsList;
    private Dictionary<string, RectValue>? _bounds;

    public SlideCanvasControl()
    {
        SlideFontMap.WarmDefaultInBackground();
        _surface.PaintSurface += OnPaintSurface;
        Content = _surface;
        IsTabStop = false;
        _liveTimer.Tick += (_, _) =>
        {
            _surface.Invalidate();

            // The check runs after the invalidate, so the frame that completes the animation is
            // still painted before the timer stops.
            if (!LiveSlideProjection.IsAnimating(LiveSnapshot, DateTimeOffset.UtcNow, ReduceMotion))
            {
                _liveTimer.Stop();
            }
        };
        Loaded += (_, _) => UpdateLiveAnimation();
        // Stopping on unload ensures a detached control receives no ticks; Loaded restarts the
        // timer only if the snapshot is still animating.
        Unloaded += (_, _) => _liveTimer.Stop();
    }

    /// <summary>The live presentation state the canvas plays its animations back from.</summary>
    public LivePresentationSnapshot? LiveSnapshot
    {
        get => (LivePresentationSnapshot?)GetValue(LiveSnapshotProperty);
        set => SetValue(LiveSnapshotProperty, value);
    }

    /// <summary>When set, the surface stops animating at its fallback state (and the overlay
    /// timer stays off), implementing <c>prefers-reduced-motion: reduce</c>.</summary>
    public bool ReduceMotion
    {
        get => (bool)GetValue(ReduceMotionProperty);
        set => SetValue(ReduceMotionProperty, value);
    }

    /// <summary>
    /// While set, the surface paints nothing but its transparent clear and the overlay
    /// timer stays off.
    /// </summary>
    public bool LivePending
    {
        get => (bool)GetValue(LivePendingProperty);
        set => SetValue(LivePendingProperty, value);
    }

    private static void OnLiveChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (SlideCanvasControl)sender;
        control._surface.Invalidate();
        control.UpdateLiveAnimation();
    }

    private void UpdateLiveAnimation()
    {
        // IsLoaded is checked so a property change on an unloaded control never starts the timer.
        if (IsLoaded && !LivePending && LiveSlideProjection.IsAnimating(LiveSnapshot, DateTimeOffset.UtcNow, ReduceMotion))
        {
            _liveTimer.Start();
        }
        else
        {
            _liveTimer.Stop();
        }
    }

    /// <summary>The protocol produced by the app-side converters, painted by this surface.</summary>
    public DisplayList? DisplayList
    {
        get => (DisplayList?)GetValue(DisplayListProperty);
        set => SetValue(DisplayListProperty, value);
    }

    /// <summary>Uniform scale from slide points (1 pt = 1 px at scale 1) to surface pixels.</summary>
    public double SlideScale
    {
        get => (double)GetValue(SlideScaleProperty);
        set => SetValue(SlideScaleProperty, value);
    }

    /// <summary>
    /// The renderer that paints this surface; when null the shared renderer is used.
    /// </summary>
    public SlideRenderer? Renderer
    {
        get => (SlideRenderer?)GetValue(RendererProperty);
        set => SetValue(RendererProperty, value);
    }

    /// <summary>Editable element ids to ring-highlight; null/empty draws nothing extra.</summary>
    public IReadOnlyList<string>? SelectedElementIds
    {
        get => (IReadOnlyList<string>?)GetValue(SelectedElementIdsProperty);
        set => SetValue(SelectedElementIdsProperty, value);
    }

    /// <summary>
    /// Pre-sizes the full document and paints only the supplied region. A changed scale
    /// relays out through the scale property; a changed region alone relays out here.
    /// </summary>
    public void SetView(double scale, System.Nullable<Windows.Foundation.Rect> region)
    {
        // Compares fields explicitly so that a move or resize of the region counts as a change and
        // setting null versus a value is detected.
        var changed = _region.HasValue != region.HasValue
            || (_region.HasValue && region.HasValue
                && (_region.Value.X != region.Value.X || _region.Value.Y != region.Value.Y
                    || _region.Value.Width != region.Value.Width || _region.Value.Height != region.Value.Height));

        _region = region;

        // Changing the scale already relays out through OnLayoutAffectingChanged, which reads the
        // new _region; the explicit Invalidate is only needed when the scale stays the same.
        if (SlideScale != scale)
        {
            SlideScale = scale;
        }
        else if (changed)
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Recomputes the surface size and requests a repaint of the current display list.
    /// UI-thread only.
    /// </summary>
    public void Invalidate()
    {
        // Bounds are derived from the display list and the renderer's fonts, so a repaint
        // request is also the moment both may have changed under the same list, which the
        // identity check alone cannot see.
        _bounds = null;
        // Clearing the list too forces a recompute even when GetElementBounds later sees the same
        // list instance.
        _boundsList = null;
        UpdateSize();
        _surface.Invalidate();
    }

    /// <summary>
    /// Topmost element whose (rotation/flip-aware) bounds contain the given control-space point,
    /// or null. Mirrors the paint transform around the element's frame center.
    /// </summary>
    public string? HitTest(Point controlPoint) => HitTestElement(controlPoint)?.SourceId;

    /// <summary>
    /// Topmost clickable element at a control-space point, or null.
    /// </summary>
    public DisplayElement? HitTestElement(Point controlPoint)
    {
        var list = DisplayList;
        var scale = SlideScale;

        // The negated comparison also rejects a NaN scale, which "scale <= 0" would let through.
        if (list is null || !(scale > 0))
        {
            return null;
        }

        var slide = ToSlidePoint(controlPoint);

        // Four control pixels of slack, converted to slide points. Example: at scale 2 the
        // tolerance is 2 pt.
        var tolerance = 4 / scale;

        // Walks back to front, so the last-painted (topmost) element wins.
        for (var i = list.Elements.Count - 1; i >= 0; i--)
        {
            var element = list.Elements[i];

            if (SlidesTemplateObjects.IsClickable(element) && Contains(element, slide.X, slide.Y, tolerance))
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>Maps a control-space point to slide (point) space.</summary>
    public Point ToSlidePoint(Point controlPoint)
    {
        // A zero or invalid scale falls back to 1 so the mapping never divides by zero.
        var scale = SlideScale > 0 ? SlideScale : 1;
        return new Point(controlPoint.X / scale, controlPoint.Y / scale);
    }

    /// <summary>Maps a slide (point) space point to control-space.</summary>
    public Point ToControlPoint(Point slidePoint)
    {
        var scale = SlideScale > 0 ? SlideScale : 1;
        return new Point(slidePoint.X * scale, slidePoint.Y * scale);
    }

    /// <summary>
    /// Visible document bounds for an element, in control space.
    /// </summary>
    public System.Nullable<Windows.Foundation.Rect> GetElementBounds(string sourceId)
    {
        var list = DisplayList;

        if (list is null || string.IsNullOrEmpty(sourceId))
        {
            return null;
        }

        // The cached bounds are reused only for the identical list instance; Invalidate clears
        // them when fonts may have changed.
        if (_bounds is null || !ReferenceEquals(_boundsList, list))
        {
            _bounds = SlidesElementBounds.Compute(list);
            _boundsList = list;
        }

        if (!_bounds.TryGetValue(sourceId, out var rect))
        {
            return null;
        }

        var scale = SlideScale > 0 ? SlideScale : 1;
        return new System.Nullable<Windows.Foundation.Rect>(new Windows.Foundation.Rect(
            rect.X * scale, rect.Y * scale, rect.Width * scale, rect.Height * scale));
    }

    private static bool Contains(DisplayElement element, double x, double y, double tolerance)
    {
        var r = element.Frame;
        var cx = r.X + r.Width / 2;
        var cy = r.Y + r.Height / 2;
        var dx = x - cx;
        var dy = y - cy;

        // Invert the paint transform: rotate by -θ, then flip.
        var theta = -element.Rotation * Math.PI / 180d;
        // Standard 2D rotation of the offset from the frame centre into the element's unrotated
        // axes.
        var rx = dx * Math.Cos(theta) - dy * Math.Sin(theta);
        var ry = dx * Math.Sin(theta) + dy * Math.Cos(theta);

        if (element.FlipH)
        {
            rx = -rx;
        }

        if (element.FlipV)
        {
            ry = -ry;
        }

        // The tolerance widens the box on every side. Example: a 10×4 frame with tolerance 1
        // accepts |rx| ≤ 6 and |ry| ≤ 3.
        return Math.Abs(rx) <= r.Width / 2 + tolerance && Math.Abs(ry) <= r.Height / 2 + tolerance;
    }

    private static void OnLayoutAffectingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((SlideCanvasControl)sender).Invalidate();

    private static void OnRepaintChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((SlideCanvasControl)sender)._surface.Invalidate();

    private void UpdateSize()
    {
        var list = DisplayList;
        var scale = SlideScale;

        // A missing or degenerate document collapses the surface to zero size rather than sizing
        // it from NaN or negative values.
        if (list is null || !(scale > 0) || !(list.Width > 0) || !(list.Height > 0))
        {
            _surface.Width = 0;
            _surface.Height = 0;
            return;
        }

        var docWidth = list.Width * scale;
        var docHeight = list.Height * scale;

        if (_region is { } region)
        {
            // Tiled paint: the surface is exactly the requested rect, clamped to the document.
            var left = Math.Clamp(region.X, 0, docWidth);
            var top = Math.Clamp(region.Y, 0, docHeight);
            // Right and bottom are clamped to at least left and top, so the width never goes
            // negative; Max(1, …) keeps an empty tile one unit wide.
            var right = Math.Clamp(region.X + region.Width, left, docWidth);
            var bottom = Math.Clamp(region.Y + region.Height, top, docHeight);

            _tiled = true;
            _tileLeft = left;
            _tileTop = top;
            _surface.HorizontalAlignment = HorizontalAlignment.Left;
            _surface.VerticalAlignment = VerticalAlignment.Top;
            _surface.Margin = new Thickness(left, top, 0, 0);
            _surface.Width = Math.Max(1, right - left);
            _surface.Height = Math.Max(1, bottom - top);
            return;
        }

        // Leaving tiled mode restores stretch alignment and zero margin, so the full-size surface
        // is no longer offset by a stale tile position.
        if (_tiled)
        {
            _tiled = false;
            _tileLeft = 0;
            _tileTop = 0;
            _surface.HorizontalAlignment = HorizontalAlignment.Stretch;
            _surface.VerticalAlignment = VerticalAlignment.Stretch;
            _surface.Margin = new Thickness(0);
        }

        _surface.Width = docWidth;
        _surface.Height = docHeight;
    }

    private void OnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        // Every frame starts from a transparent surface.
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        var list = DisplayList;

        // Pending live output paints only the clear, so nothing stale shows through.
        if (list is null || LivePending)
        {
            return;
        }

        var controlScale = SlideScale;

        if (!(controlScale > 0))
        {
            return;
        }

        // Surface pixels per surface unit (1 when DPI-matched); fonts must stay unit-scaled
        // so glyphs fill their boxes on any display.
        var actual = _surface.ActualWidth;
        // Example: ActualWidth 400 with a 600-pixel backing buffer gives mapScale 1.5 at 150% DPI.
        // Before the first layout ActualWidth is 0, so 1 is used.
        var mapScale = actual > 0 ? e.Info.Width / actual : 1;

        var pixelScale = (float)(controlScale * mapScale);
        // Clamped at zero so a snapshot time slightly ahead of the local clock cannot produce
        // negative elapsed time.
        var liveElapsedSeconds = LiveSnapshot is { } mirror
            ? Math.Max(0, (DateTimeOffset.UtcNow - mirror.ObservedAt).TotalSeconds)
            : 0;

        var saved = canvas.Save();

        // Tiled surfaces paint only their own slice: translate so the requested
        // rect lands at the surface origin, then the shared paint path runs unchanged.
        if (_tiled)
        {
            // The tile offset is in control units, so it is scaled by mapScale into surface pixels
            // before translating.
            canvas.Translate((float)(-_tileLeft * mapScale), (float)(-_tileTop * mapScale));
        }

        (Renderer ?? SlideRenderer.Shared).Draw(
            canvas, list, pixelScale, LiveSnapshot, liveElapsedSeconds, ReduceMotion);

        DrawSelection(canvas, list, pixelScale);

        // Restores the tile translation and any state the renderer left unbalanced.
        canvas.RestoreToCount(saved);
    }

    private void DrawSelection(SKCanvas canvas, DisplayList list, float scale)
    {
        var selected = SelectedElementIds;

        if (selected is not { Count: > 0 })
        {
            return;
        }

        // Matching ignores case; drawn makes sure an element id repeated in the list gets one ring
        // only.
        var selectedSet = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
        var drawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The canvas is scaled by the pixel scale per element, so stroke widths are divided by
        // SlideScale to stay 3 and 1.5 control units wide at any zoom.
        var unit = (float)(1.0 / SlideScale); // slide points per control unit

        using var casing = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 3.0f * unit, Color = CasingColor };
        using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f * unit, Color = RingColor };

        foreach (var element in list.Elements)
        {
            if (!selectedSet.Contains(element.SourceId) || !drawn.Add(element.SourceId))
            {
                continue;
            }

            var r = element.Frame;
            var saved = canvas.Save();
            canvas.Scale(scale);
            canvas.Translate((float)(r.X + r.Width / 2), (float)(r.Y + r.Height / 2));
            canvas.RotateDegrees((float)element.Rotation);
            var rect = new SKRect((float)(-r.Width / 2), (float)(-r.Height / 2), (float)(r.Width / 2), (float)(r.Height / 2));
            // The wider dark casing is painted first so the thinner gold ring sits on top of it.
            canvas.DrawRect(rect, casing);
            canvas.DrawRect(rect, ring);
            canvas.RestoreToCount(saved);
        }
    }
}
