/*
 * Validates table preview and clipboard requests for the slides editor. Each public call runs
 * through RunAsync, which checks the table snapshot before and after the native call, caps the
 * size of the JSON reply, deserializes it and checks its structure before returning the result.
 * RequireTableSnapshotAsync is the shared gate. It ties a snapshot to this editor and to the deck
 * state it was taken from. The static validators bound counts, require finite numbers, limit
 * strings to fixed vocabularies and check colors, and all of them report failure as a Validation
 * SlidesException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;
namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns the deserialized preview only when RunAsync reports success, and null in every other
    /// case.
    /// </summary>
    public async Task<DisplayTable?> ReadTableStylePreviewAsync(SlidesTableSnapshot snapshot, TableStyleValue style, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(style);
        // Captures a shallow copy of the style record before any await, so the request is built
        // from this copy.
        var captured = style with { };
        DisplayTable? result = null;
        return await RunAsync(async () =>
        {
            // Checks the snapshot before calling native code.
            await RequireTableSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(true);
            var request = new TablePreviewRequest { Id = snapshot.ElementId, SlideId = snapshot.SlideId, ExpectedRevision = snapshot.Revision, Style = captured };
            var json = await CallTableNativeAsync("table.preview", System.Text.Json.JsonSerializer.Serialize(request, TableJsonContext.Default.TablePreviewRequest), cancellationToken).ConfigureAwait(true);
            // The limit is on the string's Length in UTF-16 characters, which is 16,777,216.
            if (json.Length > 16 * 1024 * 1024) throw TableFailure("The table preview exceeds 16 MB.");
            result = System.Text.Json.JsonSerializer.Deserialize(json, SlidesJsonContext.Default.DisplayTable) ?? throw TableFailure("The table preview is unavailable.");
            // Uses the default bounds of 1,000 rows and 256 columns, and rejects zero column
            // widths and zero row heights.
            ValidateTableProjection(result);
            // A second check after the native call catches a deck that changed while the call was
            // running, so a preview of stale data is not returned.
            await RequireTableSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(true);
        }, false, true, false, false, false, cancellationToken) ? result : null;
    }

    public async Task<TableClipboardValue?> ReadTableClipboardAsync(SlidesTableSnapshot snapshot, SlidesTableRange range, CancellationToken cancellationToken = default)
    {
        TableClipboardValue? result = null;
        return await RunAsync(async () =>
        {
            await RequireTableSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(true);
            // Both ends of the selection must be inside the table before the range is sent as
            // first/last row and column bounds.
            if (!TableContains(snapshot, range.Anchor) || !TableContains(snapshot, range.Focus)) throw TableFailure("Choose cells inside the table.");
            var request = new TableCopyRequest { Id = snapshot.ElementId, SlideId = snapshot.SlideId, ExpectedRevision = snapshot.Revision, Range = new TableRangeValue { StartRow = range.FirstRow, StartColumn = range.FirstColumn, EndRow = range.LastRow, EndColumn = range.LastColumn } };
            var json = await CallTableNativeAsync("table.copy", System.Text.Json.JsonSerializer.Serialize(request, TableJsonContext.Default.TableCopyRequest), cancellationToken).ConfigureAwait(true);
            if (json.Length > 16 * 1024 * 1024) throw TableFailure("The copied table range exceeds 16 MB.");
            result = System.Text.Json.JsonSerializer.Deserialize(json, TableJsonContext.Default.TableClipboardValue) ?? throw TableFailure("The copied table range is unavailable.");
            ValidateTableClipboard(result);
            await RequireTableSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(true);
        }, false, true, false, false, false, cancellationToken) ? result : null;
    }

    /// <summary>
    /// Runs only the snapshot gate and reports through RunAsync's boolean whether the snapshot is
    /// still current.
    /// </summary>
    public Task<bool> ValidateTableScopeAsync(SlidesTableSnapshot snapshot, CancellationToken cancellationToken = default) =>
        RunAsync(() => RequireTableSnapshotAsync(snapshot, cancellationToken), false, true, false, false, false, cancellationToken);

    private async Task RequireTableSnapshotAsync(SlidesTableSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Reference identity means a snapshot taken by another view model instance is rejected
        // even if its data is equal.
        if (!ReferenceEquals(snapshot.Owner, this) || snapshot.Locked)
            throw TableFailure("This table is locked or belongs to another editor.");
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
        // The snapshot is stale if the local document revision is ahead of the deck summary or the
        // snapshot's source no longer matches that summary.
        if (_document.Revision > summary.Revision || !snapshot.Source.Matches(summary)) throw TableFailure("The table or selection changed. Reopen the table editor.");
    }

    /// <summary>
    /// Raises change notifications for the three properties that depend on the pending table draft.
    /// </summary>
    private void NotifyTableDraft()
    {
        OnPropertyChanged(nameof(HasPendingTableDraft));
        OnPropertyChanged(nameof(PendingTableDraft));
        OnPropertyChanged(nameof(StorageStatus));
    }

    private async Task<string> CallTableNativeAsync(string function, string request, CancellationToken cancellationToken)
    {
        // Only Unsupported and Bridge errors are translated into a message for the function that
        // failed; every other SlidesException propagates unchanged.
        try { return await _document.CallAsync(function, request, cancellationToken).ConfigureAwait(true); }
        catch (SlidesException exception) when (exception.Code is SlidesErrorCode.Unsupported or SlidesErrorCode.Bridge)
        {
            throw TableFailure(function == "table.copy"
                ? "Copying table ranges is unavailable in this version. Your table and clipboard are unchanged."
                : function == "table.preview"
                    ? "The table style preview is unavailable in this version. Your table is unchanged."
                    : "This table operation is unavailable in this version. Your table is unchanged.");
        }
    }
    /// <summary>
    /// Indices are zero-based, so in a 3×4 table row 3 or column 4 falls outside.
    /// </summary>
    private static bool TableContains(SlidesTableSnapshot snapshot, SlidesTableAddress address) =>
        address.Row >= 0 && address.Column >= 0 && address.Row < snapshot.RowCount && address.Column < snapshot.ColumnCount;
    private static void ValidateTableOperation(SlidesTableSnapshot snapshot, TableApplyRequest request)
    {
        // Only these fifteen operation names are accepted, and they are matched exactly, including
        // case.
        if (request.Operation is not ("insert_rows" or "delete_rows" or "resize_rows" or "insert_columns" or "delete_columns" or "resize_columns" or "merge" or "split" or "clear" or "paste" or "style" or "distribute_rows" or "distribute_columns" or "format" or "set_cell")) throw TableFailure("Choose an available table operation.");
        // Range ends are inclusive and must be ordered. For a 5-row table, EndRow 5 fails and
        // EndRow 4 passes.
        if (request.Range is { } range && (range.StartRow < 0 || range.StartColumn < 0 || range.EndRow < range.StartRow || range.EndColumn < range.StartColumn || range.EndRow >= snapshot.RowCount || range.EndColumn >= snapshot.ColumnCount)) throw TableFailure("Choose cells inside this table.");
        // A null Index or Count passes. Count must be between 1 and 1,000, and every size must be
        // a finite value of at least 1.
        if (request.Index is < 0 || request.Count is <= 0 or > 1_000 ||
            request.Sizes?.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 1D) == true) throw TableFailure("Choose valid table dimensions.");
        if (request.Text is { } text) ValidateTableText(text);
        if (request.Format is { } format) ValidateTableFormat(format);
        if (request.Clipboard is { } clipboard) ValidateTableClipboard(clipboard);
        if (request.Cells is { } cells)
        {
            // A paste grid needs 1–1,000 rows, a first row of 1–256 cells, at most 100,000 cells
            // in total, and every row as wide as the first. For example, 500 rows × 256 columns is
            // 128,000 cells and fails even though each dimension is in range. A null row also
            // fails.
            if (cells.Count == 0 || cells.Count > 1000 || cells[0] is not { Count: >= 1 and <= 256 } || (long)cells.Count * cells[0].Count > 100000 || cells.Any(row => row is not { Count: var width } || width != cells[0].Count)) throw TableFailure("Paste a rectangular range of at most 100,000 cells.");
            foreach (var row in cells) foreach (var value in row) ValidateTableText(value);
        }
    }
    /// <summary>
    /// Returns true only for a format operation whose format object is present with every field
    /// null and whose text style is absent or has every field null. A null Format yields false.
    /// </summary>
    private static bool IsEmptyTableOperation(TableApplyRequest request) => request.Operation == "format" && request.Format is { Alignment: null, VerticalAlignment: null, Padding: null, Fill: null, BorderPreset: null, Edges: null, BorderWidth: null, BorderColor: null, BorderDash: null, Header: null } format && (request.Format.TextStyle is null or { FontFamily: null, FontSize: null, Bold: null, Italic: null, Underline: null, Color: null });

    private static void ValidateTableFormat(TableCellFormatValue format)
    {
        // Null leaves a property unchanged. Otherwise, each value must come from its allowed set,
        // colors must be valid, and border width must be finite and between 0 and 20.
        if (format.Alignment is not (null or "left" or "center" or "right" or "justify" or "decimal") ||
            format.VerticalAlignment is not (null or "top" or "center" or "bottom") ||
            format.Fill is { } fill && !ValidTableColor(fill) ||
            format.BorderColor is { } border && !ValidTableColor(border) ||
            format.BorderWidth is { } width && (double.IsNaN(width) || double.IsInfinity(width) || width < 0 || width > 20) ||
            format.BorderDash is not (null or "solid" or "dash" or "dot" or "dashDot")) throw TableFailure("Choose valid table cell formatting.");
        // Each of the four padding sides is checked on its own.
        if (format.Padding is { } padding && new[] { padding.Left, padding.Right, padding.Top, padding.Bottom }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1000)) throw TableFailure("Choose finite cell padding between 0 and 1,000 points.");
        // Font size must be greater than 0 and at most 1,000. A font family must not be blank and
        // must be at most 512 characters.
        if (format.TextStyle is { } text && (text.FontSize is { } size && (double.IsNaN(size) || double.IsInfinity(size) || size <= 0 || size > 1000) || text.FontFamily is { } family && (string.IsNullOrWhiteSpace(family) || family.Length > 512) || text.Color is { } color && !ValidTableColor(color))) throw TableFailure("Choose valid text formatting for the selected cells.");
    }
    private static void ValidateTableClipboard(TableClipboardValue payload)
    {
        // The clipboard grid follows the same shape rules as a paste grid, and its Version must be
        // exactly 1. Zero column widths and row heights are allowed here.
        if (payload.Version != 1 || payload.Cells is not { Count: >= 1 and <= 1000 } || payload.Cells[0] is not { Count: >= 1 and <= 256 } || (long)payload.Cells.Count * payload.Cells[0].Count > 100000 || payload.Cells.Any(row => row is not { Count: var width } || width != payload.Cells[0].Count) || payload.ColumnWidths is null || payload.RowHeights is null || payload.Merges is null || payload.CellFormats is null || payload.ColumnWidths.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0) || payload.RowHeights.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0)) throw TableFailure("The native table clipboard range is invalid.");
        // These totals run across the whole payload and are checked after each cell, so an
        // oversized payload stops early. For example, 100,001 single-run cells fail on the count
        // limit alone, even before the 100,000-cell grid limit is considered.
        long total = 0; long runs = 0;
        foreach (var row in payload.Cells)
        {
            foreach (var value in row)
            {
                ValidateTableText(value); runs += value.Runs.Count;
                // Measures UTF-8 bytes, so a multi-byte character adds more than 1 to the 8 MiB
                // (8,388,608-byte) budget.
                foreach (var run in value.Runs) total += System.Text.Encoding.UTF8.GetByteCount(run.Text);
                if (total > 8 * 1024 * 1024 || runs > 100000) throw TableFailure("The native table clipboard range exceeds its text limit.");
            }
        }
    }
    private static void ValidateTableProjection(DisplayTable table, int rowCount = 1000, int columnCount = 256, bool allowZeroWidth = false, bool allowZeroHeight = false)
    {
        // Every cell's span must end within rowCount and columnCount. For example, Row 998 with
        // RowSpan 3 ends at 1,001, which exceeds 1,000 and fails. The long addition keeps a huge
        // span from overflowing int and wrapping to a value that would pass.
        if (table.Cells is not { Count: >= 1 and <= 100000 } || table.ColumnWidths is null || table.RowHeights is null || table.BorderColor is null || double.IsNaN(table.BorderWidth) || double.IsInfinity(table.BorderWidth) || table.BorderWidth < 0 || !ValidTableColor(table.BorderColor) || table.ColumnWidths.Count > columnCount || table.RowHeights.Count > rowCount || table.ColumnWidths.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || (value == 0 && !allowZeroWidth)) || table.RowHeights.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || (value == 0 && !allowZeroHeight)) ||
            table.Cells.Any(cell => cell is null || cell.Row < 0 || cell.Column < 0 || cell.RowSpan < 1 || cell.ColumnSpan < 1 || cell.Row + (long)cell.RowSpan > rowCount || cell.Column + (long)cell.ColumnSpan > columnCount || cell.Text is null || cell.Insets is null || !ValidTableInsets(cell.Insets) || cell.Text.Paragraphs is null || cell.Text.Paragraphs.Any(paragraph => paragraph is null || paragraph.Runs is null || paragraph.Runs.Any(run => run is null))))
            throw TableFailure("The table's rendered cells are invalid.");
    }
    /// <summary>
    /// Each inset must be finite and non-negative. There is no upper bound.
    /// </summary>
    private static bool ValidTableInsets(InsetsValue padding) => double.IsFinite(padding.Left) && padding.Left >= 0 && double.IsFinite(padding.Right) && padding.Right >= 0 && double.IsFinite(padding.Top) && padding.Top >= 0 && double.IsFinite(padding.Bottom) && padding.Bottom >= 0;
    /// <summary>
    /// A valid color has exactly six hex digits with no leading sign, in either letter case, and an
    /// opacity between 0 and 1 inclusive.
    /// </summary>
    private static bool ValidTableColor(ColorValue color) => color.Hex is { Length: 6 } hex && hex.All(Uri.IsHexDigit) && double.IsFinite(color.Opacity) && color.Opacity >= 0 && color.Opacity <= 1;
    private static void ValidateTableText(TableTextValue value)
    {
        // Unlike ValidateTableFormat, a null alignment fails here. Baseline shift is limited to
        // ±10, while letter spacing is limited to ±1,000.
        if (value is null || value.Runs is null || value.Alignment is not ("left" or "center" or "right" or "justify" or "decimal") || value.VerticalAlignment is not ("top" or "center" or "bottom") || value.Runs.Count > 100000 || value.Runs.Any(run => run is null || run.Text is null || run.FontSize is { } size && (!double.IsFinite(size) || size <= 0 || size > 1000) || run.FontWeight is { } weight && (!double.IsFinite(weight) || weight <= 0 || weight > 1000) || run.LetterSpacing is { } spacing && (!double.IsFinite(spacing) || Math.Abs(spacing) > 1000) || run.BaselineShift is { } shift && (!double.IsFinite(shift) || Math.Abs(shift) > 10) || run.Color is { } color && !ValidTableColor(color)))
            throw TableFailure("A table cell has invalid text or typography.");
    }
    /// <summary>
    /// Returns the value of the named property only when exactly one property has that
    /// case-sensitive name and the value has the requested JSON kind. A duplicated name is treated
    /// as ambiguous and fails.
    /// </summary>
    private static JsonElement TableProperty(JsonElement source, string name, JsonValueKind kind)
    {
        if (source.ValueKind != JsonValueKind.Object) throw TableFailure("The table's authored data is unavailable.");
        var matches = source.EnumerateObject().Where(property => property.NameEquals(name)).ToArray();
        if (matches.Length != 1 || matches[0].Value.ValueKind != kind) throw TableFailure("The table's authored data is incomplete or ambiguous.");
        return matches[0].Value;
    }
    /// <summary>
    /// Only builds the exception. Callers decide whether to throw it.
    /// </summary>
    private static SlidesException TableFailure(string message) => new(SlidesErrorCode.Validation, message);
}
