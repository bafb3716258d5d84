/*
 * Draws a table into a rectangle in three passes: cell fills, then borders, then each cell's text
 * in cell-local coordinates. Row and column sizes are relative weights scaled to the bounds and
 * turned into cumulative grid-line coordinates, which cells (including spanning ones) index into.
 * A border shared by two neighbouring cells is drawn once, tracked by a set keyed on grid line and
 * span. Decimal-aligned paragraphs are switched to right alignment, and the right inset is widened
 * so the last separator sits at a tab position.
 */
using System.Linq;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

internal static class TablePainter
{
    public static void Draw(SKCanvas canvas, DisplayTable table, SKRect bounds, RenderContext context)
    {
        // With no row heights, the count is the furthest cell bottom. A cell at row 2 with RowSpan
        // 0 counts as span 1 and gives 3. With no cells, DefaultIfEmpty gives 0 and the method
        // returns.
        var rowCount = table.RowHeights.Count > 0 ? table.RowHeights.Count : table.Cells.Select(cell => cell.Row + Math.Max(1, cell.RowSpan)).DefaultIfEmpty().Max();
        var columnCount = table.ColumnWidths.Count > 0 ? table.ColumnWidths.Count : table.Cells.Select(cell => cell.Column + Math.Max(1, cell.ColumnSpan)).DefaultIfEmpty().Max();
        if (rowCount <= 0 || columnCount <= 0)
            return;

        // Given widths are used only when their count matches; otherwise every column gets weight
        // 1.
        var widths = table.ColumnWidths.Count == columnCount ? table.ColumnWidths : Enumerable.Repeat(1.0, columnCount).ToList();
        var heights = table.RowHeights.Count == rowCount ? table.RowHeights : Enumerable.Repeat(1.0, rowCount).ToList();
        // The sum is clamped to at least 1. With weights 0.2 and 0.3, each weight is divided by 1,
        // not 0.5, so the columns span half the bounds.
        var totalWidth = Math.Max(1.0, widths.Sum());
        var totalHeight = Math.Max(1.0, heights.Sum());
        // Weights 1 and 3 across a width of 200 give 50 and 150.
        var x = widths.Select(width => (float)(width / totalWidth * bounds.Width)).ToArray();
        var y = heights.Select(height => (float)(height / totalHeight * bounds.Height)).ToArray();
        // Each array has one more entry than there are tracks, so an exclusive end index such as
        // Column + span equal to columnCount is still valid. With the widths above, xs is Left,
        // Left+50, Left+200.
        var xs = new float[columnCount + 1]; var ys = new float[rowCount + 1];
        xs[0] = bounds.Left; ys[0] = bounds.Top;
        for (var i = 0; i < columnCount; i++) xs[i + 1] = xs[i] + x[i];
        for (var i = 0; i < rowCount; i++) ys[i + 1] = ys[i] + y[i];

        var cells = new List<PaintedCell>(table.Cells.Count);
        // Row-then-column order decides which fills paint over which. It also decides which cell
        // claims a shared border first.
        foreach (var cell in table.Cells.OrderBy(c => c.Row).ThenBy(c => c.Column)) {
            // Cells whose anchor lies outside the grid get no fill, border or text.
            if (cell.Row < 0 || cell.Row >= rowCount || cell.Column < 0 || cell.Column >= columnCount) continue;
            // Spans of zero or less count as 1, and spans running past the grid are cut at its
            // last line.
            var right = Math.Min(columnCount, cell.Column + Math.Max(1, cell.ColumnSpan));
            var bottom = Math.Min(rowCount, cell.Row + Math.Max(1, cell.RowSpan));
            var box = new SKRect(xs[cell.Column], ys[cell.Row], xs[right], ys[bottom]);
            cells.Add(new PaintedCell(cell, box, right, bottom));
            if (cell.Fill is { Kind: not "none" }) {
                using var path = PathData.Rectangle(box);
                FillPainter.Paint(canvas, path, cell.Fill, box, context);
            }
        }

        using var strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        var paintedEdges = new HashSet<StrokeKey>();
        var fallbackBorders = EdgeNames.Select(edge => new DisplayTableBorder { Edge = edge, Width = table.BorderWidth, Color = table.BorderColor }).ToArray();
        // All fills come before any border, so no fill can cover a border line.
        foreach (var item in cells)
            DrawCellBorders(canvas, item, (IEnumerable<DisplayTableBorder>?)item.Cell.Borders ?? fallbackBorders, xs, ys, strokePaint, paintedEdges);
        foreach (var item in cells) {
            // Text is laid out in a rectangle at the origin, so the canvas is moved to the cell's
            // corner and restored to the saved count afterwards.
            var saveCount = canvas.Save();
            canvas.Translate(item.Box.Left, item.Box.Top);
            TextPainter.Draw(canvas, DecimalText(item.Cell, item.Box, context), new SKRect(0, 0, item.Box.Width, item.Box.Height), context);
            canvas.RestoreToCount(saveCount);
        }
    }

