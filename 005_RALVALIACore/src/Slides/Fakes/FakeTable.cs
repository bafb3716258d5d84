using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// A placed table: its cells row by row, each with its words and the format given it; its row
/// heights and column widths in points; its merged ranges and its style. It does each
/// <c>table.apply</c> operation the editor admits, and answers a range as <c>table.copy</c> does;
/// its authored form is the whole table's range.
/// </summary>
internal sealed class FakeTable
{
    private static readonly string[] Sides = ["top", "right", "bottom", "left"];

    public List<List<FakeTableCell>> Rows { get; private init; } = [];
    public List<double> RowHeights { get; private set; } = [];
    public List<double> ColumnWidths { get; private set; } = [];
    /// <summary>Merged ranges, ends included: the cell at a range's start is drawn over the others, whose words stay under it.</summary>
    public List<TableRangeValue> Merges { get; private set; } = [];
    public TableStyleValue Style { get; private set; } = new();

    /// <summary>The words of every cell, a tab between cells and a line between rows.</summary>
    public string Text => string.Join('\n', Rows.Select(row => string.Join('\t', row.Select(cell => string.Concat(cell.Text.Runs.Select(run => run.Text))))));

    public static FakeTable Empty(int rows, int columns, double width, double height) => new()
    {
        Rows = Enumerable.Range(0, rows).Select(_ => NewCells(columns)).ToList(),
        RowHeights = Enumerable.Repeat(height / rows, rows).ToList(),
        ColumnWidths = Enumerable.Repeat(width / columns, columns).ToList(),
    };

    /// <summary>A table from its authored form, in a frame of the given size when the form gives no sizes.</summary>
    public static FakeTable From(TableClipboardValue value, double width, double height)
    {
        var table = Empty(value.Cells.Count, value.Cells[0].Count, width, height);
        if (value.RowHeights.Count == value.Cells.Count && value.ColumnWidths.Count == value.Cells[0].Count)
            (table.RowHeights, table.ColumnWidths) = (value.RowHeights.ToList(), value.ColumnWidths.ToList());
        table.Style = value.Style?.Deserialize(TableJsonContext.Default.TableStyleValue) ?? new();
        table.Place(value, 0, 0);
        return table;
    }

    /// <summary>A cell is replaced on each change, never changed in place, so a copy's rows may hold the same cells.</summary>
    public FakeTable Clone() => new()
    {
        Rows = Rows.Select(row => row.ToList()).ToList(),
        RowHeights = RowHeights.ToList(),
        ColumnWidths = ColumnWidths.ToList(),
        Merges = Merges.Select(merge => merge with { }).ToList(),
        Style = Style with { },
    };

    /// <summary>The table's style with the options a request sets laid over it.</summary>
    public TableStyleValue Over(TableStyleValue? style) => new()
    {
        Preset = style?.Preset ?? Style.Preset,
        HeaderRow = style?.HeaderRow ?? Style.HeaderRow,
        FirstColumn = style?.FirstColumn ?? Style.FirstColumn,
        BandedRows = style?.BandedRows ?? Style.BandedRows,
        BandedColumns = style?.BandedColumns ?? Style.BandedColumns,
        TotalRow = style?.TotalRow ?? Style.TotalRow,
    };

    /// <summary>Scales the rows and columns to a frame's size, as the table is drawn in it.</summary>
    public void Fit(double width, double height)
    {
        var (across, down) = (ColumnWidths.Sum(), RowHeights.Sum());
        ColumnWidths = ColumnWidths.Select(size => size * width / across).ToList();
        RowHeights = RowHeights.Select(size => size * height / down).ToList();
    }

