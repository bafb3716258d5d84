using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>Picture objects and the surface's own Pictures array.</summary>
internal static class ImagePainter
{
    /// <summary>
    /// The default path uses trilinear sampling, so heavy downscales blend between mipmap levels.
    /// </summary>
    private static readonly SKSamplingOptions Sampling =
        new(SKFilterMode.Linear, SKMipmapMode.Linear);

    /// <summary>Proxies get no mipmaps: continuous downscaling stays bilinear, never trilinear.</summary>
    private static readonly SKSamplingOptions ProxySampling =
        new(SKFilterMode.Linear, SKMipmapMode.None);

    /// <summary>Pixel-true mode enlarging a decoded image: a Catmull-Rom cubic resampler.</summary>
    private static readonly SKSamplingOptions UpscaleSampling =
        new(SKCubicResampler.CatmullRom);

    /// <summary>Nearest-neighbour: the mode for an image safe-painted at its draw-time size.</summary>
    private static readonly SKSamplingOptions PixelSampling =
        new(SKFilterMode.Nearest, SKMipmapMode.None);

    /// <summary>Blip effects, composed into one filter: grayscl desaturates with BT709
    /// luminance weights; biLevel additionally thresholds each colour channel at 50%,
    /// keeping alpha.</summary>
    private static SKColorFilter? EffectFilter(IReadOnlyList<string> effects)
    {
        var gray = effects.Contains("grayscl") || effects.Contains("biLevel");
        if (!gray)
        {
            return null;
        }

        SKColorFilter saturation = SKColorFilter.CreateColorMatrix(
            [
                0.2125f, 0.7154f, 0.0721f, 0, 0,
                0.2125f, 0.7154f, 0.0721f, 0, 0,
                0.2125f, 0.7154f, 0.0721f, 0, 0,
                0, 0, 0, 1, 0,
            ]);
        if (!effects.Contains("biLevel"))
        {
            return saturation;
        }

        var table = new byte[256];
        var black = new byte[256];
        for (var i = 0; i < 256; i++)
        {
            table[i] = (byte)i;
            black[i] = i < 128 ? (byte)0 : (byte)255;
        }
        using SKColorFilter threshold = SKColorFilter.CreateTable(table, black, black, black);
        // Compose applies the inner filter (saturation) first and the threshold second, so the
        // threshold sees the luminance gray rather than the original colour.
        SKColorFilter composed = SKColorFilter.CreateCompose(threshold, saturation);
        saturation.Dispose();
        return composed;
    }

    /// <summary>Draws a decoded picture into its frame: the crops expand the frame symmetrically
    /// (negative values still reveal more), fit contains or covers, opacity and blip effects
    /// apply. On a pixel grid an exact device cell paints pixel-true, and an enlarging
    /// placement upsamples cubically.</summary>
    public static void DrawBitmap(
        SKCanvas canvas,
        SKImage image,
        SKRect bounds,
        ImageCrop crop,
        double opacity,
        IReadOnlyList<string> effects,
        bool isProxy = false,
        string? fit = null,
        RenderContext? context = null,
        (int Width, int Height)? natural = null)
    {
        SKRect dest = Destination(bounds, crop, fit, natural ?? (image.Width, image.Height));

        // Integer device cell for a device-resolution fit: non-null exactly when a grid paint
        // may draw pixel-true with Nearest sampling.
        PixelCell? cell = context is null ? null : GridCell(canvas, dest, context);

        // RestoreToCount in finally undoes the clips and the matrix reset, even on the early
        // return.
        int saved = canvas.Save();
        try
        {
            using SKColorFilter? filter = EffectFilter(effects);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White.WithAlpha(
                    (byte)(Math.Clamp(opacity, 0, 1) * 255 + 0.5)),
                ColorFilter = filter,
            };

            // The device cell has exactly the image's width and height: this paints pixel-true.
            if (cell is { } c && c.Width == image.Width && c.Height == image.Height)
            {
                // Here clipping happens after ResetMatrix, so the clip is the integer cell in
                // device pixels. In the other branch the frame is clipped under the current
                // transform first, and the matrix is reset only afterwards.
                if (SameRect(dest, bounds))
                {
                    // The fit destination IS the frame: clip to the pixel cell only, so no
                    // edge pixel blends with the background.
                    canvas.ResetMatrix();
                    canvas.ClipRect(
                        SKRect.Create(c.Left, c.Top, c.Width, c.Height),
                        SKClipOperation.Intersect);
                }
                else
                {
                    // Non-identity fit: draw only where the frame intersects, on the device
                    // pixel grid.
                    canvas.ClipRect(bounds, SKClipOperation.Intersect, antialias: true);
                    canvas.ResetMatrix();
                }
                // After ResetMatrix, c.Left and c.Top are device coordinates, and the image maps
                // one texel to one device pixel.
                canvas.DrawImage(image, c.Left, c.Top, PixelSampling, paint);
                return;
            }

            canvas.ClipRect(bounds, SKClipOperation.Intersect, antialias: true);

            // Placement fallback: a placement that is not an exact integer cell scales the
            // whole image into the destination.
            canvas.DrawImage(
                image,
                new SKRect(0, 0, image.Width, image.Height),
                dest,
                SamplingFor(canvas, image, dest, isProxy, context),
                paint);
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
    }