    private static readonly string[] EdgeNames = ["left", "right", "top", "bottom"];

    private sealed record PaintedCell(DisplayTableCell Cell, SKRect Box, int Right, int Bottom);

    /// <summary>
    /// Draws each border definition as a line along one side of the cell. The line covers grid
    /// indices Start to End, or the cell's whole span when neither is set.
    /// </summary>
    private static void DrawCellBorders(SKCanvas canvas, PaintedCell item, IEnumerable<DisplayTableBorder> edges,
        float[] xs, float[] ys, SKPaint paint, HashSet<StrokeKey> paintedEdges)
    {
        foreach (var borderDefinition in edges) {
            var width = (float)borderDefinition.Width;
            // Zero, negative, NaN or infinite widths and unknown edge or dash names are skipped.
            if (width <= 0 || !float.IsFinite(width) || borderDefinition.Edge is not ("left" or "right" or "top" or "bottom") ||
                borderDefinition.Dash is not ("solid" or "dash" or "dot" or "dashDot"))
                continue;
            var vertical = borderDefinition.Edge is "left" or "right";
            var fromIndex = vertical ? item.Cell.Row : item.Cell.Column;
            var toIndex = vertical ? item.Bottom : item.Right;
            var segmentStart = borderDefinition.Start ?? borderDefinition.End ?? fromIndex;
            var segmentEnd = borderDefinition.End ?? borderDefinition.Start ?? toIndex;
            // A border with exactly one of Start and End set is skipped. The coalescing above only
            // matters when both are null or both are set.
            if ((borderDefinition.Start is null) != (borderDefinition.End is null))
                continue;
            var coordinates = vertical ? ys : xs;
            // The segment must lie inside the cell's span and be non-empty. For a cell at row 1
            // with span 2, Start 1 and End 2 draw the upper half of its left side.
            if (segmentStart < fromIndex || segmentEnd > toIndex || segmentStart >= segmentEnd || segmentEnd >= coordinates.Length)
                continue;
            var boundary = borderDefinition.Edge switch
            {
                "left" => item.Cell.Column,
                "right" => item.Right,
                "top" => item.Cell.Row,
                _ => item.Bottom
            };
            // Add returns false for a key already drawn. The key holds no width, colour or dash,
            // so the first cell in paint order sets the style of a shared edge.
            if (!paintedEdges.Add(new StrokeKey(vertical, boundary, segmentStart, segmentEnd)))
                continue;
            var box = item.Box;
            var (a, b) = borderDefinition.Edge switch
            {
                "left" => (new SKPoint(box.Left, coordinates[segmentStart]), new SKPoint(box.Left, coordinates[segmentEnd])),
                "right" => (new SKPoint(box.Right, coordinates[segmentStart]), new SKPoint(box.Right, coordinates[segmentEnd])),
                "top" => (new SKPoint(coordinates[segmentStart], box.Top), new SKPoint(coordinates[segmentEnd], box.Top)),
                _ => (new SKPoint(coordinates[segmentStart], box.Bottom), new SKPoint(coordinates[segmentEnd], box.Bottom))
            };
            paint.StrokeWidth = width;
            paint.Color = ColorMath.ToSkia(borderDefinition.Color);
            // Dash lengths scale with the stroke width, with a minimum of 1. Width 2 gives a
            // "dash" pattern of 8 on and 6 off.
            var unit = Math.Max(1f, width);
            using var effect = borderDefinition.Dash switch
            {
                "dash" => SKPathEffect.CreateDash([4 * unit, 3 * unit], 0),
                "dot" => SKPathEffect.CreateDash([unit, 2 * unit], 0),
                "dashDot" => SKPathEffect.CreateDash([4 * unit, 2 * unit, unit, 2 * unit], 0),
                _ => null
            };
            // The paint is shared across calls, so its PathEffect is cleared before the using
            // block disposes the effect.
            paint.PathEffect = effect; canvas.DrawLine(a, b, paint); paint.PathEffect = null;
        }
    }

