using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Canonical decisions and request builders for the table format dialog.
/// </summary>
public static class SlidesTableFormatRules
{
    /// <summary>
    /// These are spinner caps for new growth; RowLimit and ColumnLimit raise them to the current
    /// count so a larger table stays valid.
    /// </summary>
    private const int SoftRows = 100, SoftColumns = 30;
    /// <summary>Row spinner limit for an existing table; current rows are never clamped away.</summary>
    public static int RowLimit(int rowCount) => Math.Max(SoftRows, rowCount);
    /// <summary>Column spinner limit for an existing table; current columns are never clamped away.</summary>
    public static int ColumnLimit(int columnCount) => Math.Max(SoftColumns, columnCount);
    /// <summary>Invariant-culture caption for a rectangular selection.</summary>
    public static string Caption(SlidesTableRange range)
    {
        int rows = range.LastRow - range.FirstRow + 1, columns = range.LastColumn - range.FirstColumn + 1;
        // Invariant culture keeps the digits independent of the user's locale, e.g. "2 × 3 cells".
        return rows == 1 && columns == 1 ? "1 cell" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{rows} × {columns} cells");
    }
    /// <summary>True for a multi-cell rectangle that is not already exactly one merged cell.</summary>
    public static bool CanMerge(DisplayTable display, SlidesTableRange range)
    {
        ArgumentNullException.ThrowIfNull(display);
        // A single cell cannot be merged, and a range that exactly covers one existing merged cell
        // is already merged.
        return (range.FirstRow != range.LastRow || range.FirstColumn != range.LastColumn)
            && !display.Cells.Any(cell => IsMerged(cell) && cell.Row == range.FirstRow && cell.Row + cell.RowSpan - 1 == range.LastRow && cell.Column == range.FirstColumn && cell.Column + cell.ColumnSpan - 1 == range.LastColumn);
    }
    /// <summary>True when a merged cell intersects the range.</summary>
    public static bool CanSplit(DisplayTable display, SlidesTableRange range)
    {
        ArgumentNullException.ThrowIfNull(display);
        // This is an overlap test on inclusive spans, so any merged cell that partly touches the
        // selection enables split.
        return display.Cells.Any(cell => IsMerged(cell) && cell.Row <= range.LastRow && cell.Row + cell.RowSpan - 1 >= range.FirstRow && cell.Column <= range.LastColumn && cell.Column + cell.ColumnSpan - 1 >= range.FirstColumn);
    }
    /// <summary>True iff at least one row would remain outside the selected rows.</summary>
    public static bool CanDeleteRows(int rowCount, SlidesTableRange range) => range.LastRow - range.FirstRow + 1 < rowCount;
    /// <summary>True iff at least one column would remain outside the selected columns.</summary>
    public static bool CanDeleteColumns(int columnCount, SlidesTableRange range) => range.LastColumn - range.FirstColumn + 1 < columnCount;
    /// <summary>Returns insert/delete work for resizing rows or columns; no request when target already matches.</summary>
    public static TableApplyRequest? Resize(bool rows, int current, int target)
    {
        // The target is clamped to at least 1 and to the spinner limit, so a resize never empties
        // the table; e.g. current 5, target 0 becomes 1, giving delete_rows at index 1, count 4.
        target = Math.Clamp(target, 1, rows ? RowLimit(current) : ColumnLimit(current));
        if (target == current)
        {
            return null;
        }
        string noun = rows ? "rows" : "columns";
        // Deletion removes trailing tracks starting at the target index, and insertion appends
        // after the last existing track.
        return target < current
            ? new TableApplyRequest { Operation = "delete_" + noun, Index = target, Count = current - target }
            : new TableApplyRequest { Operation = "insert_" + noun, Index = current, Count = target - current };
    }
    private static bool IsMerged(DisplayTableCell cell) => cell.RowSpan > 1 || cell.ColumnSpan > 1;
}