    /// <summary>Does one <c>table.apply</c> operation; a place outside the table or an operation it has no place for is refused.</summary>
    public void Apply(TableApplyRequest request, string fn)
    {
        var range = Checked(request.Range, fn);
        var rows = request.Operation.EndsWith("_rows", StringComparison.Ordinal);
        var (first, last) = rows ? (range.StartRow, range.EndRow) : (range.StartColumn, range.EndColumn);
        var sizes = rows ? RowHeights : ColumnWidths;
        switch (request.Operation)
        {
            case "insert_rows":
            case "insert_columns":
                Insert(rows, request.Index ?? last + 1, request.Count ?? 1, fn);
                break;
            case "delete_rows":
            case "delete_columns":
                Delete(rows, request.Index ?? first, request.Count ?? last - first + 1, fn);
                break;
            case "resize_rows":
            case "resize_columns":
                if (request.Sizes is not { } given || given.Count != sizes.Count || given.Any(size => !double.IsFinite(size) || size < 1))
                    throw FakeSlidesDocument.Failure(SlidesErrorCode.InvalidCommand, "Give each row or column a size of at least one point.", fn);
                sizes.Clear();
                sizes.AddRange(given);
                break;
            case "distribute_rows":
            case "distribute_columns":
                var share = sizes.Skip(first).Take(last - first + 1).Average();
                for (var index = first; index <= last; index++) sizes[index] = share;
                break;
            case "merge":
                if (range.StartRow == range.EndRow && range.StartColumn == range.EndColumn)
                    throw FakeSlidesDocument.Failure(SlidesErrorCode.InvalidSelection, "Select two or more cells to merge them.", fn);
                Merges.RemoveAll(merge => Overlaps(merge, range));
                Merges.Add(range with { });
                break;
            case "split":
                Merges.RemoveAll(merge => Overlaps(merge, range));
                break;
            case "clear":
                // A cleared cell keeps its first run's look for the words typed next.
                Each(range, (cell, _, _) => cell with { Text = cell.Text with { Runs = [.. cell.Text.Runs.Take(1).Select(run => run with { Text = "" })] } });
                break;
            case "set_cell":
                if (request.Row is not int row || request.Column is not int column || row < 0 || column < 0 || row >= Rows.Count || column >= Rows[0].Count)
                    throw FakeSlidesDocument.Failure(SlidesErrorCode.OutOfRange, "The table has no such cell.", fn);
                Rows[row][column] = Rows[row][column] with { Text = request.Text ?? new TableTextValue() };
                break;
            case "paste":
                // Pasted words go in from the range's start, or the given cell; the clipboard's formats and merges come with them.
                var value = request.Clipboard is { } clipboard ? clipboard with { } : new TableClipboardValue();
                if (request.Cells is { } cells) value.Cells = cells;
                else if (request.Text is { } text) value.Cells = [[text]];
                var (top, left) = request.Range is null ? (request.Row ?? 0, request.Column ?? 0) : (range.StartRow, range.StartColumn);
                if (value.Cells is not [{ Count: > 0 }, ..] || top < 0 || left < 0 || top >= Rows.Count || left >= Rows[0].Count)
                    throw FakeSlidesDocument.Failure(SlidesErrorCode.InvalidCommand, "There is nothing to paste there.", fn);
                Place(value, top, left);
                break;
            case "format":
                Format(range, request.Format ?? new TableCellFormatValue());
                break;
            case "style":
                Style = Over(request.Style);
                break;
            default:
                throw FakeSlidesDocument.Failure(SlidesErrorCode.InvalidCommand, $"There is no table operation '{request.Operation}'.", fn);
        }
    }

    /// <summary>A range's words, sizes, formats and merges, placed from its start, with the table's style.</summary>
    public TableClipboardValue Copy(TableRangeValue? range, string fn)
    {
        var copied = Checked(range, fn);
        var (height, width) = (copied.EndRow - copied.StartRow + 1, copied.EndColumn - copied.StartColumn + 1);
        var value = new TableClipboardValue
        {
            Cells = Rows.GetRange(copied.StartRow, height).Select(row => row.GetRange(copied.StartColumn, width).Select(cell => cell.Text).ToList()).ToList(),
            RowHeights = RowHeights.GetRange(copied.StartRow, height),
            ColumnWidths = ColumnWidths.GetRange(copied.StartColumn, width),
            Merges = Merges.Where(merge => merge.StartRow >= copied.StartRow && merge.EndRow <= copied.EndRow
                    && merge.StartColumn >= copied.StartColumn && merge.EndColumn <= copied.EndColumn)
                .Select(merge => JsonSerializer.SerializeToElement(Moved(merge, -copied.StartRow, -copied.StartColumn), TableJsonContext.Default.TableRangeValue))
                .ToList(),
            Style = JsonSerializer.SerializeToElement(Style, TableJsonContext.Default.TableStyleValue),
            IncludesWholeRows = width == Rows[0].Count,
            IncludesWholeColumns = height == Rows.Count,
        };
        // A cell's format is kept beside the words, under its place in the range.
        for (var row = 0; row < height; row++)
            for (var column = 0; column < width; column++)
                if (Rows[copied.StartRow + row][copied.StartColumn + column].Format is var given && given != new TableCellFormatValue())
                {
                    var format = JsonSerializer.SerializeToNode(given, TableJsonContext.Default.TableCellFormatValue)!;
                    (format["row"], format["column"]) = (row, column);
                    value.CellFormats.Add(JsonElement.Parse(format.ToJsonString()));
                }
        return value;
    }