    /// <summary>Where the visible portion of the image lands: the frame grows symmetrically by
    /// the crop fractions (negative ones shrink it, revealing more), and fit=contain/cover
    /// resizes the result around the frame's centre so contain stays letterboxed and cover fills.</summary>
    internal static SKRect Destination(SKRect bounds, ImageCrop crop, string? fit, (int Width, int Height) natural)
    {
        // Keep the kept fraction at 0.001 or more, so crops that add up to 1 or more never divide
        // by zero. For example, left 0.25 and right 0.25 give keepX 0.5, so a 100-wide frame
        // yields a 200-wide destination starting 50 left of the frame.
        double keepX = Math.Max(0.001, 1 - crop.Left - crop.Right);
        double keepY = Math.Max(0.001, 1 - crop.Top - crop.Bottom);
        float left = bounds.Left - (float)(crop.Left * bounds.Width / keepX);
        float top = bounds.Top - (float)(crop.Top * bounds.Height / keepY);
        var dest = new SKRect(
            left, top,
            left + (float)(bounds.Width / keepX),
            top + (float)(bounds.Height / keepY));

        var fits = fit is "contain" or "cover";
        // Fit resizes only an uncropped picture with positive frame and natural sizes. Otherwise
        // the crop-expanded rectangle stands.
        if (crop == default && fits && bounds.Width > 0 && bounds.Height > 0 &&
            natural.Width > 0 && natural.Height > 0)
        {
            float scale = bounds.Width / natural.Width;
            float scaleY = bounds.Height / natural.Height;
            // Contain takes the smaller scale and cover the larger. For example, a 200x100 frame
            // with a 400x100 image gives scales 0.5 and 1: contain yields 200x50 and cover yields
            // 400x100, both centred on the frame.
            scale = fit == "contain" ? Math.Min(scale, scaleY) : Math.Max(scale, scaleY);
            float w = natural.Width * scale;
            float h = natural.Height * scale;
            dest = new SKRect(
                bounds.MidX - (w / 2), bounds.MidY - (h / 2),
                bounds.MidX + (w / 2), bounds.MidY + (h / 2));
        }
        return dest;
    }

    /// <summary>The integer device cell a device-resolution fit covers, or null where the
    /// current transform isn't a positive axis-aligned scale plus translation.</summary>
    internal static PixelCell? GridCell(SKCanvas canvas, SKRect destination, RenderContext context)
    {
        if (!context.PixelGrid)
        {
            return null;
        }
        SKMatrix total = canvas.TotalMatrix;
        // Only a pure positive scale plus translation maps the destination to an axis-aligned
        // device rectangle that CellOf can round.
        if (total.SkewX != 0 || total.SkewY != 0 ||
            total.Persp0 != 0 || total.Persp1 != 0 || total.Persp2 != 1 ||
            total.ScaleX <= 0 || total.ScaleY <= 0)
        {
            return null;
        }
        return CellOf(destination, total.ScaleX, total.ScaleY, total.TransX, total.TransY);
    }

    /// <summary>The device cell a destination maps to under axis scales + translation in double
    /// precision: rounded size and origin, bounded size and offset.</summary>
    internal static PixelCell? CellOf(SKRect destination, double scaleX, double scaleY, double moveX, double moveY)
    {
        double width = destination.Width * scaleX;
        double height = destination.Height * scaleY;
        double left = destination.Left * scaleX + moveX;
        double top = destination.Top * scaleY + moveY;
        const double MaxSide = 1 << 20;
        // Beyond 2^24 a float no longer holds every integer, so a device origin there could not
        // land on an exact pixel.
        const double MaxOffset = 1 << 24; // float's exact-integer bound
        if (!double.IsFinite(width) || !double.IsFinite(height) ||
            !double.IsFinite(left) || !double.IsFinite(top) ||
            width > MaxSide || height > MaxSide ||
            Math.Abs(left) > MaxOffset || Math.Abs(top) > MaxOffset)
        {
            return null;
        }
        var cell = new PixelCell(
            (int)Math.Round(left), (int)Math.Round(top),
            (int)Math.Round(width), (int)Math.Round(height));
        // A destination that rounds to less than one device pixel wide or high has no cell.
        return cell.Width < 1 || cell.Height < 1 ? null : cell;
    }

