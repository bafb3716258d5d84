/*
 * Builds the table context-menu items and the table operation requests they send. A text item
 * wraps a request factory that is called only when the item is clicked, so the request reads the
 * _tableRange selection current at that moment. A strict item runs an async action instead. Insert
 * requests add one row or column before the first or after the last selected index. Delete and
 * range requests cover the whole selection, counted inclusively.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>
    /// Picks the size along the track's axis: height for rows, width for columns.
    /// </summary>
    private static double TrackLength(RectValue track, bool rows) => rows ? track.Height : track.Width;
    /// <summary>
    /// Makes one cell value per string, each holding a single run that copies the typing run's
    /// formatting with only its text replaced.
    /// </summary>
    private static List<TableTextValue> TableTextRow(IReadOnlyList<string> row, EditTextRun typing)
        => row.Select(text => new TableTextValue { Runs = [typing with { Text = text }] }).ToList();
    private void AddTableTextItem(string text, Func<TableApplyRequest> operation)
    {
        var item = new MenuFlyoutItem { Text = text };
        AutomationProperties.SetName(item, text);
        // operation() runs on each click, so the request reflects the selection at that moment.
        item.Click += async (_, _) => await ApplyTableCommandAsync(operation(), null, null);
        TableContextMenu.Items.Add(item);
    }
    private void AddTableStrictItem(string text, Func<Task> action)
    {
        var item = new MenuFlyoutItem { Text = text };
        AutomationProperties.SetName(item, text);
        item.Click += async (_, _) => await action();
        TableContextMenu.Items.Add(item);
    }
    private Task CopyTableTextAsync() => CopyTableCellsAsync(false);
    private Task CopyTableStrictAsync() => CopyTableCellsAsync(true);
    /// <summary>
    /// Pastes whatever the system clipboard holds at the moment of the call.
    /// </summary>
    private Task PasteTableTextAsync() => PasteTableCellsAsync(Windows.ApplicationModel.DataTransfer.Clipboard.GetContent());
    private TableApplyRequest InsertRowBeforeRequest() => new() { Operation = "insert_rows", Index = _tableRange.FirstRow, Count = 1 };
    /// <summary>
    /// Inserts after the last selected row. With rows 2 to 4 selected, the index is 4 + 1 = 5.
    /// </summary>
    private TableApplyRequest InsertRowAfterRequest() => new() { Operation = "insert_rows", Index = _tableRange.LastRow + 1, Count = 1 };
    private TableApplyRequest InsertColumnBeforeRequest() => new() { Operation = "insert_columns", Index = _tableRange.FirstColumn, Count = 1 };
    private TableApplyRequest InsertColumnAfterRequest() => new() { Operation = "insert_columns", Index = _tableRange.LastColumn + 1, Count = 1 };
    /// <summary>
    /// Counts are inclusive. Selected rows 2 to 4 give Index 2 and Count 4 - 2 + 1 = 3.
    /// </summary>
    private TableApplyRequest DeleteRowsRequest() => new() { Operation = "delete_rows", Index = _tableRange.FirstRow, Count = _tableRange.LastRow - _tableRange.FirstRow + 1 };
    private TableApplyRequest DeleteColumnsRequest() => new() { Operation = "delete_columns", Index = _tableRange.FirstColumn, Count = _tableRange.LastColumn - _tableRange.FirstColumn + 1 };
    private TableApplyRequest MergeRequest() => new() { Operation = "merge", Range = TableRangeValue(_tableRange) };
    private TableApplyRequest SplitRequest() => new() { Operation = "split", Range = TableRangeValue(_tableRange) };
    private TableApplyRequest DistributeRowsRequest() => new() { Operation = "distribute_rows", Range = TableRangeValue(_tableRange) };
    private TableApplyRequest DistributeColumnsRequest() => new() { Operation = "distribute_columns", Range = TableRangeValue(_tableRange) };
    private TableApplyRequest ClearContentRequest() => new() { Operation = "clear", Range = TableRangeValue(_tableRange) };
}