    private readonly record struct StrokeKey(bool Vertical, int Boundary, int Start, int End);

    /// <summary>
    /// Insets are always copied into the text. For decimal alignment, the right inset grows by
    /// innerWidth - tab - suffixWidth. Example: a 120-wide box with insets 10 and 10 has inner
    /// width 100, the default tab is 75, and a suffix of width 20 gives a right inset of 15. The
    /// text then ends at 105, so the separator sits at 85, which is the left inset plus the tab.
    /// Every paragraph gets the same shift.
    /// </summary>
    private static DisplayText DecimalText(DisplayTableCell cell, SKRect box, RenderContext context)
    {
        var text = cell.Text with { Insets = cell.Insets };
        if (!text.Paragraphs.Any(paragraph => paragraph.Alignment == "decimal")) return text;
        var innerWidth = Math.Max(1, box.Width - cell.Insets.Left - cell.Insets.Right);
        var tabPosition = cell.DecimalTabPosition is { } value && double.IsFinite(value) ? value : innerWidth * 0.75;
        var suffixWidth = DecimalSuffixWidth(text, context);
        return text with { Insets = cell.Insets with { Right = cell.Insets.Right + innerWidth - tabPosition - suffixWidth }, Paragraphs = text.Paragraphs.Select(paragraph => paragraph.Alignment == "decimal" ? paragraph with { Alignment = "right" } : paragraph).ToList() };
    }

    private static double DecimalSuffixWidth(DisplayText text, RenderContext context)
    {
        var flattened = string.Join('\n', text.Paragraphs.Select(paragraph => string.Concat(paragraph.Runs.Select(run => run.Text))));
        // Only the last '.' or ',' in the whole text counts, across all paragraphs.
        var decimalIndex = flattened.AsSpan().LastIndexOfAny('.', ',');
        if (decimalIndex < 0) return 0;
        var offset = 0;
        var suffixParagraphs = new List<DisplayParagraph>();
        foreach (var paragraph in text.Paragraphs)
        {
            var runs = new List<DisplayRun>();
            foreach (var run in paragraph.Runs)
            {
                var end = offset + run.Text.Length;
                // Runs "12" and "3.45" flatten to "123.45" with the separator at index 3. The
                // first run ends at 2 and is dropped, and the second is cut from local index 1,
                // giving ".45".
                if (end > decimalIndex) runs.Add(run with { Text = run.Text[Math.Max(0, decimalIndex - offset)..] });
                offset = end;
            }
            if (runs.Count > 0) suffixParagraphs.Add(paragraph with { Runs = runs, Alignment = "left", MarginLeft = 0, MarginRight = 0, Indent = 0, Bullet = null, Numbering = null, SpaceBefore = 0, SpaceAfter = 0 });
            // This step accounts for the '\n' placed between paragraphs when the text was
            // flattened.
            offset++;
        }
        // The suffix is measured on one unwrapped line, with spacing, indents and list markers
        // cleared.
        var layout = TextLayoutEngine.Layout(text with { Paragraphs = suffixParagraphs, Wrap = false, Columns = 1, ColumnSpacing = 0 }, 1_000_000, 1_000_000_000,
            context.TextStyles);
        // The result is the widest laid-out line, or 0 when there are no lines.
        return layout.Lines.Select(line => line.Width).DefaultIfEmpty().Max();
    }
}
