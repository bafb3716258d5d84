/*
 * Handles keyboard input while a slide table is in inline editing, and starts inline editing on a
 * double-tap. The key handler works in two modes. In cell-selection mode, keys act on the selected
 * range. In text mode (_tableTextMode), a cell's text editor keeps most keys. Handled keys set
 * args.Handled and return true; a false result leaves the key to the caller. Table edits go
 * through ApplyTableCommandAsync as named operations, and selection changes reach the view model
 * through SetTableSelection and then UpdateTableChrome.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas : UserControl
{
    private async Task<bool> OnInlineTableKeyAsync(KeyRoutedEventArgs args)
    {
        // Without an attached table snapshot and view model there is no inline table, so the key
        // is not consumed.
        if (_tableSnapshot is not { } snapshot || _viewModel is not { } viewModel) return false;
        var control = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        // Checked before plain Escape so that Ctrl+Escape discards the draft instead of committing
        // it.
        if (control && args.Key == VirtualKey.Escape) { args.Handled = true; CancelInlineTableDraft(); return true; }
        if (args.Key == VirtualKey.Escape)
        {
            args.Handled = true;
            if (_tableTextMode)
            {
                // The address and range are saved before finishing so they can be put back onto
                // the committed snapshot read afterwards.
                var address = _tableAddress; var range = _tableRange;
                if (!await FinishInlineTableAsync()) return true;
                // With no view lifetime, an already-cancelled token is passed, so the read is
                // requested as cancelled.
                var committed = await viewModel.ReadTableSnapshotAsync(_viewLifetime?.Token ?? new CancellationToken(true));
                if (committed is not null)
                {
                    _tableSnapshot = committed;
                    _inlineOrigin = viewModel;
                    _tableAddress = address; _tableRange = range; _tableTextMode = false;
                    viewModel.SetTableSelection(committed, range);
                    UpdateTableChrome();
                }
                Focus(FocusState.Programmatic);
            }
            else
            {
                // In selection mode Escape leaves the table and gives focus back to the table
                // element on the canvas.
                DetachInlineTableState();
                FocusCanvasObject(snapshot.ElementId);
            }
            return true;
        }
        if (control && args.Key == VirtualKey.A && !_tableTextMode)
        {
            args.Handled = true;
            // Selects every cell; for example, 3 rows by 4 columns gives the range (0,0) to (2,3).
            _tableRange = new(new(0, 0), new(snapshot.RowCount - 1, snapshot.ColumnCount - 1));
            viewModel.SetTableSelection(snapshot, _tableRange);
            UpdateTableChrome();
            return true;
        }
        // In text mode copy and cut are taken here only for multi-cell ranges; for a single cell
        // no later branch matches, so the method returns false and the editor copies its own text.
        if (control && args.Key is VirtualKey.C or VirtualKey.X && (!_tableTextMode || _tableRange.CellCount > 1))
        {
            args.Handled = true;
            await CopyTableCellsAsync(args.Key == VirtualKey.X);
            return true;
        }
        if (control && args.Key == VirtualKey.V)
        {
            args.Handled = true;
            var editor = _inlineEditor;
            var target = _tableRange;
            var clipboard = Clipboard.GetContent();
            // Always true in selection mode; in text mode true only for the native table format or
            // text containing a tab or line break.
            var hasTableText = !_tableTextMode ||
                clipboard.Contains(NativeTableClipboardFormat) ||
                (clipboard.Contains(StandardDataFormats.Text) &&
                (await clipboard.GetTextAsync()).IndexOfAny(['\t', '\n', '\r']) >= 0);
            // The clipboard read is awaited, so the table, view model or selection may have
            // changed meanwhile; the paste is then dropped, though the key still counts as
            // handled.
            if (!ReferenceEquals(snapshot, _tableSnapshot) || !ReferenceEquals(viewModel, _viewModel) ||
                _tableRange != target || viewModel.TableSelectionFor(snapshot) != target)
                return true;
            if (hasTableText)
                await PasteTableCellsAsync(clipboard);
            else if (ReferenceEquals(editor, _inlineEditor) && editor is not null && !editor.IsReadOnly)
                editor.Document.Selection.Paste(0);
            return true;
        }
        if (args.Key is VirtualKey.Delete or VirtualKey.Back && !_tableTextMode)
        {
            args.Handled = true;
            // Sends a clear command for the current selected range.
            await ApplyTableCommandAsync(new() { Operation = "clear", Range = TableRangeValue(_tableRange) });
            return true;
        }
        // Control plus Menu (Alt) chords resize tracks or change table structure.
        if (control && Down(VirtualKey.Menu))
        {
            var t = viewModel.TableSelectionFor(snapshot);
            if (shift && args.Key is VirtualKey.Up or VirtualKey.Right or VirtualKey.Down or VirtualKey.Left)
            {
                args.Handled = true; var rows = args.Key is VirtualKey.Up or VirtualKey.Down;
                // Current sizes along the resized axis: row heights for Up/Down, column widths for
                // Left/Right.
                var frames = SlidesTableInteraction.TrackFrames(snapshot.Display, snapshot.RowCount, snapshot.ColumnCount, snapshot.Frame.Width, snapshot.Frame.Height, rows).Select(f => rows ? f.Height : f.Width).ToArray();
                var index = rows ? t.Focus.Row : t.Focus.Column;
                var direction = args.Key is VirtualKey.Left or VirtualKey.Up ? -1.0 : 1.0;
                // Left/Up pass direction -1 and Right/Down +1, with minimum track sizes of 18 for
                // rows and 24 for columns; an ArgumentException from ResizeTrack is reported as a
                // failure.
                try { var sizes = SlidesTableInteraction.ResizeTrack(frames, index, direction, false, rows ? 18 : 24); await ApplyTableCommandAsync(new() { Operation = rows ? "resize_rows" : "resize_columns", Sizes = sizes.ToList() }); }
                catch (ArgumentException) { viewModel.ReportTableInputFailure("The table is smaller than its row or column minimum."); }
                return true;
            }
            // Inserts before the first or after the last selected row or column; for rows 2 to 4
            // selected, Down inserts at index 5. M merges the range and Shift+M splits it.
            var api = args.Key switch { VirtualKey.Up => new TableApplyRequest { Operation = "insert_rows", Index = t.FirstRow, Count = 1 }, VirtualKey.Down => new TableApplyRequest { Operation = "insert_rows", Index = t.LastRow + 1, Count = 1 }, VirtualKey.Left => new TableApplyRequest { Operation = "insert_columns", Index = t.FirstColumn, Count = 1 }, VirtualKey.Right => new TableApplyRequest { Operation = "insert_columns", Index = t.LastColumn + 1, Count = 1 }, VirtualKey.M => new TableApplyRequest { Operation = shift ? "split" : "merge", Range = TableRangeValue(t) }, _ => null };
            // Any other key falls through to the checks below.
            if (api is not null) { args.Handled = true; await ApplyTableCommandAsync(api); return true; }
        }
        if (args.Key == VirtualKey.Enter && !_tableTextMode) { args.Handled = true; await OpenTableCellAsync(_tableRange.Focus); return true; }
        if (!control && !Down(VirtualKey.Menu) && args.Key is VirtualKey.Tab or VirtualKey.Up or VirtualKey.Right or VirtualKey.Down or VirtualKey.Left)
        {
            // In text mode Shift+arrow is left to the editor for extending its text selection.
            if (shift && args.Key != VirtualKey.Tab && _tableTextMode) return false;
            args.Handled = true;
            var to = args.Key == VirtualKey.Tab ? (shift ? SlidesTableInteractionNavigation.Previous : SlidesTableInteractionNavigation.Next) : args.Key == VirtualKey.Left ? SlidesTableInteractionNavigation.Left : args.Key == VirtualKey.Right ? SlidesTableInteractionNavigation.Right : args.Key == VirtualKey.Up ? SlidesTableInteractionNavigation.Up : SlidesTableInteractionNavigation.Down;
            // Moves from the edited cell in text mode, otherwise from the range's focus cell.
            var action = SlidesTableInteraction.Navigate(SlidesTableInteraction.Cells(snapshot.Display, snapshot.Frame.Width, snapshot.Frame.Height), _tableTextMode ? _tableAddress : _tableRange.Focus, to);
            if (action.AppendRow)
            {
                // Tabbing past the end appends a row at index RowCount (3 for a 3-row table) and
                // opens its first cell after re-reading the snapshot.
                var column = 0; var newRow = snapshot.RowCount;
                if (!await ApplyTableCommandAsync(new() { Operation = "insert_rows", Index = newRow, Count = 1 })) return true;
                var committed = await viewModel.ReadTableSnapshotAsync();
                if (committed is not null) { _tableSnapshot = committed; await OpenTableCellAsync(new(newRow, column)); }
            }
            else if (shift && args.Key != VirtualKey.Tab)
            {
                // In selection mode Shift+arrow extends the range by moving only its focus cell.
                _tableRange = _tableRange.WithFocus(action.Address);
                viewModel.SetTableSelection(snapshot, _tableRange);
                UpdateTableChrome();
            }
            else await OpenTableCellAsync(action.Address);
            return true;
        }
        return false;
    }

    private async void InlineTableEditDoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        if (RenderedSurface.HitTest(args.GetPosition(RenderedSurface)) is not { } hit) return;
        args.Handled = true;
        // Pending drag and marquee gestures are cancelled so they do not continue into the edit
        // session.
        CancelDrag(); CancelMarquee();
        // Tables enter inline table editing at the tapped point; any other hit element gets inline
        // text editing.
        if (_viewModel?.DisplayList?.Elements.Any(e => e.Kind == "table" && e.SourceId == hit) == true)
            await TryBeginInlineTableAsync(hit, args.GetPosition(RenderedSurface));
        else await BeginInlineTextAsync(hit);
    }
}
