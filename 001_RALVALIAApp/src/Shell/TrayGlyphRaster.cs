using RALVALIA.Presentation.Status;
using SkiaSharp;

namespace RALVALIA.App.Shell;

/// <summary>
/// Rasterizes a <see cref="TrayGlyph"/> layout into the bitmap the notification
/// area uses: the mark, then the optional status shape and eye,
/// each drawn in the given ink into its cell on a transparent square bitmap.
/// At small heights the eye is drawn as a solid almond with a thin cleared slit.
/// </summary>
internal static class TrayGlyphRaster
{
    public static SKBitmap Render(StatusLightShape shape, bool eye, int size, SKColor ink)
    {
        // Premultiplied BGRA with a transparent clear is required because the eye's Clear blend
        // punches real holes into the alpha.
        var bitmap = new SKBitmap(size, size, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);
        // The layout is in unit coordinates (0–1); Pixels scales each cell by size. Example: X
        // 0.5, Right 0.75 at size 32 gives 16 to 24.
        var layout = TrayGlyph.Layout(shape, eye);
        DrawMark(canvas, Pixels(layout.Mark, size), ink);
        // Shape and eye cells are optional; a missing cell skips that part.
        if (layout.Shape is { } shapeRect)
        {
            DrawShape(canvas, shape, Pixels(shapeRect, size), ink);
        }

        if (layout.Eye is { } eyeRect)
        {
            DrawEye(canvas, Pixels(eyeRect, size), ink);
        }

        return bitmap;
    }

    static SKRect Pixels(UnitRect rect, int size) =>
        new((float)(rect.X * size), (float)(rect.Y * size),
            (float)(rect.Right * size), (float)(rect.Bottom * size));

    /// <summary>The mark's outline as SVG path data.</summary>
    const string MarkData =
        "M324 -3Q373 -3 407.5 -41.0Q442 -79 442 -136Q443 -171 429.0 -201.0Q415 -231 384.0 -263.5Q353 -296 303 -337Q239 -389 196.5 -433.5Q154 -478 134.5 -522.0Q115 -566 119 -618Q125 -695 175.0 -762.5Q225 -830 314.5 -872.0Q404 -914 528 -914Q633 -914 702.5 -887.5Q772 -861 807.0 -819.5Q842 -778 844 -732Q846 -682 821.0 -652.0Q796 -622 757 -622Q709 -622 677.0 -656.5Q645 -691 624 -781Q608 -843 581.0 -867.5Q554 -892 513 -892Q461 -892 427.5 -854.0Q394 -816 393 -752Q392 -712 407.0 -676.5Q422 -641 462.5 -599.5Q503 -558 578 -497Q639 -449 675.5 -408.5Q712 -368 726.5 -328.0Q741 -288 733 -239Q722 -164 666.0 -106.0Q610 -48 520.0 -14.5Q430 19 313 19Q202 19 130.0 -10.5Q58 -40 24.0 -87.5Q-10 -135 -10 -186Q-10 -230 11.5 -260.5Q33 -291 74 -291Q126 -291 155.5 -253.5Q185 -216 205 -129Q224 -60 251.5 -31.5Q279 -3 324 -3Z";

