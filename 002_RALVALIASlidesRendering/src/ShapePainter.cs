/*
 * Paints lists of display paths onto a Skia canvas: every path is parsed once, all fills are
 * drawn, and then all strokes, so strokes sit above every fill. The parsed paths are disposed in a
 * finally block. Helpers report whether every fill is an opaque solid colour, draw one-colour
 * silhouettes with an optional mask filter, and merge all parsed paths into one even-odd path.
 */
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;
namespace RALVALIA.Slides.Rendering;

internal static class ShapePainter
{
    public static void Draw(SKCanvas canvas, System.Collections.Generic.IReadOnlyList<DisplayPath> paths, SKRect bounds, RenderContext context)
    {
        // The list owns the parsed paths; both passes reuse them, and the finally block disposes
        // them even when painting throws.
        var parsed = new System.Collections.Generic.List<SKPath?>(paths.Count);
        try
        {
            foreach (var path in paths) parsed.Add(PathData.Parse(path.D));
            for (int i = 0; i < paths.Count; i++)
            {
                var sk = parsed[i];
                var path = paths[i];
                // Paths that fail to parse, are not filled, or have a fill kind of "none" are
                // skipped.
                if (sk is null || !path.Filled || path.Fill is null || path.Fill.Kind == "none") continue;
                FillPainter.Paint(canvas, sk, path.Fill, bounds, context);
            }
            for (int i = 0; i < paths.Count; i++)
            {
                var sk = parsed[i];
                var path = paths[i];
                if (sk is null || !path.Stroked || path.Stroke is null || path.Stroke.Width <= 0) continue;
                Stroke(canvas, sk, path.Stroke);
            }
        }
        finally
        {
            foreach (var path in parsed) path?.Dispose();
        }
    }

    /// <summary>
    /// Paths that are not filled do not count against the result, so an empty list gives true; a
    /// solid fill with no colour, or with opacity below 0.999, gives false.
    /// </summary>
    public static bool HasOpaqueSolidFills(System.Collections.Generic.IReadOnlyList<DisplayPath> paths) =>
        System.Linq.Enumerable.All(paths, path => !path.Filled || path.Fill is null || path.Fill.Kind == "none" ||
            (path.Fill.Kind == "solid" && path.Fill.Color is { Opacity: >= 0.999 }));

    /// <summary>
    /// A filled path is drawn only as a fill and is never stroked as well; the stroke is used only
    /// for unfilled paths. The method always returns true.
    /// </summary>
    public static bool DrawSilhouette(SKCanvas canvas, System.Collections.Generic.IReadOnlyList<DisplayPath> paths, SKColor color, SKMaskFilter? mask)
    {
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color, MaskFilter = mask };
        foreach (var path in paths)
        {
            using var sk = PathData.Parse(path.D);
            if (sk is null) continue;
            if (path.Filled && path.Fill is not null && path.Fill.Kind != "none")
            {
                canvas.DrawPath(sk, paint);
                continue;
            }
            if (path.Stroked && path.Stroke is not null && path.Stroke.Width > 0)
            {
                using var strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)path.Stroke.Width, Color = color, MaskFilter = mask };
                canvas.DrawPath(sk, strokePaint);
            }
        }
        return true;
    }
    /// <summary>
    /// Appends every path that parses into one even-odd path, or returns null when none parse.
    /// </summary>
    public static SKPath? Union(System.Collections.Generic.IReadOnlyList<DisplayPath> paths)
    {
        using var builder = new SKPathBuilder { FillType = SKPathFillType.EvenOdd };
        bool added = false;
        foreach (var path in paths)
        {
            using var sk = PathData.Parse(path.D);
            if (sk is null) continue;
            builder.AddPath(sk);
            added = true;
        }
        return added ? builder.Detach() : null;
    }

    private static void Stroke(SKCanvas canvas, SKPath path, DisplayStroke stroke)
    {
        // Unknown cap or join strings fall back to butt caps and miter joins.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)stroke.Width,
            Color = ColorMath.ToSkia(stroke.Color),
            StrokeMiter = 10,
            StrokeCap = stroke.Cap == "round" ? SKStrokeCap.Round : stroke.Cap == "square" ? SKStrokeCap.Square : SKStrokeCap.Butt,
            StrokeJoin = stroke.Join == "round" ? SKStrokeJoin.Round : stroke.Join == "bevel" ? SKStrokeJoin.Bevel : SKStrokeJoin.Miter
        };
        // Dash entries are multiples of the stroke width. An odd-length list is repeated once so
        // the intervals come in on/off pairs: [3,1,2] at width 2 becomes [6,2,4,6,2,4]. The 0.01
        // floor keeps zero entries from becoming zero-length intervals.
        using var effect = stroke.Dash.Count > 0
            ? SKPathEffect.CreateDash([.. System.Linq.Enumerable.Select(System.Linq.Enumerable.Concat(stroke.Dash, stroke.Dash.Count % 2 == 1 ? stroke.Dash : []), length => System.Math.Max(0.01f, (float)(length * stroke.Width)))], 0)
            : null;
        paint.PathEffect = effect;
        canvas.DrawPath(path, paint);
    }
}