    private static bool SameRect(SKRect a, SKRect b, float tolerance = 0.01f) =>
        Math.Abs(a.Left - b.Left) < tolerance && Math.Abs(a.Top - b.Top) < tolerance &&
            Math.Abs(a.Right - b.Right) < tolerance && Math.Abs(a.Bottom - b.Bottom) < tolerance;

    private static SKSamplingOptions SamplingFor(SKCanvas canvas, SKImage image, SKRect destination, bool isProxy, RenderContext? context)
    {
        // Pixel-true enlarging: on a pixel grid an image drawn at or above its own size
        // uses a cubic resampler instead of bilinear blur; everything else keeps Linear.
        if (context is { PixelGrid: true })
        {
            SKMatrix total = canvas.TotalMatrix;
            // Each axis scale is the length of a matrix column, so it includes skew. For example,
            // a 50-wide destination under scale 2 measures 100 device pixels, and a 100-wide image
            // then counts as enlarged.
            double sx = destination.Width * Math.Sqrt((double)(total.ScaleX * total.ScaleX + total.SkewY * total.SkewY));
            double sy = destination.Height * Math.Sqrt((double)(total.SkewX * total.SkewX + total.ScaleY * total.ScaleY));
            // Cubic sampling is used only when the image is enlarged on both axes. Any downscale
            // keeps Linear, with or without mipmaps depending on proxy.
            if (image.Width <= sx && image.Height <= sy)
            {
                return UpscaleSampling;
            }
        }
        return isProxy ? ProxySampling : Sampling;
    }

    /// <summary>Leases a decoded picture, on the pixel-true path when the paint context
    /// carries a pixel grid and the placement covers an exact device cell; otherwise a
    /// decode sized for the frame.</summary>
    internal static SharedImage? LeasePicture(
        SKCanvas canvas, string assetId, SKRect bounds, ImageCrop crop, string? fit,
        RenderContext context, out (int Width, int Height)? natural)
    {
        natural = null;
        // natural is set even when the grid lease fails, so DrawBitmap fits with the asset's real
        // size rather than the decoded size.
        if (context.PixelGrid &&
            context.Images.NaturalSize(assetId, context.Assets) is (int nw, int nh) asset)
        {
            natural = asset;
            SharedImage? viaGrid = LeaseOnGrid(canvas, assetId, bounds, crop, fit, context, asset);
            if (viaGrid is not null)
            {
                return viaGrid;
            }
        }
        // The fit-sized decode asks for the crop-expanded frame in device pixels, the same size
        // Destination yields when there is no fit.
        double keepX = Math.Max(0.001, 1 - crop.Left - crop.Right);
        double keepY = Math.Max(0.001, 1 - crop.Top - crop.Bottom);
        SharedImage? shared = context.Images.LeaseFor(
            assetId, context.Assets, bounds.Width * context.Scale / keepX, bounds.Height * context.Scale / keepY);

        // Without a natural size up front, retry the grid path with the size known after
        // the fit decode, releasing the fit lease when that succeeds.
        if (natural is null && shared is not null && context.PixelGrid &&
            context.Images.KnownSize(assetId) is (int kw, int kh) known)
        {
            natural = known;
            SharedImage? viaGrid = LeaseOnGrid(canvas, assetId, bounds, crop, fit, context, known);
            if (viaGrid is not null)
            {
                // The fit lease is released only when the grid lease replaces it. Otherwise the
                // single lease returned is owned and disposed by the caller.
                shared.Dispose();
                return viaGrid;
            }
        }
        return shared;
    }

    /// <summary>The exact-dims lease for a grid placement, or <c>null</c> when the placement
    /// is not grid-covered.</summary>
    private static SharedImage? LeaseOnGrid(
        SKCanvas canvas, string assetId, SKRect bounds, ImageCrop crop, string? fit,
        RenderContext context, (int Width, int Height) size)
    {
        SKRect dest = Destination(bounds, crop, fit, size);
        if (GridCell(canvas, dest, context) is not PixelCell cell)
        {
            return null;
        }
        // When the device cell differs from the natural size, ask for a decode at exactly the
        // cell's size, so the draw later meets the pixel-true test in DrawBitmap.
        return cell.Width != size.Width || cell.Height != size.Height
            ? context.Images.LeaseExact(assetId, context.Assets, cell.Width, cell.Height)
            : context.Images.Lease(assetId, context.Assets);
    }