    /// <summary>The mark scaled to fit the box, centered in it, and filled even-odd with the ink.</summary>
    static void DrawMark(SKCanvas canvas, SKRect box, SKColor ink)
    {
        using var path = SKPath.ParseSvgPathData(MarkData);
        if (path is null)
        {
            return;
        }

        // Even-odd fill makes overlapping parts of the outline render as holes rather than solid.
        path.FillType = SKPathFillType.EvenOdd;
        var bounds = path.Bounds;
        // An empty or degenerate path is skipped to avoid dividing by zero.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Uniform scale by the tighter axis keeps the aspect ratio; the translation then centers
        // the path's own bounds on the box, whatever its origin.
        var scale = Math.Min(box.Width / bounds.Width, box.Height / bounds.Height);
        using var paint = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill };
        canvas.Save();
        canvas.Translate(box.MidX - bounds.MidX * scale, box.MidY - bounds.MidY * scale);
        canvas.Scale(scale);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>The status shape drawn inside its cell, with widths scaled to the cell.</summary>
    static void DrawShape(SKCanvas canvas, StatusLightShape shape, SKRect box, SKColor ink)
    {
        if (shape == StatusLightShape.Mark)
        {
            return;
        }

        // Widths derive from an eighth of the cell width, and the stroke never goes below one
        // pixel. Example: a 16 px cell gives unit 2 and stroke 3.
        var unit = box.Width / 8;
        var stroke = Math.Max(1, 1.5f * unit);
        const float hairline = 0.5f;
        var cx = box.MidX;
        var cy = box.MidY;
        using var fill = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill };
        using var line = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Stroke, StrokeWidth = stroke };
        switch (shape)
        {
            case StatusLightShape.FullDot:
                canvas.DrawOval(SKRect.Inflate(box, -hairline * unit, -hairline * unit), fill);
                break;
            case StatusLightShape.HalfDot:
                canvas.DrawCircle(cx, cy, box.Width / 4, fill);
                break;
            case StatusLightShape.Ring:
                // Insetting by half the stroke plus the hairline keeps the whole stroke inside the
                // cell.
                canvas.DrawOval(SKRect.Inflate(box, -(stroke / 2 + hairline * unit), -(stroke / 2 + hairline * unit)), line);
                break;
            case StatusLightShape.GappedRing:
                // Long arc, open at south: 300° counter-clockwise from 60°, round-capped.
                line.StrokeCap = SKStrokeCap.Round;
                var arcRadius = (box.Width / 2) - (stroke / 2) - (hairline * unit);
                canvas.DrawArc(new SKRect(cx - arcRadius, cy - arcRadius, cx + arcRadius, cy + arcRadius),
                    startAngle: 60, sweepAngle: -300, useCenter: false, line);
                break;
        }
    }

    /// <summary>
    /// The almond eye. Below nine raster pixels it is a solid almond with a thin
    /// cleared diagonal slit; otherwise a stroked almond with a center dot, a
    /// cleared diagonal band 2.4 times the stroke width, and a round-capped ink
    /// line drawn back along that band.
    /// </summary>
    static void DrawEye(SKCanvas canvas, SKRect box, SKColor ink)
    {
        // Below nine pixels a stroked outline would blur, so the fine form fills instead. Example:
        // an 8 px box uses the fine form with stroke 1.28.
        var fine = box.Height < 9;
        var stroke = Math.Max(1, box.Height * 0.16f);
        // The stroked form is inset by half its stroke so the outline stays inside the box; the
        // filled form uses the full box.
        var half = fine ? 0 : stroke / 2;
        var ex0 = box.Left + half;
        var ex1 = box.Right - half;
        var ey0 = box.Top + half;
        var ey1 = box.Bottom - half;
        var cy = box.MidY;
        var cx = box.MidX;
        using var path = new SKPathBuilder();
        path.MoveTo(ex0, cy);
        // A quadratic's peak reaches only half way to its control point, so the control point is
        // doubled to make the curve touch the top and bottom edges.
        path.QuadTo(cx, cy - 2 * (cy - ey0), ex1, cy);
        path.QuadTo(cx, cy + 2 * (ey1 - cy), ex0, cy);
        path.Close();
        using var glyph = path.Detach();

        // Corner endpoints, 12% of the width in from each side.
        var corner0 = new SKPoint(box.Left + box.Width * 0.12f, box.Top);
        var corner1 = new SKPoint(box.Right - box.Width * 0.12f, box.Bottom);
        if (fine)
        {
            // Solid almond with a thin cleared slit between the corners.
            using (var fill = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill })
            {
                canvas.DrawPath(glyph, fill);
            }

            using var merge = new SKPaint
            {
                IsAntialias = true,
                BlendMode = SKBlendMode.Clear,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.1f,
                StrokeCap = SKStrokeCap.Butt,
            };
            // Clear blend erases pixels already drawn instead of painting, which cuts the slit
            // through the filled almond.
            canvas.DrawLine(corner0, corner1, merge);
            return;
        }

        using var almond = new SKPaint
        {
            IsAntialias = true,
            Color = ink,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using var center = new SKPaint { IsAntialias = true, Color = ink, Style = SKPaintStyle.Fill };
        canvas.DrawPath(glyph, almond);
        canvas.DrawCircle(cx, cy, Math.Max(0.7f, box.Height * 0.2f), center);
        using var gap = new SKPaint
        {
            IsAntialias = true,
            BlendMode = SKBlendMode.Clear,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke * 2.4f,
            StrokeCap = SKStrokeCap.Butt,
        };
        // The cleared band is wider than the ink line drawn next, which leaves a transparent
        // margin on each side of it.
        canvas.DrawLine(corner0, corner1, gap);

        // The corner line redrawn in ink, round-capped, inside the cleared band.
        using var cornerLine = new SKPaint
        {
            IsAntialias = true,
            Color = ink,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = stroke,
            StrokeCap = SKStrokeCap.Round,
        };
        canvas.DrawLine(corner0, corner1, cornerLine);
    }
}
