/*
 * Fills a path according to a fill description: nothing, a solid color, a linear or radial
 * gradient, a dotted or hatched pattern, or a picture. Paint dispatches on the fill kind. Pattern
 * and picture fills save the canvas, clip to the path, draw over the whole bounds, and restore the
 * saved state even if drawing throws. Gradients are laid out against the given bounds rather than
 * the path's own extent.
 */
using System.Globalization;
using SkiaSharp;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering;

internal static class FillPainter
{
    public static void Paint(SKCanvas canvas, SKPath path, DisplayFill fill, SKRect bounds, RenderContext context)
    {
        switch (fill.Kind)
        {
            case "none":
                return;
            case "linear":
            case "radial":
                Gradient(canvas, path, fill, bounds);
                return;
            case "pattern":
                Pattern(canvas, path, fill, bounds);
                return;
            case "image":
                Picture(canvas, path, fill, bounds, context);
                return;
            // Any other kind, solid included, paints the fill color; a fill without a color draws
            // nothing.
            default:
                if (fill.Color is { } color)
                {
                    using SKPaint paint = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = ColorMath.ToSkia(color) };
                    canvas.DrawPath(path, paint);
                }
                break;
        }
    }

    private static void Gradient(SKCanvas canvas, SKPath path, DisplayFill fill, SKRect bounds)
    {
        // Stops are sorted by position; no stops paint nothing, and a single stop paints a plain
        // color.
        var stops = fill.Stops.OrderBy(stop => stop.Position).ToList();
        if (stops.Count == 0)
            return;

        using SKPaint paint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
        if (stops.Count == 1)
        {
            paint.Color = ColorMath.ToSkia(stops[0].Color);
            canvas.DrawPath(path, paint);
            return;
        }

        SKColor[] colors = stops.Select(stop => ColorMath.ToSkia(stop.Color)).ToArray();
        // Positions outside 0..1 are clamped into it.
        float[] positions = stops.Select(stop => (float)Math.Clamp(stop.Position, 0, 1)).ToArray();
        using SKShader shader = fill.Kind == "radial"
            ? RadialShader(colors, positions, bounds)
            : LinearShader(colors, positions, fill.Angle, bounds);
        paint.Shader = shader;
        canvas.DrawPath(path, paint);
    }

    private static SKShader RadialShader(SKColor[] colors, float[] positions, SKRect bounds)
    {
        float rx = Math.Max(0.001f, bounds.Width / 2f);
        float ry = Math.Max(0.001f, bounds.Height / 2f);
        // A unit-radius gradient at the origin is scaled by the half-width and half-height and
        // moved to the center, so it becomes an ellipse touching the bounds' edges; the 0.001
        // floor keeps the matrix from collapsing on a zero-size side.
        SKMatrix matrix = SKMatrix.CreateScaleTranslation(rx, ry, bounds.MidX, bounds.MidY);
        return SKShader.CreateRadialGradient(SKPoint.Empty, 1f, colors, positions, SKShaderTileMode.Clamp, matrix);
    }

    private static SKShader LinearShader(SKColor[] colors, float[] positions, double angleDegrees, SKRect bounds)
    {
        // The angle is measured on screen with +x to the right and +y down.
        double angle = angleDegrees * Math.PI / 180;
        float cosine = (float)Math.Cos(angle), sine = (float)Math.Sin(angle);
        // half is half the bounds' extent along the gradient direction, so the gradient spans the
        // box: at 0 degrees on a 200-wide box it runs from the left edge to the right edge, at 90
        // degrees from top to bottom.
        float half = (Math.Abs(bounds.Width * cosine) + Math.Abs(bounds.Height * sine)) / 2f;
        var start = new SKPoint(bounds.MidX - cosine * half, bounds.MidY - sine * half);
        var end = new SKPoint(bounds.MidX + cosine * half, bounds.MidY + sine * half);
        return SKShader.CreateLinearGradient(start, end, colors, positions, SKShaderTileMode.Clamp);
    }

    private static void Pattern(SKCanvas canvas, SKPath path, DisplayFill fill, SKRect bounds)
    {
        int state = canvas.Save();
        try
        {
            canvas.ClipPath(path, antialias: true);
            using SKPaint background = new() { Style = SKPaintStyle.Fill, Color = fill.BackgroundColor is { } bg ? ColorMath.ToSkia(bg) : SKColors.White };
            // The background covers the whole bounds, cut to the path by the clip, and is white
            // when no background color is given.
            canvas.DrawRect(bounds, background);
            SKColor foreground = fill.Foreground is { } fg ? ColorMath.ToSkia(fg) : SKColors.Black;
            // A missing pattern name falls back to pct5.
            string kind = fill.Pattern ?? "pct5";
            // Cells are at least 6 units and grow by one unit per 512 units of the longer side
            // past 3072.
            float cell = Math.Max(6f, Math.Max(bounds.Width, bounds.Height) / 512f);
            if (kind.StartsWith("pct", StringComparison.Ordinal))
            {
                // pctN draws one dot per cell with a radius from the square root of N percent,
                // e.g. pct50 in a 6-unit cell gives about 2.12; an unparsable suffix counts as 5,
                // and the radius stays within 0.4..2.8.
                double percentage = double.TryParse(kind.AsSpan(3), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 5;
                float radius = (float)Math.Clamp(Math.Sqrt(percentage / 100) * cell / 2, 0.4, 2.8);
                using SKPaint dot = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = foreground };
                for (float y = bounds.Top; y <= bounds.Bottom; y += cell)
                {
                    // Each dot sits at the top-left corner of its cell rather than centered.
                    for (float x = bounds.Left; x <= bounds.Right; x += cell)
                        canvas.DrawOval(new SKRect(x, y, x + radius * 2, y + radius * 2), dot);
                }
            }
            else
            {
                using SKPaint stroke = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.75f, Color = foreground };
                // Names containing horz draw horizontal lines, else names containing vert draw
                // vertical ones; any other name draws 45-degree diagonals running down to the
                // right.
                bool horizontal = kind.Contains("horz", StringComparison.OrdinalIgnoreCase);
                bool vertical = kind.Contains("vert", StringComparison.OrdinalIgnoreCase);
                // Offsets start one height before the left edge so diagonals entering from the
                // left still reach the lower-left corner; lines outside the bounds are cut off by
                // the clip.
                for (float offset = -bounds.Height; offset <= bounds.Width + bounds.Height; offset += cell)
                {
                    if (horizontal)
                        canvas.DrawLine(bounds.Left, bounds.Top + offset, bounds.Right, bounds.Top + offset, stroke);
                    else if (vertical)
                        canvas.DrawLine(bounds.Left + offset, bounds.Top, bounds.Left + offset, bounds.Bottom, stroke);
                    else
                        canvas.DrawLine(bounds.Left + offset, bounds.Top, bounds.Left + offset + bounds.Height, bounds.Bottom, stroke);
                }
            }
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }

    private static void Picture(SKCanvas canvas, SKPath path, DisplayFill fill, SKRect bounds, RenderContext context)
    {
        // With no asset id the shape is left unfilled.
        if (string.IsNullOrEmpty(fill.AssetId))
            return;

        int state = canvas.Save();
        try
        {
            canvas.ClipPath(path, antialias: true);
            using SharedImage? shared = ImagePainter.LeasePicture(canvas, fill.AssetId, bounds, default, null, context, out (int Width, int Height)? size);
            if (shared is not null)
                ImagePainter.DrawBitmap(canvas, shared.Image, bounds, default, 1, [], shared.IsProxy, null, context, size);
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }
}
