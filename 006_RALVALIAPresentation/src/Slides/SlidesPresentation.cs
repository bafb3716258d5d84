/*
 * Lays out slide tables and moves between their cells, and converts pasted clipboard text to and
 * from cell grids. Everything is static and shares no state. Cells turns a DisplayTable and a
 * frame size into sorted cell rectangles using Boundaries, and HitTest, OwnerOf and Navigate then
 * search that list. ExpandRange grows a selection until it covers every merged cell it touches.
 * ResizeTrack computes new border sizes, and RebaseTrackSizes replays a finished drag onto sizes
 * that changed while it ran. Parse and ParsePlainText build a rectangular grid of strings, and
 * ToTsv writes one back using the same quoting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Result of Navigate. AppendRow is true only when Next is asked for from the last cell in reading
/// order; Address is then that cell's own owner address.
/// </summary>
public readonly record struct SlidesTableDestination(SlidesTableAddress Address, bool AppendRow);

/// <summary>Pure geometry and range-transition rules. They cannot observe windows, controls or shared state.</summary>
public static class SlidesTableInteraction
{
    /// <summary>
    /// Builds one full-width strip per row, or one full-height strip per column, depending on rows.
    /// Invalid counts or sizes return an empty list; rows are capped at 1000 and columns at 256.
    /// Example: row heights [1,3], rowCount 2, height 100 give boundaries 0, 25, 100, so the strips
    /// are Y=0 H=25 and Y=25 H=75.
    /// </summary>
    public static IReadOnlyList<RectValue> TrackFrames(DisplayTable table, int rowCount, int columnCount, double width, double height, bool rows)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (rowCount is < 1 or > 1000 || columnCount is < 1 or > 256 ||
            !double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return [];
        double[] boundaries = Boundaries(rows ? table.RowHeights : table.ColumnWidths, rows ? rowCount : columnCount, rows ? height : width);
        return Enumerable.Range(0, boundaries.Length - 1).Select(index => rows
            ? new RectValue { X = 0, Y = boundaries[index], Width = width, Height = boundaries[index + 1] - boundaries[index] }
            : new RectValue { X = boundaries[index], Y = 0, Width = boundaries[index + 1] - boundaries[index], Height = height }).ToArray();
    }

    /// <summary>Expand until the range closes over every merged cell touched by its current bounds.</summary>
    public static SlidesTableRange ExpandRange(DisplayTable table, SlidesTableRange range)
    {
        ArgumentNullException.ThrowIfNull(table);
        int first = range.FirstRow, last = range.LastRow, firstColumn = range.FirstColumn, lastColumn = range.LastColumn;
        bool changed;
        // A pass can widen the bounds to cover one merged cell, which may newly touch another cell
        // that was already skipped in that pass. The loop ends after a full pass that changes
        // nothing; bounds only ever grow to the extent of some cell, so they stop growing.
        do
        {
            changed = false;
            foreach (DisplayTableCell cell in table.Cells)
            {
                if (cell.RowSpan <= 1 && cell.ColumnSpan <= 1) continue;
                // Long arithmetic keeps a huge span from overflowing before it is compared against
                // the 999 and 255 limits.
                long coveredLast = (long)cell.Row + Math.Max(1, cell.RowSpan) - 1;
                long coveredColumn = (long)cell.Column + Math.Max(1, cell.ColumnSpan) - 1;
                // Skips cells with a negative origin, cells reaching past row 999 or column 255,
                // and cells that do not overlap the current bounds.
                if (cell.Row < 0 || cell.Column < 0 || coveredLast > 999 || coveredColumn > 255 ||
                    cell.Row > last || coveredLast < first || cell.Column > lastColumn || coveredColumn < firstColumn) continue;
                int nextFirst = Math.Min(first, cell.Row), nextLast = Math.Max(last, (int)coveredLast),
                    nextColumn = Math.Min(firstColumn, cell.Column), nextColumnEnd = Math.Max(lastColumn, (int)coveredColumn);
                changed |= nextFirst != first || nextLast != last || nextColumn != firstColumn || nextColumnEnd != lastColumn;
                (first, last, firstColumn, lastColumn) = (nextFirst, nextLast, nextColumn, nextColumnEnd);
            }
        } while (changed);
        // Keeps the selection's direction. Example: anchor (3,3) and focus (1,1) expanded to rows
        // 0–4 give anchor row 4 and focus row 0, so the focus stays on the upper-left side.
        bool rowForward = range.Focus.Row >= range.Anchor.Row, columnForward = range.Focus.Column >= range.Anchor.Column;
        return new SlidesTableRange(new SlidesTableAddress(rowForward ? first : last, columnForward ? firstColumn : lastColumn),
            new SlidesTableAddress(rowForward ? last : first, columnForward ? lastColumn : firstColumn));
    }

    /// <summary>
    /// Returns the address of the first geometry whose span covers the address, or the address
    /// itself if none does. Because Cells sorts in reading order, the earliest cell wins when spans
    /// overlap. A span of zero or less covers nothing.
    /// </summary>
    public static SlidesTableAddress OwnerOf(IReadOnlyList<SlidesTableCellGeometry> cells, SlidesTableAddress address)
    {
        ArgumentNullException.ThrowIfNull(cells);
        return cells.FirstOrDefault(cell => address.Row >= cell.Address.Row && address.Column >= cell.Address.Column && address.Row < (long)cell.Address.Row + cell.Cell.RowSpan && address.Column < (long)cell.Address.Column + cell.Cell.ColumnSpan)?.Address ?? address;
    }

    public static IReadOnlyList<SlidesTableCellGeometry> Cells(DisplayTable table, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(table);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return [];
        // The grid size is the larger of the stored track count and the farthest extent of any
        // cell. A span past the declared tracks therefore enlarges the grid, and Boundaries then
        // falls back to equal sizes because the counts no longer match.
        int columns = Math.Max(table.ColumnWidths.Count, table.Cells.Select(cell => cell.Column + Math.Max(1, cell.ColumnSpan)).DefaultIfEmpty(0).Max());
        int rows = Math.Max(table.RowHeights.Count, table.Cells.Select(cell => cell.Row + Math.Max(1, cell.RowSpan)).DefaultIfEmpty(0).Max());
        if (columns is < 1 or > 1000 || rows is < 1 or > 1000) return [];
        double[] x = Boundaries(table.ColumnWidths, columns, width), y = Boundaries(table.RowHeights, rows, height);
        // Cells whose origin lies outside the grid are dropped. The row-then-column order is the
        // reading order that Navigate's Next and Previous follow, and the order the first-match
        // searches scan.
        return table.Cells.Where(cell => cell.Row >= 0 && cell.Row < rows && cell.Column >= 0 && cell.Column < columns)
            .OrderBy(cell => cell.Row).ThenBy(cell => cell.Column)
            .Select(cell => new SlidesTableCellGeometry(new SlidesTableAddress(cell.Row, cell.Column),
                new RectValue { X = x[cell.Column], Y = y[cell.Row],
                    Width = x[Math.Min(columns, cell.Column + Math.Max(1, cell.ColumnSpan))] - x[cell.Column],
                    Height = y[Math.Min(rows, cell.Row + Math.Max(1, cell.RowSpan))] - y[cell.Row] }, cell)).ToArray();
    }

    /// <summary>
    /// Returns count+1 cumulative edge positions. Tracks are proportional to sizes only when the
    /// count matches and every size and the sum are finite and positive; otherwise every track gets
    /// the same share. Example: sizes [2,2,4] over length 80 give 0, 20, 40, 80, while a mismatched
    /// count of 3 over 90 gives 0, 30, 60, 90.
    /// </summary>
    private static double[] Boundaries(List<double> sizes, int count, double length)
    {
        bool valid = sizes.Count == count && sizes.All(value => double.IsFinite(value) && value > 0);
        double total = valid ? sizes.Sum() : count;
        // A sum of finite sizes can still overflow to infinity, which also forces equal tracks.
        if (!double.IsFinite(total) || total <= 0) valid = false;
        if (!valid) total = count;
        double[] boundaries = new double[count + 1];
        for (int index = 0; index < count; index++) boundaries[index + 1] = boundaries[index] + length * (valid ? sizes[index] : 1) / total;
        // Pins the last edge to the full length, so rounding drift cannot leave a gap at the far
        // side.
        boundaries[^1] = length;
        return boundaries;
    }

    /// <summary>
    /// Frames are half-open, so a point on a shared border belongs to the cell to its right or
    /// below. A point outside every frame yields null.
    /// </summary>
    public static SlidesTableAddress? HitTest(IReadOnlyList<SlidesTableCellGeometry> cells, double x, double y) => cells.FirstOrDefault(cell =>
        x >= cell.Frame.X && y >= cell.Frame.Y && x < cell.Frame.X + cell.Frame.Width && y < cell.Frame.Y + cell.Frame.Height)?.Address;

    public static SlidesTableDestination Navigate(IReadOnlyList<SlidesTableCellGeometry> cells, SlidesTableAddress address, SlidesTableInteractionNavigation direction)
    {
        if (cells.Count == 0) return new SlidesTableDestination(address, false);
        // Normalises a position inside a merged cell to that cell's owner before moving, so
        // movement starts from the merged cell. An address owned by no listed cell restarts at the
        // first cell.
        address = OwnerOf(cells, address);
        int index = -1;
        for (int i = 0; i < cells.Count; i++) if (cells[i].Address == address) { index = i; break; }
        if (index < 0) return new SlidesTableDestination(cells[0].Address, false);
        if (direction == SlidesTableInteractionNavigation.Next)
            return index + 1 < cells.Count ? new SlidesTableDestination(cells[index + 1].Address, false) : new SlidesTableDestination(address, true);
        // At the first cell, Previous stays where it is.
        if (direction == SlidesTableInteractionNavigation.Previous)
            return new SlidesTableDestination(cells[Math.Max(0, index - 1)].Address, false);

        RectValue here = cells[index].Frame;
        double hx = here.X + here.Width / 2, hy = here.Y + here.Height / 2;
        // Candidates must lie wholly on the requested side, with 0.1 tolerance for touching edges.
        // Their centre must also fall within the current cell's extent on the crossing axis. The
        // candidate whose centre is nearest by squared distance wins; with no candidate the
        // address stays put.
        var target = cells.Where(cell =>
            direction switch
            {
                SlidesTableInteractionNavigation.Left => cell.Frame.X + cell.Frame.Width <= here.X + .1 && cell.Frame.Y + cell.Frame.Height / 2 >= here.Y && cell.Frame.Y + cell.Frame.Height / 2 <= here.Y + here.Height,
                SlidesTableInteractionNavigation.Right => cell.Frame.X >= here.X + here.Width - .1 && cell.Frame.Y + cell.Frame.Height / 2 >= here.Y && cell.Frame.Y + cell.Frame.Height / 2 <= here.Y + here.Height,
                SlidesTableInteractionNavigation.Up => cell.Frame.Y + cell.Frame.Height <= here.Y + .1 && cell.Frame.X + cell.Frame.Width / 2 >= here.X && cell.Frame.X + cell.Frame.Width / 2 <= here.X + here.Width,
                SlidesTableInteractionNavigation.Down => cell.Frame.Y >= here.Y + here.Height - .1 && cell.Frame.X + cell.Frame.Width / 2 >= here.X && cell.Frame.X + cell.Frame.Width / 2 <= here.X + here.Width,
                _ => false
            })
            .MinBy(cell => Math.Pow(cell.Frame.X + cell.Frame.Width / 2 - hx, 2) + Math.Pow(cell.Frame.Y + cell.Frame.Height / 2 - hy, 2))?.Address;
        return new SlidesTableDestination(target ?? address, false);
    }

    /// <summary>Resize one interior border while conserving the table's measured length and every minimum.</summary>
    public static double[] ResizeTrack(IReadOnlyList<double> sizes, int index, double delta, bool proportional, double minimum = 12)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        if (index < 0 || index >= sizes.Count || !double.IsFinite(delta) || !double.IsFinite(minimum) || minimum <= 0 || sizes.Any(value => !double.IsFinite(value) || value <= 0))
            throw new ArgumentException("Choose finite positive track sizes.", nameof(sizes));
        double total = sizes.Sum();
        if (!double.IsFinite(total) || total < sizes.Count * minimum) throw new ArgumentException("The table is smaller than its track minima.", nameof(sizes));
        // If any track is below the minimum, the sizes are first redistributed. Each track gets
        // the minimum plus a share of the surplus proportional to its excess over the minimum.
        // Example: [5,45,50] with minimum 12 has surplus 64 and excesses 0, 33, 38, giving 12,
        // about 41.75, and about 46.25.
        double[] values = sizes.ToArray();
        // A single track has no interior border, so it is returned unchanged.
        if (values.Length == 1) return values;
        if (values.Any(value => value < minimum))
        {
            double extra = total - sizes.Count * minimum;
            double excess = values.Sum(value => Math.Max(0, value - minimum));
            for (int i = 0; i < values.Length; i++) values[i] = minimum + extra * (excess > 0 ? Math.Max(0, values[i] - minimum) / excess : 1d / values.Length);
        }
        // Caps the new size so every other track can still keep its minimum. With three tracks
        // totalling 300 and minimum 12, the cap is 276.
        double requested = Math.Clamp(values[index] + delta, minimum, total - (values.Length - 1) * minimum);
        if (proportional)
        {
            // The other tracks share what is left above their minima, in proportion to their
            // current excess. Example: [100,100,100] with index 0 and delta 50 gives 150, then 126
            // left over is split across two weights of 88, so the others become 75 each.
            double available = total - requested - (values.Length - 1) * minimum;
            double weight = values.Where((_, i) => i != index).Sum(value => Math.Max(0, value - minimum));
            for (int i = 0; i < values.Length; i++) if (i != index) values[i] = minimum + available * (weight > 0 ? Math.Max(0, values[i] - minimum) / weight : 1d / (values.Length - 1));
            values[index] = requested;
        }
        else
        {
            // Only the adjacent track absorbs the change: the next one, or the previous one for
            // the last track. The pair clamp can cut the move shorter than the global cap.
            // Example: [100,100,100] with index 0 and delta 150 gives 188 and 12.
            int neighbour = index < values.Length - 1 ? index + 1 : index - 1;
            double pair = values[index] + values[neighbour];
            values[index] = Math.Clamp(requested, minimum, pair - minimum);
            values[neighbour] = pair - values[index];
        }
        return values;
    }

    /// <summary>Translate a drag captured against a snapshot onto sizes installed while the drag was active.</summary>
    public static double[] RebaseTrackSizes(IReadOnlyList<double> original, IReadOnlyList<double> desired, IReadOnlyList<double> current, double minimum)
    {
        ArgumentNullException.ThrowIfNull(original); ArgumentNullException.ThrowIfNull(desired); ArgumentNullException.ThrowIfNull(current);
        if (original.Count == 0 || desired.Count != original.Count || current.Count != original.Count || !double.IsFinite(minimum) || minimum <= 0 ||
            original.Any(value => !double.IsFinite(value) || value <= 0) || desired.Any(value => !double.IsFinite(value) || value < minimum) || current.Any(value => !double.IsFinite(value) || value <= 0))
            throw new ArgumentException("The table tracks changed. Resize the table again.", nameof(current));
        double originalTotal = original.Sum(), desiredTotal = desired.Sum(), currentTotal = current.Sum();
        if (!double.IsFinite(originalTotal) || !double.IsFinite(desiredTotal) || !double.IsFinite(currentTotal) || Math.Abs(originalTotal - desiredTotal) > Math.Max(.0001, originalTotal * .000001))
            throw new ArgumentException("Border resizing must preserve the table's total size.", nameof(desired));
        // Adds each track's drag change, desired minus original, onto the current sizes. Because
        // the changes sum to about zero, the current total is kept. Example: original [100,100],
        // desired [130,70], current [120,80] give [150,50]. Any result below the minimum throws.
        double[] values = Enumerable.Range(0, original.Count).Select(index => current[index] + desired[index] - original[index]).ToArray();
        if (values.Any(value => !double.IsFinite(value) || value < minimum)) throw new ArgumentException("The cell layout changed. Resize the table again.", nameof(current));
        return values;
    }
}

public static class SlidesTableClipboard
{
    /// <summary>
    /// The cap applies both to the UTF-16 length and to the UTF-8 byte count in ValidateSize.
    /// </summary>
    public const int MaximumCharacters = 8 * 1024 * 1024;

    /// <summary>Ordinary single-cell text is literal; multi-cell grids use the table parser below.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ParsePlainText(string text)
    {
        ValidateSize(text);
        // Text with no tab or line break becomes a 1×1 grid verbatim, commas and quotes included.
        // Other text is split on tabs only.
        return text.IndexOfAny(['\t', '\r', '\n']) >= 0 ? Parse(text, readCommas: false) : [[text]];
    }

    public static IReadOnlyList<IReadOnlyList<string>> Parse(string text) => Parse(text, readCommas: true);

    private static void ValidateSize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length > MaximumCharacters || System.Text.Encoding.UTF8.GetByteCount(text) > MaximumCharacters)
            throw new ArgumentException("The pasted range exceeds 8 MB.", nameof(text));
    }

    private static IReadOnlyList<string>[] Parse(string text, bool readCommas)
    {
        ValidateSize(text);
        bool quoted = false;
        char delimiter = readCommas ? ',' : '\t';
        // Sniffs the delimiter for comma mode. Scanning stops at the first unquoted line break, so
        // only the first record matters. An unquoted tab switches to tab-separated text. A quote
        // opens only at the start or after the current delimiter, and doubled quotes inside quotes
        // are skipped.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '"' && (quoted || i == 0 || text[i - 1] == delimiter))
            {
                if (quoted && i + 1 < text.Length && text[i + 1] == '"') { i++; continue; }
                quoted = !quoted;
            }
            else if (!quoted && text[i] == '\t') { delimiter = '\t'; break; }
            else if (!quoted && text[i] is '\n' or '\r') break;
        }

        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var current = new System.Text.StringBuilder();
        quoted = false;
        bool finishedQuotedCell = false;
        for (int i = 0; i < text.Length; i++)
        {
            char token = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is a literal quote and delimiters and line breaks
                // are kept as text. A single quote closes the cell, after which only a delimiter
                // or a line break may follow.
                if (token == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { current.Append('"'); i++; }
                    else { quoted = false; finishedQuotedCell = true; }
                }
                else current.Append(token);
            }
            else if (token == delimiter)
            {
                row.Add(current.ToString());
                current.Clear();
                finishedQuotedCell = false;
            }
            else if (token is '\n' or '\r')
            {
                // CRLF counts as one break; a lone CR or LF also ends a row.
                if (token == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(current.ToString());
                current.Clear();
                rows.Add(row);
                row = [];
                finishedQuotedCell = false;
            }
            else if (token == '"' && current.Length == 0 && !finishedQuotedCell) quoted = true;
            else if (finishedQuotedCell) throw new ArgumentException("Unexpected text after a quoted cell.", nameof(text));
            else current.Append(token);

            // Checked on every character, so oversized input fails before the whole text is read.
            if (row.Count > 256 || rows.Count > 1000)
                throw new ArgumentException("The pasted range is too large.", nameof(text));
        }
        if (quoted) throw new ArgumentException("The pasted range contains an unfinished quoted cell.", nameof(text));
        // Adds the final row unless the text ended with a line break after a completed row. So
        // "a\tb\n" gives [[a,b]] with no trailing empty row, and empty text gives [[""]].
        if (current.Length > 0 || row.Count > 0 || rows.Count == 0 || (text.Length > 0 && text[^1] is not ('\n' or '\r')))
        {
            row.Add(current.ToString());
            rows.Add(row);
        }
        // Rows is never empty here, so Max cannot fail.
        int columns = rows.Max(values => values.Count);
        if (rows.Count > 1000 || columns > 256 || (long)rows.Count * columns > 100000)
            throw new ArgumentException("Paste at most 1,000 rows, 256 columns and 100,000 cells.", nameof(text));
        // Pads short rows with empty strings so every row has the same column count.
        return rows.Select(values => values.Concat(Enumerable.Repeat(string.Empty, columns - values.Count)).ToArray()).ToArray();
    }

    public static string ToTsv(IReadOnlyList<IReadOnlyList<string>> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        // Rows are joined with CRLF and cells with tabs. Values containing a tab, CR, LF or quote
        // are wrapped in quotes with inner quotes doubled, the form Parse unquotes.
        return string.Join("\r\n", cells.Select(row => string.Join('\t', row.Select(value =>
            value.IndexOfAny(['\t', '\r', '\n', '"']) >= 0 ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value))));
    }
}
