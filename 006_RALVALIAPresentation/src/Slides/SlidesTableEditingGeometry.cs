/*
 * Turns a display table into one rectangle per cell, then uses that list for point hit testing and
 * keyboard focus moves. Cells builds grid edges from the column widths and row heights, or from
 * equal shares, and stretches each cell across its merge span. HitTest and Destination both take
 * the list that Cells returns. Its row-then-column order decides which cell wins an overlapping
 * hit and where sequential navigation goes.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Zero-based address of one editable table cell.
/// </summary>
/// <param name="Row">Row within the containing table.</param>
/// <param name="Column">Column within the containing table.</param>
public readonly record struct SlidesTableCellAddress(int Row, int Column);

/// <summary>
/// Stable rectangle for one selectable table cell.
/// </summary>
/// <param name="Address">Stable zero-based cell address.</param>
/// <param name="Bounds">Table-local unrotated rectangle.</param>
/// <param name="Insets">Inner cell insets.</param>
public sealed record SlidesTableCellLayout(
    SlidesTableCellAddress Address,
    RectValue Bounds,
    InsetsValue Insets);

/// <summary>
/// Deterministic editable-table geometry and navigation helpers.
/// </summary>
public static class SlidesTableEditingGeometry
{
    /// <summary>
    /// Converts display cells to full editable rectangles by applying merge spans to the column/row lines.
    /// </summary>
    public static IReadOnlyList<SlidesTableCellLayout> Cells(DisplayTable table, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(table);
        // With no row heights, the row count is the farthest row any cell's span reaches, and
        // spans below 1 count as 1; for example, a cell at row 2 with RowSpan 3 gives 5 rows.
        int rows = table.RowHeights.Count > 0 ? table.RowHeights.Count : table.Cells.Select(static cell => cell.Row + Math.Max(1, cell.RowSpan)).DefaultIfEmpty(0).Max();
        int columns = table.ColumnWidths.Count > 0 ? table.ColumnWidths.Count : table.Cells.Select(static cell => cell.Column + Math.Max(1, cell.ColumnSpan)).DefaultIfEmpty(0).Max();
        // An empty grid or a non-positive size yields an empty list rather than an exception.
        if (rows <= 0 || columns <= 0 || width <= 0 || height <= 0)
        {
            return Array.Empty<SlidesTableCellLayout>();
        }

        // Each edge array has one more entry than its count, so an index equal to columns or rows
        // is the far edge.
        double[] xs = Edges(table.ColumnWidths, columns, width), ys = Edges(table.RowHeights, rows, height);
        var layouts = new List<SlidesTableCellLayout>();
        // Sorting makes the output order the same whatever order the cells arrive in.
        foreach (DisplayTableCell cell in table.Cells.OrderBy(cell => cell.Row).ThenBy(cell => cell.Column))
        {
            // Cells whose origin lies outside the grid are dropped.
            if (cell.Row >= 0 && cell.Row < rows && cell.Column >= 0 && cell.Column < columns)
            {
                // Spans are cut at the grid edge; for example, column 3 with ColumnSpan 4 in a
                // 5-column table gives right = 5, not 7.
                int right = Math.Min(columns, cell.Column + Math.Max(1, cell.ColumnSpan));
                int bottom = Math.Min(rows, cell.Row + Math.Max(1, cell.RowSpan));
                layouts.Add(new SlidesTableCellLayout(new SlidesTableCellAddress(cell.Row, cell.Column), new RectValue
                {
                    X = xs[cell.Column],
                    Y = ys[cell.Row],
                    Width = xs[right] - xs[cell.Column],
                    Height = ys[bottom] - ys[cell.Row],
                }, cell.Insets with { }));
            }
        }
        return layouts;
    }

    /// <summary>
    /// Deterministically hit tests a point using full merged-cell rectangles.
    /// </summary>
    public static SlidesTableCellAddress? HitTest(IReadOnlyList<SlidesTableCellLayout> cells, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(cells);
        foreach (SlidesTableCellLayout cell in cells)
        {
            RectValue rect = cell.Bounds;
            // The test is half-open, so a point on an edge shared by two cells belongs to the cell
            // to its right or below.
            if (x >= rect.X && x < rect.X + rect.Width && y >= rect.Y && y < rect.Y + rect.Height)
            {
                return cell.Address;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the requested table focus destination; the current address when no cell lies in that direction,
    /// the first cell when the address is unknown, or null when there are no cells.
    /// </summary>
    public static SlidesTableCellAddress? Destination(SlidesTableCellAddress address, SlidesTableNavigation navigation, IReadOnlyList<SlidesTableCellLayout> cells, bool backwards = false)
    {
        ArgumentNullException.ThrowIfNull(cells);
        int current = -1;
        for (int index = 0; index < cells.Count; index++)
        {
            if (cells[index].Address == address)
            {
                current = index;
                break;
            }
        }
        if (current < 0)
        {
            return cells.Count > 0 ? cells[0].Address : null;
        }
        if (navigation == SlidesTableNavigation.NextOrPrevious)
        {
            // The index is clamped, not wrapped, so moving forward from the last cell stays on it
            // and moving back from the first stays on it.
            int destination = Math.Clamp(current + (backwards ? -1 : 1), 0, cells.Count - 1);
            return cells[destination].Address;
        }
        SlidesTableCellLayout origin = cells[current];
        RectValue rect = origin.Bounds;
        double centreX = rect.X + rect.Width / 2;
        double centreY = rect.Y + rect.Height / 2;
        SlidesTableCellAddress? candidate = null;
        double distance = double.PositiveInfinity;
        foreach (SlidesTableCellLayout cell in cells)
        {
            RectValue other = cell.Bounds;
            double otherX = other.X + other.Width / 2;
            double otherY = other.Y + other.Height / 2;
            // A candidate must lie beyond the origin's edge, with 0.1 of tolerance for rounding,
            // and its centre must fall inside the origin's span on the other axis, ends included.
            bool advances = navigation switch
            {
                SlidesTableNavigation.Left => other.X + other.Width <= rect.X + 0.1 && otherY >= rect.Y && otherY <= rect.Y + rect.Height,
                SlidesTableNavigation.Right => other.X >= rect.X + rect.Width - 0.1 && otherY >= rect.Y && otherY <= rect.Y + rect.Height,
                SlidesTableNavigation.Down => other.Y >= rect.Y + rect.Height - 0.1 && otherX >= rect.X && otherX <= rect.X + rect.Width,
                SlidesTableNavigation.Up => other.Y + other.Height <= rect.Y + 0.1 && otherX >= rect.X && otherX <= rect.X + rect.Width,
                _ => false,
            };
            if (!advances)
            {
                continue;
            }
            double deltaX = otherX - centreX, deltaY = otherY - centreY;
            // Candidates are ranked by the straight-line distance between centres. Because the
            // comparison is strict, a tie keeps the earlier cell in list order.
            double currentDistance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (currentDistance < distance)
            {
                distance = currentDistance;
                candidate = cell.Address;
            }
        }
        return candidate ?? address;
    }

    private static double[] Edges(List<double> values, int count, double length)
    {
        // Given sizes are used only when there are exactly count of them and all are finite and
        // positive; otherwise every band gets an equal share. For example, widths [1, 3] over 200
        // give edges 0, 50, 200, while the fallback for 4 bands over 100 gives 0, 25, 50, 75, 100.
        bool usePoints = values.Count == count && values.All(value => double.IsFinite(value) && value > 0);
        double usableTotal = usePoints ? values.Sum() : count;
        double[] edges = new double[count + 1];
        for (int index = 0; index < count; index++)
        {
            edges[index + 1] = edges[index] + length * (usePoints ? values[index] : 1) / usableTotal;
        }
        return edges;
    }
}