    private TableRangeValue Checked(TableRangeValue? range, string fn)
    {
        var checkedRange = range ?? new TableRangeValue { EndRow = Rows.Count - 1, EndColumn = Rows[0].Count - 1 };
        return checkedRange.StartRow < 0 || checkedRange.StartColumn < 0 || checkedRange.EndRow < checkedRange.StartRow
            || checkedRange.EndColumn < checkedRange.StartColumn || checkedRange.EndRow >= Rows.Count || checkedRange.EndColumn >= Rows[0].Count
            ? throw FakeSlidesDocument.Failure(SlidesErrorCode.OutOfRange, "The table has no such cells.", fn)
            : checkedRange;
    }

    /// <summary>New rows or columns take the size of the one before them, or the first; a merge they fall inside grows over them.</summary>
    private void Insert(bool rows, int index, int count, string fn)
    {
        var sizes = rows ? RowHeights : ColumnWidths;
        if (index < 0 || index > sizes.Count)
            throw FakeSlidesDocument.Failure(SlidesErrorCode.OutOfRange, "The table has no such row or column.", fn);
        sizes.InsertRange(index, Enumerable.Repeat(sizes[Math.Max(0, index - 1)], count));
        if (rows) Rows.InsertRange(index, Enumerable.Range(0, count).Select(_ => NewCells(Rows[0].Count)).ToList());
        else foreach (var row in Rows) row.InsertRange(index, NewCells(count));
        Shift(rows, at => at >= index ? at + count : at, at => at >= index ? at + count : at);
    }

    /// <summary>A table keeps one row and one column; a merge loses the rows or columns deleted from it.</summary>
    private void Delete(bool rows, int index, int count, string fn)
    {
        var sizes = rows ? RowHeights : ColumnWidths;
        if (index < 0 || count < 1 || index + count > sizes.Count)
            throw FakeSlidesDocument.Failure(SlidesErrorCode.OutOfRange, "The table has no such rows or columns.", fn);
        if (count == sizes.Count)
            throw FakeSlidesDocument.Failure(SlidesErrorCode.InvalidCommand, "A table keeps at least one row and one column.", fn);
        sizes.RemoveRange(index, count);
        if (rows) Rows.RemoveRange(index, count);
        else foreach (var row in Rows) row.RemoveRange(index, count);
        Shift(rows, at => at < index ? at : Math.Max(index, at - count), at => at < index ? at : Math.Max(index - 1, at - count));
    }

    /// <summary>Moves the merges' starts and ends along the rows or the columns; a merge left one cell or none is gone.</summary>
    private void Shift(bool rows, Func<int, int> start, Func<int, int> end) =>
        Merges = Merges.Select(merge => rows
                ? merge with { StartRow = start(merge.StartRow), EndRow = end(merge.EndRow) }
                : merge with { StartColumn = start(merge.StartColumn), EndColumn = end(merge.EndColumn) })
            .Where(merge => merge.EndRow >= merge.StartRow && merge.EndColumn >= merge.StartColumn
                && (merge.EndRow > merge.StartRow || merge.EndColumn > merge.StartColumn))
            .ToList();

