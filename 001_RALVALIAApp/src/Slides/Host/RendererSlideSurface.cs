using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// A <see cref="ISlideSurface"/> backed by the renderer, and the point where
/// display-list dimensions become visual sizes.
///
/// The holder takes the slide's own size. The canvas inside it is rendered at the
/// raster scale and brought back to the slide's size by its transform:
///
/// <code>Canvas (slide size) → SlideCanvasControl (at scale, scaled back by its transform).</code>
/// </summary>
internal sealed class RendererSlideSurface : ISlideSurface
{
    /// <summary>
    /// The canvas is drawn at SlideScale times the slide's size and shown at the slide's size
    /// through _backToSlideSize.
    /// </summary>
    private readonly SlideCanvasControl _canvas;

    private readonly Canvas _holder = new();

    /// <summary>The transform that takes the canvas, drawn at its raster scale, back down
    /// to the slide's own size.</summary>
    private readonly ScaleTransform _backToSlideSize = new();

    /// <summary>
    /// Guards against subscribing to LayoutUpdated twice when Loaded fires again without an
    /// Unloaded between.
    /// </summary>
    private bool _watchingLayout;

    public RendererSlideSurface(SlideRenderer renderer)
    {
        _canvas = new SlideCanvasControl
        {
            Renderer = renderer,
            SlideScale = 1,                         // a visual must not live at zero scale
            RenderTransform = _backToSlideSize,
        };
        _holder.Children.Add(_canvas);

        // A holder that is not yet connected has no XamlRoot, and a scale taken against
        // the old one is the wrong one on the next screen. Follow it instead.
        _holder.Loaded += (_, _) => WatchLayout(on: true);
        _holder.Unloaded += (_, _) => WatchLayout(on: false);
    }

    public UIElement Element => _holder;

    public void SetLive(LivePresentationSnapshot? live, bool reduceMotion, bool pending)
    {
        _canvas.LiveSnapshot = live;
        _canvas.ReduceMotion = reduceMotion;
        _canvas.LivePending = pending;
    }

    public void Show(DisplayList? list, string title)
    {
        _canvas.DisplayList = list;
        if (list is null)
            return;

        // A zero or negative slide size would give the holder no area to measure, so it never
        // falls below one.
        _holder.Width = Math.Max(1, list.Width);
        _holder.Height = Math.Max(1, list.Height);
        // Resizes the canvas at the current scale first, so a new slide of a different size is
        // right before the screen is measured.
        Apply(list, _canvas.SlideScale);
        FitToScreen();
    }

    private void WatchLayout(bool on)
    {
        if (_watchingLayout == on)
            return;

        _watchingLayout = on;
        if (on)
        {
            _holder.LayoutUpdated += OnLayoutUpdated;
            FitToScreen();
        }
        else
        {
            _holder.LayoutUpdated -= OnLayoutUpdated;
        }
    }

    private void OnLayoutUpdated(object? sender, object e) => FitToScreen();

    /// <summary>
    /// Measure how large the holder appears on screen and, together with the rasterization
    /// scale of its <c>XamlRoot</c>, pick the scale the slide is rendered at.
    /// </summary>
    private void FitToScreen()
    {
        if (!_holder.IsLoaded || _holder.XamlRoot is not { } root
            || _canvas.DisplayList is not { } list)
        {
            return;
        }

        // The screen width of 1000 units of the holder, divided by 1000; a holder shown at 150%
        // gives 1.5.
        double elementScalePercent;
        try
        {
            // Measuring a fixed 1000-unit box keeps the ratio free of the slide's own size and of
            // rounding on small sizes.
            var rect = _holder.TransformToVisual(null).TransformBounds(new Windows.Foundation.Rect(0, 0, 1000, 1000));
            elementScalePercent = rect.Width / 1000;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A holder that is leaving the visual tree cannot be measured; the current scale is
            // kept until the next layout pass.
            return;
        }

        var fit = SlideRasterScale.For(list.Width, list.Height, elementScalePercent, root.RasterizationScale, _canvas.SlideScale);
        // Only a changed scale is applied, because Apply changes the canvas size and starts
        // another layout pass, which calls back here.
        if (fit != _canvas.SlideScale)
            Apply(list, fit);
    }

    private void Apply(DisplayList list, double scale)
    {
        // With a 1920×1080 slide at scale 1.5 the canvas is 2880×1620, and the transform of 1/1.5
        // brings it back to 1920×1080.
        _canvas.Width = Math.Max(1, list.Width * scale);
        _canvas.Height = Math.Max(1, list.Height * scale);
        _backToSlideSize.ScaleX = 1 / scale;
        _backToSlideSize.ScaleY = 1 / scale;
        // Set after the transform, so the canvas never draws at a scale whose size and transform
        // are not yet set.
        _canvas.SlideScale = scale;
    }
}

/// <summary>
/// The concrete host, and the only place that names <see cref="RendererSlideSurface"/>.
/// Every surface it creates shares the same renderer.
/// </summary>
internal sealed class RendererSlideSurfaceFactory(SlideRenderer renderer) : ISlideSurfaceFactory
{
    public ISlideSurface Create() => new RendererSlideSurface(renderer);

    /// <summary>The renderer handed to every surface this factory creates.</summary>
    public SlideRenderer Renderer => renderer;
}
