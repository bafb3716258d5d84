/*
 * Draws a text frame by taking the insets off its box, turning the canvas for vertical text,
 * laying the text out through TextLayoutEngine and placing each line by its column and the
 * vertical alignment. Each fragment goes to DrawRun, which splits the text into font segments.
 * DrawSegment then draws each segment at HarfBuzz glyph positions when the font can be shaped, or
 * at the font's own advances otherwise, adding tracking once per cluster. A ShadowInk, when given,
 * overrides every fragment's colour and sets its mask filter on the shared paint.
 */
using System.Globalization;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>Draws a text frame's laid-out lines into a box, in its own design space.</summary>
internal static class TextPainter
{
    public static void Draw(SKCanvas canvas, DisplayText text, SKRect bounds, RenderContext context,
        ShadowInk? shadow = null)
    {
        var insets = text.Insets;
        var inner = new SKRect(bounds.Left + (float)insets.Left, bounds.Top + (float)insets.Top,
            bounds.Right - (float)insets.Right, bounds.Bottom - (float)insets.Bottom);
        // Insets that meet or cross leave no room, so nothing is drawn and the canvas state is
        // left untouched.
        if (inner.Width <= 0 || inner.Height <= 0)
        {
            return;
        }

        // RestoreToCount in the finally block undoes the clip and the rotation even when layout
        // throws.
        var state = canvas.Save();
        try
        {
            // A shadow pass draws without a clip; a normal pass clips to the outer bounds, not to
            // inner, so insets alone never cut glyphs.
            if (shadow is null)
            {
                canvas.ClipRect(bounds, SKClipOperation.Intersect, true);
            }
            // Turns about the box centre and swaps the sides, so an inner 100 wide by 40 tall
            // becomes (-20,-50)–(20,50) and lines are laid out 40 wide.
            if (text.Vertical is "vert" or "vert270")
            {
                canvas.Translate(bounds.MidX, bounds.MidY);
                canvas.RotateDegrees(text.Vertical == "vert" ? 90f : -90f);
                inner = new SKRect(-inner.Height / 2f, -inner.Width / 2f, inner.Height / 2f, inner.Width / 2f);
            }

            var layout = TextLayoutEngine.Layout(text, inner.Width, inner.Height, context.TextStyles);
            DrawLayout(canvas, layout, text.VerticalAlignment, inner, shadow);
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }

    /// <summary>Draws a single run of text in one paragraph into the box, without insets.</summary>
    public static void DrawString(SKCanvas canvas, RenderContext context, string text, double size,
        SKColor color, SKRect rect, string family = "Helvetica Neue",
        string alignment = "left")
    {
        // Moving the origin to the rect's corner lets Draw get a box at (0,0) with the rect's
        // size.
        var save = canvas.Save();
        canvas.Translate(rect.Left, rect.Top);
        Draw(canvas, new DisplayText { Insets = new InsetsValue { Left = 0.0, Top = 0.0, Right = 0.0, Bottom = 0.0 },
            Paragraphs = [new DisplayParagraph
            {
                Alignment = alignment,
                Runs = [new DisplayRun
                {
                    Text = text,
                    FontFamily = family,
                    FontSize = size,
                    Color = new ColorValue
                    {
                        Hex = FormattableString.Invariant($"{color.Red:X2}{color.Green:X2}{color.Blue:X2}"),
                        Opacity = color.Alpha / 255.0,
                    },
                }]
            }]
        }, new SKRect(0, 0, rect.Width, rect.Height), context);
        canvas.RestoreToCount(save);
    }

    /// <summary>Places the laid-out lines, shifted to their block's position.</summary>
    static void DrawLayout(SKCanvas canvas, TextLayoutResult layout, string? verticalAlignment, SKRect rect,
        ShadowInk? shadow)
    {
        // One paint serves every fragment; DrawFragment resets its colour for each one.
        using var paint = new SKPaint { IsAntialias = true };
        paint.MaskFilter = shadow?.Mask;
        foreach (var line in layout.Lines)
        {
            // Each column is aligned by its own used height: middle in a 200-high rect with 120
            // used gives an offset of 40, and overflow is held at 0.
            var used = layout.UsedHeight[line.Column];
            var offset = verticalAlignment is "middle" or "center"
                ? Math.Max(0.0, (rect.Height - used) / 2.0)
                : verticalAlignment == "bottom"
                    ? Math.Max(0.0, rect.Height - used)
                    : 0.0;
            // With column width 150 and spacing 20, column 2 starts 340 from the left.
            var left = rect.Left + line.Column * (layout.ColumnWidth + layout.ColumnSpacing);
            var baseline = rect.Top + offset + line.Top + line.Baseline;

            foreach (var fragment in line.Fragments)
            {
                DrawFragment(canvas, paint, fragment, (float)(left + fragment.X), (float)baseline, shadow);
            }
        }
    }

    static void DrawFragment(SKCanvas canvas, SKPaint paint, TextFragment fragment, float x, float baseline,
        ShadowInk? shadow)
    {
        var style = fragment.Style;
        // Raise is subtracted because y grows downward, so a positive raise lifts the text.
        var y = baseline - (float)style.Raise;
        paint.Color = shadow?.Color ?? style.Color;
        // Whitespace-only fragments draw no glyphs but can still get an underline across their
        // width.
        if (fragment.Text.Trim().Length > 0)
        {
            DrawRun(canvas, paint, fragment.Text, style, fragment.RightToLeft, x, y);
        }
        if (style.Underline)
        {
            var thickness = style.Font.UnderlineThickness;
            paint.Style = SKPaintStyle.Fill;
            // The underline bar is centred on the font's underline position below the raised
            // baseline.
            canvas.DrawRect(x, y + style.Font.UnderlinePosition - thickness / 2f, (float)fragment.Width,
                thickness, paint);
        }
    }

    /// <summary>Draws one run's worth of text, each script at its own size, aligned cluster by cluster.</summary>
    public static void DrawRun(SKCanvas canvas, SKPaint paint, string text, TextRunStyle style,
        bool rightToLeft, float x, float y)
    {
        var segments = style.Font.Segment(text);
        // Spaced tracking turns letter ligatures off.
        var ligatures = style.Kern == 0;
        var pen = x;
        for (var index = 0; index < segments.Count; index++)
        {
            // Right-to-left text takes its segments in reverse, so the pen, moving rightward,
            // meets the last logical segment first.
            var (segment, font) = rightToLeft ? segments[segments.Count - 1 - index] : segments[index];
            // Joined letters get no tracking and keep their ligatures, so the joins stay intact.
            var cursive = TextShaper.IsCursive(segment);
            var width = DrawSegment(canvas, paint, segment, font, cursive ? 0f : (float)style.Kern,
                rightToLeft, ligatures || cursive, pen, y);
            pen += width;
        }
    }

    /// <summary>Draws a segment shaped when its font carries a shaper — so marks stack and scripts join —
    /// and at the font's own advances otherwise; spaced tracking takes whichever route, cluster by cluster.</summary>
    static float DrawSegment(SKCanvas canvas, SKPaint paint, string text, FontStyleResources font,
        float tracking, bool rightToLeft, bool ligatures, float x, float y)
    {
        var shaped = font.Shape(text, rightToLeft, ligatures);
        if (shaped is null)
        {
            // Without tracking, one draw call is enough and the width is the font's measure of the
            // whole string.
            if (tracking == 0)
            {
                canvas.DrawText(text, x, y, SKTextAlign.Left, font.Font, paint);
                return font.Font.MeasureText(text);
            }

            var cursor = x;
            // Tracking follows each grapheme cluster, including the last one, so the returned
            // width includes a trailing gap.
            var clusters = StringInfo.GetTextElementEnumerator(text);
            while (clusters.MoveNext())
            {
                var cluster = (string)clusters.Current;
                canvas.DrawText(cluster, cursor, y, SKTextAlign.Left, font.Font, paint);
                cursor += font.Font.MeasureText(cluster) + tracking;
            }
            return cursor - x;
        }

        var glyphs = shaped.Glyphs.Length;
        // Converts font units to pixels: at size 24 with 2048 units per em, an advance of 1024
        // becomes 12.
        var scale = (float)(font.Size / shaped.UnitsPerEm);
        var positions = new SKPoint[glyphs];
        var pen = 0f;
        for (var glyph = 0; glyph < glyphs; glyph++)
        {
            positions[glyph] = new SKPoint(x + pen + shaped.XOffsets[glyph] * scale,
                y - shaped.YOffsets[glyph] * scale);
            pen += shaped.Advances[glyph] * scale;
            // Tracking is added only after the last glyph of a cluster, so marks stacked within a
            // cluster keep their places; this matches ShapedText.ClusterCount, which measurement
            // uses.
            if (glyph + 1 == glyphs || shaped.Clusters[glyph + 1] != shaped.Clusters[glyph])
            {
                pen += tracking;
            }
        }

        using var builder = new SKTextBlobBuilder();
        // The positions are already absolute, which is why the blob is drawn at (0,0).
        builder.AddPositionedRun(shaped.Glyphs, font.Font, positions);
        using var blob = builder.Build();
        if (blob is not null)
        {
            canvas.DrawText(blob, 0, 0, paint);
        }
        // The width is the sum of scaled advances plus tracking; glyph offsets don't add to it.
        return pen;
    }
}