    /// <summary>
    /// A cell format on each cell of a range: its alignments and text style go on the words, the rest
    /// is kept as the cell's format. A border preset is kept as the edges it gives each cell; the
    /// outer edges and a single edge are the range's own sides.
    /// </summary>
    private void Format(TableRangeValue range, TableCellFormatValue format) =>
        Each(range, (cell, row, column) =>
        {
            var outer = Sides.Where((_, side) => side switch
            {
                0 => row == range.StartRow, 1 => column == range.EndColumn, 2 => row == range.EndRow, _ => column == range.StartColumn,
            }).ToList();
            List<string>? edges = format.BorderPreset switch
            {
                null => cell.Format.Edges,
                "all" => [.. Sides],
                "outer" => outer,
                "inner" => [.. Sides.Except(outer)],
                "horizontal" => ["top", "bottom"],
                "edges" => [.. (cell.Format.Edges ?? []).Union((format.Edges ?? []).Intersect(outer))],
                _ => [],
            };
            var style = format.TextStyle ?? new TableTextStyleValue();
            return new FakeTableCell
            {
                Text = cell.Text with
                {
                    Alignment = format.Alignment ?? cell.Text.Alignment,
                    VerticalAlignment = format.VerticalAlignment ?? cell.Text.VerticalAlignment,
                    Runs = [.. cell.Text.Runs.Select(run => run with
                    {
                        FontFamily = style.FontFamily ?? run.FontFamily, FontSize = style.FontSize ?? run.FontSize, Bold = style.Bold ?? run.Bold,
                        Italic = style.Italic ?? run.Italic, Underline = style.Underline ?? run.Underline, Color = style.Color ?? run.Color,
                    })],
                },
                Format = cell.Format with
                {
                    Fill = format.Fill ?? cell.Format.Fill,
                    Padding = format.Padding ?? cell.Format.Padding,
                    Header = format.Header ?? cell.Format.Header,
                    BorderPreset = edges is null ? null : "edges",
                    Edges = edges,
                    BorderWidth = format.BorderWidth ?? cell.Format.BorderWidth,
                    BorderColor = format.BorderColor ?? cell.Format.BorderColor,
                    BorderDash = format.BorderDash ?? cell.Format.BorderDash,
                },
            };
        });

    /// <summary>Lays copied cells in from a place, with their formats and merges; what falls outside the table is left out.</summary>
    private void Place(TableClipboardValue value, int top, int left)
    {
        bool Inside(int row, int column) => row < Rows.Count && column < Rows[0].Count;
        for (var row = 0; row < value.Cells.Count; row++)
            for (var column = 0; column < value.Cells[row].Count; column++)
                if (Inside(top + row, left + column))
                    Rows[top + row][left + column] = Rows[top + row][left + column] with { Text = value.Cells[row][column] };
        foreach (var item in value.CellFormats)
        {
            var (row, column) = (top + item.GetProperty("row").GetInt32(), left + item.GetProperty("column").GetInt32());
            if (Inside(row, column))
                Rows[row][column] = Rows[row][column] with { Format = item.Deserialize(TableJsonContext.Default.TableCellFormatValue)! };
        }
        foreach (var merge in value.Merges.Select(item => Moved(item.Deserialize(TableJsonContext.Default.TableRangeValue)!, top, left)))
        {
            if (!Inside(merge.EndRow, merge.EndColumn)) continue;
            Merges.RemoveAll(other => Overlaps(other, merge));
            Merges.Add(merge);
        }
    }

    private void Each(TableRangeValue range, Func<FakeTableCell, int, int, FakeTableCell> change)
    {
        for (var row = range.StartRow; row <= range.EndRow; row++)
            for (var column = range.StartColumn; column <= range.EndColumn; column++)
                Rows[row][column] = change(Rows[row][column], row, column);
    }

    private static List<FakeTableCell> NewCells(int count) => Enumerable.Range(0, count).Select(_ => new FakeTableCell()).ToList();

    private static bool Overlaps(TableRangeValue first, TableRangeValue second) =>
        first.StartRow <= second.EndRow && second.StartRow <= first.EndRow && first.StartColumn <= second.EndColumn && second.StartColumn <= first.EndColumn;

    private static TableRangeValue Moved(TableRangeValue range, int rows, int columns) => new()
    {
        StartRow = range.StartRow + rows, EndRow = range.EndRow + rows, StartColumn = range.StartColumn + columns, EndColumn = range.EndColumn + columns,
    };
}

/// <summary>One table cell: its words with their alignments, and what a cell format gave it besides.</summary>
internal sealed record FakeTableCell
{
    public TableTextValue Text { get; init; } = new() { Runs = [new EditTextRun()] };
    public TableCellFormatValue Format { get; init; } = new();
}
