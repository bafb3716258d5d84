using System.Collections.Concurrent;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// Walks a <see cref="DisplayList"/> and paints it with SkiaSharp. The list was
/// measured once; this only maps each element's frame to the canvas, so the same
/// code draws the editor, the presentation, an exact-size render, and one element.
/// </summary>
public sealed class SlideRenderer : IDisposable
{
    public static SlideRenderer Shared { get; } = new(images: null);

    /// <summary>Bytes for picture assets; null skips pictures without losing text and shapes.</summary>
    public ISlideAssetSource? Assets { get; }

    /// <summary>Renders PDF pages directly; null draws the page's stored snapshot image.</summary>
    public IPdfPageSource? Pdf { get; }

    public SlideFontMap Fonts { get; }

    /// <summary>Decoded-picture cache this renderer draws with.</summary>
    public ImageCache Images { get; }

    private readonly bool _ownsImages;
    private readonly Action? _repaint;

    /// <summary>
    /// Picture cache this many bytes large: roughly three 4K slides, small enough that
    /// idle renderers return most of it.
    /// </summary>
    private const long ExportCacheBudget = 96L << 20; // 96 MB

    /// <summary>The most pixels a rendered bitmap may hold.</summary>
    private const long MaxBitmapPixels = 8192L * 8192;

    /// <summary>A picture cache; reading animations pass one sized to their presentation's files.</summary>
    public SlideRenderer(
        ISlideAssetSource? assets = null,
        IPdfPageSource? pdf = null,
        SlideFontMap? fonts = null,
        ImageCache? images = null)
    {
        Assets = assets;
        Pdf = pdf;
        Fonts = fonts ?? SlideFontMap.Default;
        _ownsImages = images is null;
        Images = images ?? new ImageCache(ExportCacheBudget);
    }

    private SlideRenderer(SlideRenderer shared, Action repaint)
    {
        Assets = shared.Assets;
        Pdf = shared.Pdf;
        Fonts = shared.Fonts;
        Images = shared.Images;
        _ownsImages = false;
        _repaint = repaint;
    }

    /// <summary>
    /// A window onto this renderer: it shares the fonts and the picture cache, but
    /// <paramref name="repaint"/> runs whenever one of them finishes its work in the
    /// background, so only the window that asked is invalidated. Pixels still decoding
    /// draw this same instant; the repaint picks up what arrived. Same thread only.
    /// </summary>
    public SlideRenderer WithRepaint(Action repaint) =>
        new(this, repaint ?? throw new ArgumentNullException(nameof(repaint)));