    public static void DrawPicture(SKCanvas canvas, DisplayElement element, SKRect bounds, RenderContext context)
    {
        DisplayImage? image = element.Image;
        if (image is null)
        {
            DrawPlaceholder(canvas, context, ElementTitle(element, "Image unavailable"), bounds);
            return;
        }

        var crop = new ImageCrop(image.CropLeft, image.CropTop, image.CropRight, image.CropBottom);
        SharedImage? decoded = LeasePicture(
            canvas, image.AssetId, bounds, crop, image.Fit, context, out (int Width, int Height)? natural);
        try
        {
            if (decoded is null)
            {
                DrawPlaceholder(canvas, context, ElementTitle(element, "Image unavailable"), bounds);
                return;
            }

            using SKPath? clip = element.Paths is { Count: > 0 } paths
                ? ShapePainter.Union(paths)
                : null;

            int saved = canvas.Save();
            try
            {
                // The shape clip intersects before DrawBitmap adds its frame clip, so the picture
                // shows only inside both.
                if (clip is not null)
                {
                    canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
                }
                DrawBitmap(
                    canvas, decoded.Image, bounds, crop, image.Opacity, image.Effects,
                    decoded.IsProxy, image.Fit, context, natural);
            }
            finally
            {
                canvas.RestoreToCount(saved);
            }
        }
        finally
        {
            // The lease stays alive until the draw is finished and is released even when a
            // placeholder is drawn or the draw throws.
            decoded?.Dispose();
        }
    }

    /// <summary>Renders one page of a linked PDF into its frame, sized in device pixels.</summary>
    public static void DrawPdfPage(SKCanvas canvas, DisplayElement element, SKRect bounds, RenderContext context)
    {
        DisplayPdfPage? pdf = element.PdfPage;
        if (pdf is null || context.Pdf is null)
        {
            DrawPlaceholder(canvas, context, ElementTitle(element, "PDF page"), bounds);
            return;
        }
        // Size the raster in device pixels: the exact grid cell where there is one, else the
        // frame scaled by the context's scale and rounded up.
        PixelCell? exact = GridCell(canvas, bounds, context);
        // Without a grid cell, round up and keep at least one pixel, so a sub-pixel frame still
        // gets a raster.
        int pixelWidth = exact?.Width ?? Math.Max(1, (int)Math.Ceiling(bounds.Width * context.Scale));
        int pixelHeight = exact?.Height ?? Math.Max(1, (int)Math.Ceiling(bounds.Height * context.Scale));
        using SKImage? image = context.Pdf.RenderPage(pdf.AssetId, pdf.PageIndex, pdf.CropBox, pixelWidth, pixelHeight);
        if (image is null)
        {
            DrawPlaceholder(canvas, context, ElementTitle(element, "PDF page"), bounds);
            return;
        }
        // dest is the whole frame, with no crop.
        DrawBitmap(canvas, image, bounds, default, 1, Array.Empty<string>(), false, null, context);
    }

    /// <summary>Paints an OLE object or embedded video: the fallback image if one exists, else a
    /// labelled placeholder.</summary>
    public static void DrawUnsupported(SKCanvas canvas, DisplayElement element, SKRect bounds, RenderContext context)
    {
        if (!string.IsNullOrEmpty(element.FallbackAssetId))
        {
            SharedImage? decoded = LeasePicture(
                canvas, element.FallbackAssetId, bounds, default, null, context, out (int Width, int Height)? natural);
            try
            {
                if (decoded is not null)
                {
                    DrawBitmap(canvas, decoded.Image, bounds, default, 1, Array.Empty<string>(), decoded.IsProxy, null, context, natural);
                    return;
                }
            }
            finally
            {
                decoded?.Dispose();
            }
        }
        // A non-empty label takes precedence over the element's name and over the generic title.
        DrawPlaceholder(canvas, context, string.IsNullOrEmpty(element.Label) ? ElementTitle(element, "Unsupported object") : element.Label, bounds);
    }

    public static void DrawPlaceholder(SKCanvas canvas, RenderContext context, string title, SKRect rect)
    {
        using (var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(242, 242, 242) })
        {
            canvas.DrawRect(rect, fill);
        }
        using (var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = new SKColor(128, 128, 128) })
        {
            canvas.DrawRect(rect, border);
        }

        // The text box is inset 4 units on each side and is skipped when nothing remains of it.
        var inner = new SKRect(rect.Left + 4, rect.Top + 4, rect.Right - 4, rect.Bottom - 4);
        if (inner.Width > 0 && inner.Height > 0)
        {
            // The text size follows the rect height, a quarter of it clamped to 6..18. For
            // example, a height of 40 gives 10 and a height of 200 gives 18.
            TextPainter.DrawString(canvas, context, title, Math.Min(18, Math.Max(6, rect.Height / 4)), ColorMath.ToSkia("202124", 1), inner, "Helvetica Neue", "left");
        }
    }

    private static string ElementTitle(DisplayElement element, string fallback) =>
        string.IsNullOrEmpty(element.Name) ? fallback : element.Name;
}