    /// <summary>
    /// True once every picture the list draws has been decoded at the size it draws with;
    /// false while any is still streaming in.
    /// </summary>
    public bool PicturesReady(DisplayList list, float scale)
    {
        ArgumentNullException.ThrowIfNull(list);
        foreach (var element in list.Elements)
        {
            if (element.Kind != "image" || element.Image is not { AssetId.Length: > 0 } picture)
            {
                continue;
            }

            // KnownSize is asked here where WarmPictures asks NaturalSize, so a picture whose size
            // is not yet known falls through to the scaled-size readiness check below.
            var natural = Images.KnownSize(picture.AssetId);
            if (natural is not null)
            {
                (int Width, int Height) size = natural.Value;
                var exact = ExactCell(element, picture, size, scale);
                if (exact is { } cell)
                {
                    // A cell equal to the natural size draws the plain decode; any other size
                    // needs its own exact-size decode, so the two are asked about separately.
                    if (cell.Width == size.Width && cell.Height == size.Height
                        ? Images.IsDecoded(picture.AssetId)
                        : Images.IsExactReady(picture.AssetId, cell.Width, cell.Height))
                    {
                        continue;
                    }

                    return false;
                }
            }

            // Cropping leaves less of the source visible, so the source must decode larger to fill
            // the frame: a 200-wide frame with 0.25 cut from each side needs 200 / 0.5 = 400
            // pixels. The 0.001 floor keeps crops that meet or cross from dividing by zero or
            // going negative.
            var drawWidth = element.Frame.Width * scale / Math.Max(0.001, 1 - picture.CropLeft - picture.CropRight);
            var drawHeight = element.Frame.Height * scale / Math.Max(0.001, 1 - picture.CropTop - picture.CropBottom);
            if (!Images.IsReady(picture.AssetId, drawWidth, drawHeight))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decodes this slide's pictures at the size they draw with now, then, on a background
    /// task, at twice that size. Each lease is released at once, so the cache keeps the
    /// decoded pixels for the next draw.
    /// </summary>
    public void WarmPictures(DisplayList list, float scale)
    {
        ArgumentNullException.ThrowIfNull(list);
        if (scale <= 0f || !float.IsFinite(scale))
        {
            return;
        }

        var larger = new List<(string AssetId, double W, double H)>();
        foreach (var element in list.Elements)
        {
            if (element.Kind != "image" || element.Image is not { AssetId.Length: > 0 } picture)
            {
                continue;
            }

            var drawWidth = element.Frame.Width * scale / Math.Max(0.001, 1 - picture.CropLeft - picture.CropRight);
            var drawHeight = element.Frame.Height * scale / Math.Max(0.001, 1 - picture.CropTop - picture.CropBottom);
            var ready = false;
            var natural = Images.NaturalSize(picture.AssetId, Assets);
            if (natural is not null)
            {
                (int Width, int Height) size = natural.Value;
                var exact = ExactCell(element, picture, size, scale);
                if (exact is { } cell)
                {
                    // The lease only triggers the decode; it is disposed at the end of this block
                    // so the cache, not this method, keeps the pixels.
                    using var shared = cell.Width == size.Width && cell.Height == size.Height
                        ? Images.Lease(picture.AssetId, Assets)
                        : Images.LeaseExact(picture.AssetId, Assets, cell.Width, cell.Height);
                    ready = shared is not null;
                }
            }

            // Rotated, flipped or unsized pictures, and exact decodes that failed, fall back to a
            // decode scaled to the drawn size.
            if (!ready)
            {
                using var shared = Images.LeaseFor(picture.AssetId, Assets, drawWidth, drawHeight);
            }

            // The doubled sizes serve zoom or higher-density draws; they are only queued here and
            // decoded off the calling thread.
            larger.Add((picture.AssetId, drawWidth * 2, drawHeight * 2));
        }

        if (larger.Count > 0)
        {
            // The task is not awaited; the cache is shared with every renderer built by
            // WithRepaint, so it must accept leases from this background thread.
            Task.Run(() =>
            {
                try
                {
                    foreach (var (assetId, width, height) in larger)
                    {
                        using var shared = Images.LeaseFor(assetId, Assets, width, height);
                    }
                }
                catch (Exception exception) when (exception is
                    InvalidOperationException or ArgumentException or OutOfMemoryException)
                {
                    // A warm-up that fails leaves the pictures to decode when they are drawn.
                }
            });
        }
    }

    /// <summary>
    /// The exact pixel cell a picture of this decoded size draws with at <paramref name="scale"/>.
    /// Null for rotated or flipped pictures, whose cells come out in element space and are not
    /// compared directly.
    /// </summary>
    private static PixelCell? ExactCell(
        DisplayElement element,
        DisplayImage picture,
        (int Width, int Height) size,
        float scale)
    {
        // Under rotation or a flip the destination is no longer an axis-aligned pixel cell, so
        // callers fall back to size-based readiness.
        if (element.Rotation != 0 || element.FlipH || element.FlipV)
        {
            return null;
        }

        var bounds = new SKRect(0, 0, (float)element.Frame.Width, (float)element.Frame.Height);
        var crop = new ImageCrop(picture.CropLeft, picture.CropTop, picture.CropRight, picture.CropBottom);
        return ImagePainter.CellOf(
            ImagePainter.Destination(bounds, crop, picture.Fit, size),
            scale,
            scale,
            0,
            0);
    }

    /// <summary>
    /// <paramref name="live"/>'s highlights and pen ink are drawn where
    /// <paramref name="elapsedSeconds"/> puts them; <paramref name="reduceMotion"/> holds
    /// the ink's fade at full strength.
    /// </summary>
    public void Draw(
        SKCanvas canvas,
        DisplayList list,
        float scale,
        LivePresentationSnapshot? live = null,
        double elapsedSeconds = 0,
        bool reduceMotion = false)
    {
        // Only a window made by WithRepaint opens a scope, so background decodes finishing while
        // it draws call back that window alone.
        using (_repaint is null ? null : PaintScope.Enter(_repaint))
        {
            DrawList(canvas, list, scale, live, elapsedSeconds, reduceMotion);
        }
    }

    /// <summary>
    /// Draws a slide for a document, a print or an HTML export: like <see cref="Draw"/>,
    /// without live presentation state and without snapping to the pixel grid.
    /// </summary>
    public void DrawForDocument(SKCanvas canvas, DisplayList list, float scale) =>
        DrawList(canvas, list, scale, live: null, elapsedSeconds: 0, reduceMotion: false, pixelGrid: false);

    /// <summary>
    /// Draws a slide mid-animation. Neighbouring elements from the same source draw as one
    /// group, which its state moves, scales, reveals from the left and fades inside its
    /// frame. Without any states the slide draws as it stands.
    /// </summary>
    public void DrawAnimationPreview(
        SKCanvas canvas,
        DisplayList list,
        float scale,
        IReadOnlyDictionary<string, AnimationElementState> states,
        IReadOnlyDictionary<string, AnimationElementFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(frames);
        // Negated comparisons also reject NaN, which plain <= tests would let through.
        if (!(scale > 0f) || !float.IsFinite(scale) || !(list.Width > 0) || !(list.Height > 0))
        {
            return;
        }

        if (states.Count == 0)
        {
            Draw(canvas, list, scale);
            return;
        }

        using var context = new RenderContext(Fonts, Assets, Pdf, Images, scale);
        var save = canvas.Save();
        try
        {
            canvas.Scale(scale);
            var canvasRect = new SKRect(0, 0, (float)list.Width, (float)list.Height);
            canvas.ClipRect(canvasRect, antialias: true);
            PaintBackground(canvas, list.Background, canvasRect, context);
            var start = 0;
            while (start < list.Elements.Count)
            {
                var sourceId = list.Elements[start].SourceId;
                var end = start + 1;
                // Only consecutive elements share a group; a source id that reappears later starts
                // a new group, and an empty id always stands alone.
                while (sourceId.Length > 0 && end < list.Elements.Count && list.Elements[end].SourceId == sourceId)
                {
                    end++;
                }

                var groupSave = canvas.Save();
                try
                {
                    if (frames.TryGetValue(sourceId, out var frame))
                    {
                        // A framed group without a state draws unchanged: scale 1, no offset,
                        // fully revealed, fully opaque.
                        var state = states.GetValueOrDefault(sourceId) ?? new AnimationElementState(1, 1, 0, 0, 1);
                        if (state.Opacity <= 0 || state.Reveal <= 0)
                        {
                            // A hidden or not yet revealed group draws nothing.
                            start = end;
                            continue;
                        }

                        var rect = frame.Frame;
                        var centerX = (float)(rect.X + rect.Width / 2);
                        var centerY = (float)(rect.Y + rect.Height / 2);
                        var width = (float)Math.Max(1, rect.Width);
                        var height = (float)Math.Max(1, rect.Height);
                        // The transform runs about the frame's centre in its rotated space, so
                        // offsets and the reveal's left edge follow the group's own rotation.
                        canvas.Translate(centerX, centerY);
                        canvas.RotateDegrees((float)frame.Rotation);
                        canvas.Translate((float)state.OffsetX, (float)state.OffsetY);
                        canvas.Scale((float)state.Scale);
                        // MaskReach widens the clip on every side so ink beyond the frame, such as
                        // strokes or shadows, is not cut off.
                        var reach = (float)frame.MaskReach;
                        var left = -width / 2 - reach;
                        canvas.ClipRect(
                            new SKRect(
                                left,
                                -height / 2 - reach,
                                left + (float)((width + 2 * reach) * Math.Clamp(state.Reveal, 0, 1)),
                                height / 2 + reach),
                            antialias: true);
                        // Rotation and centring are undone after clipping, leaving the offset and
                        // scale in effect while the elements draw at their own slide coordinates.
                        canvas.RotateDegrees((float)-frame.Rotation);
                        canvas.Translate(-centerX, -centerY);
                        if (state.Opacity < 1)
                        {
                            using var fade = new SKPaint
                            {
                                Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(state.Opacity, 0, 1) * 255)),
                            };
                            // The layer is not balanced here; RestoreToCount(groupSave) pops it
                            // with the group's clip and transform.
                            canvas.SaveLayer(fade);
                        }
                    }

                    for (var index = start; index < end; index++)
                    {
                        DrawElement(canvas, list.Elements[index], context);
                    }
                }
                finally
                {
                    canvas.RestoreToCount(groupSave);
                }

                start = end;
            }
        }
        finally
        {
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>
    /// Draws the change from <paramref name="current"/>, in its animation states, to
    /// <paramref name="next"/> at <paramref name="progress"/>: "push" slides both to the left,
    /// "wipe" uncovers the next slide from the left, any other kind cross-fades, and "none"
    /// or a finished change shows the next slide alone.
    /// </summary>
    public void DrawAnimationTransition(
        SKCanvas canvas,
        DisplayList current,
        DisplayList next,
        float scale,
        string kind,
        double progress,
        IReadOnlyDictionary<string, AnimationElementState> states,
        IReadOnlyDictionary<string, AnimationElementFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(frames);
        if (!(scale > 0f) || !float.IsFinite(scale) || !double.IsFinite(progress))
        {
            return;
        }

        progress = Math.Clamp(progress, 0, 1);
        // Progress is clamped first, so any value at or past 1 ends the change on the next slide
        // alone.
        if (kind == "none" || progress >= 1)
        {
            Draw(canvas, next, scale);
            return;
        }

        var save = canvas.Save();
        try
        {
            var width = (float)(current.Width * scale);
            var height = (float)(current.Height * scale);
            canvas.ClipRect(new SKRect(0, 0, width, height));
            if (kind == "push")
            {
                // Both slides move together by one slide width, so the next slide enters from the
                // right as the current one leaves: at progress 0.25 on a 1000-pixel slide the
                // current sits at -250 and the next at 750.
                canvas.Translate((float)(-width * progress), 0);
                DrawAnimationPreview(canvas, current, scale, states, frames);
                canvas.Translate(width, 0);
                Draw(canvas, next, scale);
                return;
            }

            if (kind == "wipe")
            {
                DrawAnimationPreview(canvas, current, scale, states, frames);
                canvas.ClipRect(new SKRect(0, 0, (float)(width * progress), height));
                Draw(canvas, next, scale);
                return;
            }

            // Each slide draws in its own layer faded by its share of progress, so at 0.5 both
            // composite at alpha 128.
            using var fadeOut = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round((1 - progress) * 255)) };
            var layer = canvas.SaveLayer(fadeOut);
            DrawAnimationPreview(canvas, current, scale, states, frames);
            canvas.RestoreToCount(layer);
            using var fadeIn = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(progress * 255)) };
            layer = canvas.SaveLayer(fadeIn);
            Draw(canvas, next, scale);
            canvas.RestoreToCount(layer);
        }
        finally
        {
            canvas.RestoreToCount(save);
        }
    }

    private void DrawList(
        SKCanvas canvas,
        DisplayList list,
        float scale,
        LivePresentationSnapshot? live,
        double elapsedSeconds,
        bool reduceMotion,
        bool pixelGrid = true)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(list);
        if (list.Width <= 0 || list.Height <= 0 || scale <= 0f || !float.IsFinite(scale))
        {
            return;
        }

        // Live projection is applied before the canvas is touched; live effects draw only when the
        // snapshot names this slide, compared without case.
        list = LiveSlideProjection.Apply(list, live, elapsedSeconds, reduceMotion);
        var liveOnSlide = live is not null &&
                          string.Equals(live.SlideId, list.SlideId, StringComparison.OrdinalIgnoreCase);
        using var context = new RenderContext(Fonts, Assets, Pdf, Images, scale) { PixelGrid = pixelGrid };
        var save = canvas.Save();
        try
        {
            canvas.Scale(scale);
            var canvasRect = new SKRect(0, 0, (float)list.Width, (float)list.Height);
            canvas.ClipRect(canvasRect, antialias: true);
            PaintBackground(canvas, list.Background, canvasRect, context);
            foreach (var element in list.Elements)
            {
                // Each element gets its own save so a live zoom affects that element alone.
                var elementSave = canvas.Save();
                if (liveOnSlide)
                {
                    LiveSlideEffects.ApplyZoom(canvas, element, live, elapsedSeconds, reduceMotion);
                }

                DrawElement(canvas, element, context);
                canvas.RestoreToCount(elementSave);
            }

            if (liveOnSlide)
            {
                LiveSlideEffects.DrawOverlays(canvas, list, live!, elapsedSeconds, reduceMotion);
            }
        }
        finally
        {
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>Renders a whole slide at a pixel width, height following its aspect.</summary>
    public SKBitmap RenderToBitmap(DisplayList list, int pixelWidth)
    {
        ArgumentNullException.ThrowIfNull(list);
        if (pixelWidth is <= 0 or > 16384 || !double.IsFinite(list.Width) ||
            !double.IsFinite(list.Height) || list.Width <= 0 || list.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "A slide renders at 1 to 16384 pixels wide.");
        }

        // Height follows the slide's aspect and is rounded, never below 1: a 1920-wide render of a
        // 1280 by 720 list gives 1920 * 720 / 1280 = 1080 rows.
        var rawHeight = Math.Max(1, Math.Round(pixelWidth * list.Height / list.Width));
        // The pixel product is checked in double arithmetic before any cast to int, so it cannot
        // wrap; 16384 by 16384 passes the side limits yet is four times MaxBitmapPixels and throws
        // here.
        if (!double.IsFinite(rawHeight) || rawHeight > 16384 ||
            pixelWidth * rawHeight > MaxBitmapPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "The slide bitmap exceeds its size limit.");
        }

        var pixelHeight = (int)rawHeight;
        var bitmap = new SKBitmap(new SKImageInfo(
            pixelWidth, pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        // The bitmap is cleared to opaque white so transparent backgrounds do not show as
        // transparent pixels.
        canvas.Clear(SKColors.White);
        DrawList(canvas, list, (float)(pixelWidth / list.Width), null, 0, reduceMotion: false);
        return bitmap;
    }

    /// <summary>
    /// Renders one laid-out element alone into a transparent PNG. The element is drawn at
    /// the bitmap's origin in its own size, with its rotation, flips and effects, at
    /// <paramref name="scale"/>.
    /// </summary>
    public byte[] RasterizeToPng(DisplayElement element, int pixelWidth, int pixelHeight, double scale = 1)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The product is widened to long first; two ints up to 16384 can multiply past int range
        // before the comparison.
        if (pixelWidth <= 0 || pixelHeight <= 0 || pixelWidth > 16384 || pixelHeight > 16384 ||
            (long)pixelWidth * pixelHeight > MaxBitmapPixels ||
            !(scale > 0) || !double.IsFinite(scale))
        {
            throw new ArgumentOutOfRangeException(nameof(pixelWidth), "An element rasterizes at 1 to 16384 pixels each way.");
        }

        using var bitmap = new SKBitmap(new SKImageInfo(
            pixelWidth, pixelHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        using (var context = new RenderContext(Fonts, Assets, Pdf, Images, (float)scale))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale((float)scale);
            // The frame is moved to the origin while its size is kept, so the element fills the
            // bitmap's top-left and the scale sets its pixel size.
            DrawElement(canvas, element with
            {
                Frame = new RectValue { X = 0, Y = 0, Width = element.Frame.Width, Height = element.Frame.Height },
            }, context);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public void Dispose()
    {
        // Only a cache this renderer created is disposed; one passed in, or shared through
        // WithRepaint, stays with its owner.
        if (_ownsImages)
        {
            Images.Dispose();
        }
    }

    private static void PaintBackground(SKCanvas canvas, DisplayFill fill, SKRect canvasRect, RenderContext context)
    {
        using var path = PathData.Rectangle(canvasRect);
        if (fill.Kind == "none")
        {
            using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };
            canvas.DrawPath(path, paint);
            return;
        }

        FillPainter.Paint(canvas, path, fill, canvasRect, context);
    }

    private static void DrawElement(SKCanvas canvas, DisplayElement element, RenderContext context)
    {
        var frame = element.Frame;
        var measured = frame.Width > 0 && frame.Height > 0;
        // An open path measures as a degenerate rectangle - the width of its ink,
        // where a straight run lies flat - so it draws while at least one axis has size.
        var openPath = element.Kind == "path" && (frame.Width > 0 || frame.Height > 0);
        if (!double.IsFinite(frame.X) || !double.IsFinite(frame.Y) ||
            !double.IsFinite(frame.Width) || !double.IsFinite(frame.Height) || (!measured && !openPath))
        {
            return;
        }

        var save = canvas.Save();
        try
        {
            var width = (float)frame.Width;
            var height = (float)frame.Height;
            // Rotation and flips turn about the frame's centre, then the origin moves to its
            // top-left so painters draw in 0..width by 0..height.
            canvas.Translate((float)frame.X + width / 2, (float)frame.Y + height / 2);
            if (element.Rotation != 0)
            {
                canvas.RotateDegrees((float)element.Rotation);
            }

            if (element.FlipH || element.FlipV)
            {
                canvas.Scale(element.FlipH ? -1 : 1, element.FlipV ? -1 : 1);
            }

            canvas.Translate(-width / 2, -height / 2);
            var bounds = new SKRect(0, 0, width, height);
            var shadow = element.Shadow;
            // When the shadow is drawn directly as a silhouette, the layer no longer needs a
            // drop-shadow filter; it may still be needed for opacity.
            var shadowDrawn = shadow is not null && TryDrawShadow(canvas, element, bounds, shadow, context);
            using var layer = LayerOf(element, shadowInContent: shadowDrawn);
            if (layer is not null)
            {
                if (!shadowDrawn && shadow is not null)
                {
                    // The layer's drop shadow reaches past the bounds by its blur and its offset.
                    var reach = (float)(1.5 * shadow.Blur +
                                        Math.Sqrt(shadow.OffsetX * shadow.OffsetX + shadow.OffsetY * shadow.OffsetY)) + 2f;
                    canvas.SaveLayer(new SKRect(-reach, -reach, width + reach, height + reach), layer.Paint);
                }
                else
                {
                    canvas.SaveLayer(layer.Paint);
                }
            }

            DrawContent(canvas, element, bounds, context);
        }
        finally
        {
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>
    /// The layer an element's drop shadow and opacity draw in. Null when neither needs one:
    /// opaque elements without a shadow, or whose shadow was already drawn, keep the plain path.
    /// </summary>
    private static ElementLayer? LayerOf(DisplayElement element, bool shadowInContent)
    {
        var shadow = shadowInContent ? null : element.Shadow;
        // A non-finite opacity counts as fully opaque; others are held to 0..1.
        var opacity = Math.Clamp(double.IsFinite(element.Opacity) ? element.Opacity : 1, 0, 1);
        if (shadow is null && opacity >= 1)
        {
            return null;
        }

        SKImageFilter? filter = null;
        if (shadow is not null)
        {
            // Blur is taken as twice the Gaussian sigma, so blur 8 uses sigma 4.
            var sigma = (float)Math.Max(0, shadow.Blur / 2);
            filter = SKImageFilter.CreateDropShadow(
                (float)shadow.OffsetX, (float)shadow.OffsetY, sigma, sigma, ColorMath.ToSkia(shadow.Color));
        }

        // Opacity maps to layer alpha with rounding: 0.5 gives 128.
        var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(opacity * 255 + 0.5)), ImageFilter = filter };
        return new ElementLayer(paint, filter);
    }

    private static bool TryDrawShadow(
        SKCanvas canvas, DisplayElement element, SKRect bounds, DisplayShadow shadow, RenderContext context)
    {
        // A silhouette is drawn only under fully opaque ink with finite shadow values; anything
        // translucent would let the shadow show through, so it goes to the layer instead.
        if (element.Opacity < 1 || !double.IsFinite(shadow.Blur) ||
            !double.IsFinite(shadow.OffsetX) || !double.IsFinite(shadow.OffsetY))
        {
            return false;
        }

        var color = ColorMath.ToSkia(shadow.Color);
        var sigma = (float)Math.Max(0, shadow.Blur / 2);
        using var blur = sigma > 0.01f ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma) : null;
        if (element.Kind == "text" && element.Text is { } text)
        {
            // One translucent run is enough to hand the whole text's shadow to the layer.
            if (!text.Paragraphs
                .SelectMany(paragraph => paragraph.Runs)
                .All(run => run.Color.Opacity >= 0.999))
            {
                return false;
            }

            var save = canvas.Save();
            canvas.Translate((float)shadow.OffsetX, (float)shadow.OffsetY);
            TextPainter.Draw(canvas, text, bounds, context, new ShadowInk(color, blur));
            canvas.RestoreToCount(save);
            return true;
        }

        if (element.Kind == "path" && element.Paths is { Count: > 0 } paths && ShapePainter.HasOpaqueSolidFills(paths))
        {
            var save = canvas.Save();
            canvas.Translate((float)shadow.OffsetX, (float)shadow.OffsetY);
            var drawn = ShapePainter.DrawSilhouette(canvas, paths, color, blur);
            canvas.RestoreToCount(save);
            return drawn;
        }

        if (element.Kind == "image" && element.Image is { } picture && picture.Opacity >= 1)
        {
            if (picture.Fit == "contain")
            {
                // A contain image's ink differs from its slot's, so any silhouette behind it
                // would show around its edges. The layer's drop shadow follows the drawn pixels.
                return false;
            }

            using var image = ImagePainter.LeasePicture(
                canvas, picture.AssetId, bounds,
                new ImageCrop(picture.CropLeft, picture.CropTop, picture.CropRight, picture.CropBottom),
                picture.Fit, context, out _);
            // A proxy, or any picture not known to be fully opaque, might be transparent, so its
            // shape-based shadow could show through.
            if (image is null || (image.IsProxy && image.Image.AlphaType != SKAlphaType.Opaque) || !image.IsFullyOpaque)
            {
                // A missing picture, a proxy with transparency or a picture that is not fully
                // opaque leaves its shadow to the layer.
                return false;
            }

            // The picture's clip paths, when present, give the silhouette its shape; otherwise the
            // whole bounds cast the shadow.
            var silhouette = element.Paths is { Count: > 0 } picturePaths
                ? ShapePainter.Union(picturePaths)
                : PathData.Rectangle(bounds);
            if (silhouette is null)
            {
                return false;
            }

            using (silhouette)
            using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color, MaskFilter = blur })
            {
                var save = canvas.Save();
                canvas.Translate((float)shadow.OffsetX, (float)shadow.OffsetY);
                canvas.DrawPath(silhouette, paint);
                canvas.RestoreToCount(save);
            }

            return true;
        }

        return false;
    }

    private static void DrawContent(SKCanvas canvas, DisplayElement element, SKRect bounds, RenderContext context)
    {
        switch (element.Kind)
        {
            case "path":
                if (element.Paths is { Count: > 0 } paths)
                {
                    ShapePainter.Draw(canvas, paths, bounds, context);
                }

                break;
            case "text":
                if (element.Text is { } text)
                {
                    TextPainter.Draw(canvas, text, bounds, context, shadow: null);
                }

                break;
            case "image":
                ImagePainter.DrawPicture(canvas, element, bounds, context);
                break;
            case "pdfPage":
                ImagePainter.DrawPdfPage(canvas, element, bounds, context);
                break;
            case "table":
                if (element.Table is { } table)
                {
                    TablePainter.Draw(canvas, table, bounds, context);
                }

                break;
            case "chart":
                if (element.Chart is { } chart)
                {
                    ChartPainter.Draw(canvas, chart, bounds, context);
                }

                break;
            case "math":
                if (element.Math is { } math)
                {
                    MathPainter.Draw(canvas, math, bounds, context);
                }

                break;
            case "placeholder":
                ImagePainter.DrawUnsupported(canvas, element, bounds, context);
                break;
        }
    }

    private sealed class ElementLayer(SKPaint paint, SKImageFilter? filter) : IDisposable
    {
        public SKPaint Paint { get; } = paint;

        public void Dispose()
        {
            Paint.Dispose();
            filter?.Dispose();
        }
    }
}

/// <summary>
/// Template preview images, held as bytes decoded from base64 and looked up by asset id
/// without regard to case.
/// </summary>
public sealed class TemplatePreviewAssets : ISlideAssetSource
{
    private readonly Dictionary<string, byte[]> _bytes;

    public TemplatePreviewAssets(IEnumerable<AssetBytes> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        _bytes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            if (asset.AssetId.Length == 0)
            {
                continue;
            }

            try
            {
                // Later assets with the same id, ignoring case, replace earlier ones.
                _bytes[asset.AssetId] = Convert.FromBase64String(asset.Bytes);
            }
            catch (FormatException)
            {
                // An asset without bytes draws as its placeholder, as for any document.
            }
        }
    }

    public byte[]? GetAssetBytes(string assetId) => _bytes.GetValueOrDefault(assetId);
}
