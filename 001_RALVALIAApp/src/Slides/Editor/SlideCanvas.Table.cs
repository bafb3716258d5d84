/*
 * Handles table editing on the slide canvas: copying, cutting and pasting cell ranges, the context
 * menu and header buttons that send structural commands, and resizing rows and columns by dragging
 * or with the keyboard. Every change goes through ApplyTableCommandAsync, which checks the view
 * model, table scope and cancellation token, finishes the inline cell edit, rereads the table, and
 * only then applies the request and restores a clamped selection. A track drag keeps a
 * TableTrackResize in _tableResize and rewrites the displayed list with preview sizes on each
 * delta until the drag completes and commits them. Each step after an await rechecks that
 * _viewModel is still the view model it started with.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System.Globalization;
using System.Text.Json;
using RALVALIA.App.Slides.Rendering;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas : UserControl
{
    /// <summary>
    /// Returns true only when the view model reports that the apply succeeded. Callers can pass
    /// expected and expectedRange to pin the snapshot and selection they measured against;
    /// otherwise the current _tableSnapshot and _tableRange are used.
    /// </summary>
    private async Task<bool> ApplyTableCommandAsync(
        TableApplyRequest operation,
        SlidesTableSnapshot? expected = null,
        SlidesTableRange? expectedRange = null)
    {
        // Captures the view model, snapshot and range before any await, so later checks compare
        // against the state the command started from rather than the state after a switch.
        var origin = _viewModel;
        var intent = expected ?? _tableSnapshot;
        var range = expectedRange ?? _tableRange;
        // Without a view lifetime the token is already cancelled, so the guard below returns false
        // without touching the model.
        var token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        // The checks run in order and stop at the first failure: the scope must still be valid,
        // the view model must not have changed during that await, and any inline cell edit must
        // finish successfully before the table is changed.
        if (origin is null ||
            intent is null ||
            token.IsCancellationRequested ||
            !await origin.ValidateTableScopeAsync(intent, token) ||
            origin != _viewModel ||
            !await FinishInlineTableAsync())
        {
            return false;
        }

        // Rereads the table after the inline edit has finished, because that edit can change it; a
        // snapshot for a different element or slide means the target moved, so the command is
        // dropped.
        var snapshot = await origin.ReadTableSnapshotAsync(token);
        if (snapshot is null ||
            snapshot.ElementId != intent.ElementId ||
            snapshot.SlideId != intent.SlideId ||
            origin != _viewModel ||
            token.IsCancellationRequested)
        {
            return false;
        }
        // Resize sizes were measured against the intent snapshot's geometry, so they are rebased
        // onto the tracks of the current snapshot, with a floor of 18 for rows and 24 for columns.
        if ((operation.Operation is "resize_rows" or "resize_columns") &&
            operation.Sizes is { } currentSizes)
        {
            // The same flag picks heights or widths from each track frame below.
            var rows = operation.Operation == "resize_rows";
            var sourceTracks = SlidesTableInteraction.TrackFrames(
                intent.Display, intent.RowCount, intent.ColumnCount,
                intent.Frame.Width, intent.Frame.Height, rows);
            var currentTracks = SlidesTableInteraction.TrackFrames(
                snapshot.Display, snapshot.RowCount, snapshot.ColumnCount,
                snapshot.Frame.Width, snapshot.Frame.Height, rows);
            try
            {
                operation = operation with
                {
                    Sizes = SlidesTableInteraction.RebaseTrackSizes(
                        sourceTracks.Select(track => rows ? track.Height : track.Width).ToArray(),
                        currentSizes,
                        currentTracks.Select(track => rows ? track.Height : track.Width).ToArray(),
                        rows ? 18 : 24).ToList()
                };
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from rebasing is shown to the user through the view model,
                // and the command fails without applying anything.
                origin.ReportTableInputFailure(ex.Message);
                return false;
            }
        }
        // The apply uses the freshly read snapshot, not intent, so it works on the table as it is
        // now.
        var success = await origin.ApplyTableAsync(snapshot, operation, _viewLifetime?.Token ?? new CancellationToken(canceled: true));
        if (success)
        {
            // After a successful apply the table is read again so that selection and chrome follow
            // the new row and column counts.
            var refreshed = await origin.ReadTableSnapshotAsync();
            if (refreshed is not null && origin == _viewModel && !token.IsCancellationRequested)
            {
                _tableSnapshot = refreshed;
                _inlineOrigin = origin;
                // Leaves cell-text mode, so the restored selection is a cell range rather than a
                // text caret.
                _tableTextMode = false;
                // Clamps the pre-command range into the new bounds; for example, rows 3 to 5 in a
                // table cut down to 4 rows become Math.Min(3,3) to Math.Min(5,3), which is row 3
                // only. The range is not shifted for inserted rows.
                _tableRange = new SlidesTableRange(
                    new SlidesTableAddress(Math.Min(range.FirstRow, refreshed.RowCount - 1), Math.Min(range.FirstColumn, refreshed.ColumnCount - 1)),
                    new SlidesTableAddress(Math.Min(range.LastRow, refreshed.RowCount - 1), Math.Min(range.LastColumn, refreshed.ColumnCount - 1)));
                // The selection is pushed to the view model before the chrome is rebuilt, so the
                // handles are drawn for the refreshed table.
                origin.SetTableSelection(refreshed, _tableRange);
                UpdateTableChrome();
            }
        }
        return success;
    }

    /// <summary>
    /// Runs the same guard as ApplyTableCommandAsync, asks the view model for the selected cells as
    /// a clipboard value, and puts them on the system clipboard both as tab-separated text and in
    /// the native JSON format.
    /// </summary>
    private async Task CopyTableCellsAsync(bool cut)
    {
        var origin = _viewModel;
        var intent = _tableSnapshot;
        var range = _tableRange;
        var token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        if (origin is null ||
            intent is null ||
            !await origin.ValidateTableScopeAsync(intent, token) ||
            origin != _viewModel ||
            !await FinishInlineTableAsync())
        {
            return;
        }
        var snapshot = await origin.ReadTableSnapshotAsync(token);
        if (snapshot is null ||
            snapshot.ElementId != intent.ElementId ||
            snapshot.SlideId != intent.SlideId ||
            origin != _viewModel ||
            token.IsCancellationRequested)
        {
            return;
        }
        var value = await origin.ReadTableClipboardAsync(snapshot, range, token);
        if (value is null || origin != _viewModel || token.IsCancellationRequested)
        {
            return;
        }
        // Each cell becomes plain text by joining the text of its runs, dropping run formatting,
        // for the tab-separated form.
        var rows = value.Cells.Select(row => (IReadOnlyList<string>)row.Select(cell => string.Concat(cell.Runs.Select(r => r.Text))).ToArray()).ToArray();
        // A cut requests Move, so a paste target can tell it apart from a copy.
        var package = new DataPackage { RequestedOperation = cut ? DataPackageOperation.Move : DataPackageOperation.Copy };
        package.SetText(SlidesTableClipboard.ToTsv(rows));
        package.SetData(NativeTableClipboardFormat, JsonSerializer.Serialize(value, TableJsonContext.Default.TableClipboardValue));
        // The clipboard is filled before the clear, so the copied cells stay there even if
        // clearing fails.
        Clipboard.SetContent(package);
        if (cut)
        {
            // Passes the copied snapshot and range so the clear targets exactly the cells that
            // were copied, even if the selection changes meanwhile.
            await ApplyTableCommandAsync(new TableApplyRequest { Operation = "clear", Range = TableRangeValue(range) }, snapshot, range);
        }
    }

    /// <summary>
    /// Prefers the native table format, which keeps run formatting, and falls back to plain
    /// clipboard text parsed into rows.
    /// </summary>
    private async Task PasteTableCellsAsync(DataPackageView clipboard)
    {
        var origin = _viewModel;
        var intent = _tableSnapshot;
        var range = _tableRange;
        var token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        if (origin is null ||
            intent is null ||
            !await origin.ValidateTableScopeAsync(intent, token) ||
            origin != _viewModel ||
            !await FinishInlineTableAsync())
        {
            return;
        }
        var snapshot = await origin.ReadTableSnapshotAsync(token);
        if (snapshot is null ||
            snapshot.ElementId != intent.ElementId ||
            snapshot.SlideId != intent.SlideId ||
            origin != _viewModel ||
            token.IsCancellationRequested)
        {
            return;
        }
        // The native value carries both its cells and the whole clipboard value, so the view model
        // receives the formatted runs.
        if (clipboard.Contains(NativeTableClipboardFormat))
        {
            try
            {
                var raw = await clipboard.GetDataAsync(NativeTableClipboardFormat);
                var json = raw.ToString();
                var value = JsonSerializer.Deserialize(json, TableJsonContext.Default.TableClipboardValue);
                if (value is not null)
                {
                    await ApplyTableCommandAsync(new TableApplyRequest
                    {
                        Operation = "paste",
                        Range = TableRangeValue(range),
                        Cells = value.Cells,
                        Clipboard = value
                    }, snapshot, range);
                    // Returns after a native paste whatever its result, so text is not pasted a
                    // second time.
                    return;
                }
            }
            catch
            {
                // Any failure to read or deserialize the native value is reported and the text
                // path below is tried; a null value also falls through, but without a report.
                origin.ReportTableInputFailure("The native table clipboard value was unavailable; RALVALIA used the system clipboard text instead.");
            }
        }
        // Without text on the clipboard, the paste does nothing.
        if (!clipboard.Contains(StandardDataFormats.Text))
        {
            return;
        }
        var text = await clipboard.GetTextAsync();
        // Each parsed text row becomes a table row through TableTextRow, formatted like the first
        // run of the focused cell, or a default run if that cell has none.
        await ApplyTableCommandAsync(new TableApplyRequest
        {
            Operation = "paste",
            Range = TableRangeValue(range),
            Cells = SlidesTableClipboard.ParsePlainText(text).Select(row => TableTextRow(row, snapshot.Cell(range.Focus).Runs.FirstOrDefault() ?? new EditTextRun())).ToList(),
            Clipboard = null
        }, snapshot, range);
    }

    /// <summary>
    /// Builds the table context menu. The local action helper runs any task on click, while command
    /// builds its request only when clicked, so it reads _tableRange at click time rather than when
    /// the menu was made.
    /// </summary>
    private MenuFlyout MakeTableContextMenu()
    {
        var menu = new MenuFlyout();
        void action(string title, Func<Task> run)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += async (_, _) => await run();
            menu.Items.Add(item);
        }
        void command(string title, Func<TableApplyRequest> request)
        {
            var item = new MenuFlyoutItem { Text = title };
            item.Click += async (_, _) => await ApplyTableCommandAsync(request());
            menu.Items.Add(item);
        }
        action("Copy Cells", async () => await CopyTableCellsAsync(false));
        action("Cut Cells", async () => await CopyTableCellsAsync(true));
        // The clipboard content is read when Paste is clicked, not when the menu is built.
        action("Paste Cells", async () => await PasteTableCellsAsync(Clipboard.GetContent()));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Row inserts go before the first or after the last selected row; for a selection of rows
        // 2 to 4, Above inserts at 2 and Below at 5. Column inserts work the same way.
        command("Insert Row Above", () => new TableApplyRequest { Operation = "insert_rows", Index = _tableRange.FirstRow, Count = 1 });
        command("Insert Row Below", () => new TableApplyRequest { Operation = "insert_rows", Index = _tableRange.LastRow + 1, Count = 1 });
        command("Insert Column Left", () => new TableApplyRequest { Operation = "insert_columns", Index = _tableRange.FirstColumn, Count = 1 });
        command("Insert Column Right", () => new TableApplyRequest { Operation = "insert_columns", Index = _tableRange.LastColumn + 1, Count = 1 });
        // Delete, merge, split, distribute and clear send the whole selected range and leave its
        // meaning to the view model.
        command("Delete Rows", () => new TableApplyRequest { Operation = "delete_rows", Range = TableRangeValue(_tableRange) });
        command("Delete Columns", () => new TableApplyRequest { Operation = "delete_columns", Range = TableRangeValue(_tableRange) });
        menu.Items.Add(new MenuFlyoutSeparator());
        command("Merge Cells", () => new TableApplyRequest { Operation = "merge", Range = TableRangeValue(_tableRange) });
        command("Split Cells", () => new TableApplyRequest { Operation = "split", Range = TableRangeValue(_tableRange) });
        command("Distribute Rows Evenly", () => new TableApplyRequest { Operation = "distribute_rows", Range = TableRangeValue(_tableRange) });
        command("Distribute Columns Evenly", () => new TableApplyRequest { Operation = "distribute_columns", Range = TableRangeValue(_tableRange) });
        command("Clear Contents", () => new TableApplyRequest { Operation = "clear", Range = TableRangeValue(_tableRange) });
        return menu;
    }

    /// <summary>
    /// Adds a numbered select button beside each row and above each column, plus an insert button
    /// at each track's trailing edge. Pixel sizes are divided by scale so they stay the same on
    /// screen at any zoom; at scale 2 the 22-pixel gutter becomes 11 table units.
    /// </summary>
    private void AddTableHeaderHandles(SlidesTableSnapshot snapshot, double scale)
    {
        var frame = snapshot.Frame;
        var rows = SlidesTableInteraction.TrackFrames(
            snapshot.Display, snapshot.RowCount, snapshot.ColumnCount, frame.Width, frame.Height, true);
        for (var row = 0; row < rows.Count; row++)
        {
            var rect = rows[row];
            // Copies the loop variable, since the for loop variable is shared across iterations
            // and a click handler would otherwise see its final value.
            var rowIndex = row;
            var button = new Button
            {
                Content = (row + 1).ToString(CultureInfo.InvariantCulture),
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
            };
            AutomationProperties.SetName(button, $"Select table row {row + 1}");
            // Selecting a row spans every column, from column 0 to ColumnCount - 1.
            button.Click += async (_, _) => await SelectTableRangeAsync(new SlidesTableRange(
                new SlidesTableAddress(rowIndex, 0),
                new SlidesTableAddress(rowIndex, snapshot.ColumnCount - 1)));
            PlaceTableControl(button, new RectValue
            {
                X = -22 / scale,
                Y = rect.Y,
                Width = 20 / scale,
                Height = rect.Height,
            }, frame, scale);
            TableChrome.Children.Add(button);

            // The plus straddles the row's bottom edge, starting 7 screen pixels above it and 16
            // pixels tall, and inserts directly below that row.
            AddTablePlus(frame, scale, new RectValue
            {
                X = -20 / scale,
                Y = rect.Y + rect.Height - 7 / scale,
                Width = 16 / scale,
                Height = 16 / scale,
            }, $"Insert row below {row + 1}", () => new TableApplyRequest
            {
                Operation = "insert_rows",
                Index = rowIndex + 1,
                Count = 1,
            });
        }
        var columns = SlidesTableInteraction.TrackFrames(
            snapshot.Display, snapshot.RowCount, snapshot.ColumnCount, frame.Width, frame.Height, false);
        for (var column = 0; column < columns.Count; column++)
        {
            var rect = columns[column];
            var columnIndex = column;
            var button = new Button
            {
                Content = (column + 1).ToString(CultureInfo.InvariantCulture),
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
            };
            AutomationProperties.SetName(button, $"Select table column {column + 1}");
            // Selecting a column spans every row, from row 0 to RowCount - 1.
            button.Click += async (_, _) => await SelectTableRangeAsync(new SlidesTableRange(
                new SlidesTableAddress(0, columnIndex),
                new SlidesTableAddress(snapshot.RowCount - 1, columnIndex)));
            PlaceTableControl(button, new RectValue
            {
                X = rect.X,
                Y = -22 / scale,
                Width = rect.Width,
                Height = 20 / scale,
            }, frame, scale);
            TableChrome.Children.Add(button);

            // Same placement as the row plus, across the column's right edge; it inserts a column
            // to the right of this one.
            AddTablePlus(frame, scale, new RectValue
            {
                X = rect.X + rect.Width - 7 / scale,
                Y = -20 / scale,
                Width = 16 / scale,
                Height = 16 / scale,
            }, $"Insert column right of {column + 1}", () => new TableApplyRequest
            {
                Operation = "insert_columns",
                Index = columnIndex + 1,
                Count = 1,
            });
        }
    }

    /// <summary>
    /// The insert button is invisible until hovered or focused, so it does not clutter the table;
    /// the request is built only when clicked.
    /// </summary>
    private void AddTablePlus(RectValue frame, double scale, RectValue rect, string name, Func<TableApplyRequest> operation)
    {
        var button = new Button
        {
            Content = "+",
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Opacity = 0,
        };
        AutomationProperties.SetName(button, name);
        button.PointerEntered += (_, _) => button.Opacity = 1;
        // On pointer exit the button stays visible while it has keyboard focus.
        button.PointerExited += (_, _) => button.Opacity = button.FocusState == FocusState.Unfocused ? 0 : 1;
        button.GotFocus += (_, _) => button.Opacity = 1;
        button.LostFocus += (_, _) => button.Opacity = 0;
        button.Click += async (_, _) => await ApplyTableCommandAsync(operation());
        PlaceTableControl(button, rect, frame, scale);
        TableChrome.Children.Add(button);
    }

    /// <summary>
    /// Abandons a track drag without committing it. Clearing _tableResize first means a later
    /// DragCompleted finds null and returns after cleanup instead of applying sizes.
    /// </summary>
    private void CancelTableTrackResize()
    {
        var resize = _tableResize;
        _tableResize = null;
        if (resize is not null)
        {
            _surfacePublication.EndPreview(resize);
        }
        if (_inlineEditor is not null)
        {
            _inlineEditor.IsReadOnly = false;
        }
        if (_tableResizeGuide is not null)
        {
            TableChrome.Children.Remove(_tableResizeGuide);
        }
        _tableResizeGuide = null;
        _tableChromeKey = null;
    }

    /// <summary>
    /// Places resize thumbs only on interior boundaries, so n tracks get n - 1 thumbs. For widths
    /// 100, 200 and 100 the running offset puts column thumbs at 100 and 300, each 6 screen pixels
    /// wide and centred on the line.
    /// </summary>
    private void AddTableTrackHandles(SlidesTableSnapshot snapshot, double scale)
    {
        var frame = snapshot.Frame;
        var columns = ResolveTableTracks(snapshot.Display.ColumnWidths, snapshot.ColumnCount, frame.Width);
        var rows = ResolveTableTracks(snapshot.Display.RowHeights, snapshot.RowCount, frame.Height);
        var x = 0.0;
        for (var column = 0; column + 1 < columns.Length; column++)
        {
            x += columns[column];
            AddTableTrackThumb(snapshot, scale, false, column, new RectValue
            {
                X = x - 3 / scale,
                Y = 0,
                Width = 6 / scale,
                Height = frame.Height,
            });
        }
        var y = 0.0;
        for (var row = 0; row + 1 < rows.Length; row++)
        {
            y += rows[row];
            AddTableTrackThumb(snapshot, scale, true, row, new RectValue
            {
                X = 0,
                Y = y - 3 / scale,
                Width = frame.Width,
                Height = 6 / scale,
            });
        }
    }

    /// <summary>
    /// Each thumb keeps the snapshot it was created from. Dragging previews sizes live and commits
    /// them on completion, while arrow keys apply a fixed step at once.
    /// </summary>
    private void AddTableTrackThumb(
        SlidesTableSnapshot snapshot,
        double scale,
        bool rows,
        int index,
        RectValue local)
    {
        var thumb = new Thumb
        {
            MinWidth = 0,
            MinHeight = 0,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            IsTabStop = true,
        };
        AutomationProperties.SetName(thumb, $"Resize table {(rows ? "row" : "column")} {index + 1}");
        AutomationProperties.SetAutomationId(
            thumb,
            $"SlidesTable{(rows ? "Row" : "Column")}Resize{index + 1}");
        PlaceTableControl(thumb, local, snapshot.Frame, scale);
        thumb.DragStarted += (_, _) =>
        {
            var sizes = rows ? snapshot.Display.RowHeights : snapshot.Display.ColumnWidths;
            var trackCount = rows ? snapshot.RowCount : snapshot.ColumnCount;
            var total = rows ? snapshot.Frame.Height : snapshot.Frame.Width;
            // If stored sizes are missing or do not match the track count, no resize state is
            // created, so DragDelta and DragCompleted have nothing to act on.
            if (sizes is null || sizes.Count != trackCount || _viewModel is null)
            {
                return;
            }
            // The preview starts from the stored sizes scaled to the frame, so its sum equals the
            // frame's width or height.
            _tableResize = new TableTrackResize(
                snapshot,
                scale,
                rows,
                index,
                ResolveTableTracks(sizes, trackCount, total),
                _viewModel);
            _surfacePublication.BeginPreview(_tableResize);
            if (_inlineEditor is not null)
            {
                // The inline editor is made read-only during the drag so typing cannot change the
                // table being resized.
                _inlineEditor.IsReadOnly = true;
            }
            if (_tableResizeGuide is null)
            {
                _tableResizeGuide = new Line
                {
                    Stroke = new SolidColorBrush(Colors.DeepSkyBlue),
                    StrokeThickness = 1,
                    IsHitTestVisible = false,
                };
                TableChrome.Children.Add(_tableResizeGuide);
            }
            // Renders the first preview at once, using the pending requested list if there is one,
            // otherwise the view model's display list.
            TryApplyTableResizePreview(_requestedList ?? _viewModel.DisplayList!);
        };
        thumb.DragDelta += (_, e) =>
        {
            var resize = _tableResize;
            if (resize is null)
            {
                return;
            }
            // Converts the pointer movement from screen pixels to table units; 10 pixels at scale
            // 2 moves the boundary 5 units.
            var delta = (resize.Rows ? e.VerticalChange : e.HorizontalChange) / resize.Scale;
            var preview = resize.Preview.ToArray();
            var minimum = resize.Rows ? 18.0 : 24.0;
            // Sums only tracks 0 through Index + 1, the tracks up to and including both neighbours
            // of the dragged boundary.
            var total = resize.Rows
                ? ResolveTableTracks(resize.Snapshot.Display.RowHeights, resize.Snapshot.RowCount, resize.Snapshot.Frame.Height).Take(resize.Index + 2).Sum()
                : ResolveTableTracks(resize.Snapshot.Display.ColumnWidths, resize.Snapshot.ColumnCount, resize.Snapshot.Frame.Width).Take(resize.Index + 2).Sum();
            // Uses the handler's own index rather than resize.Index; both are the boundary this
            // thumb was created for, so the sums agree.
            // The minimum is capped at total divided by track count so a table already narrower
            // than the 18 or 24 point floor can still be dragged; for example, four columns
            // totalling 60 allow 15 each instead of 24.
            // The delta moves space from one neighbour to the other, so the preview sum stays
            // equal to the snapshot's track sum.
            resize.Preview = SlidesTableInteraction.ResizeTrack(preview, index, delta, false, Math.Min(minimum, total / resize.Preview.Length));
            // Each delta renders again from the newest list, so the preview follows the pointer.
            TryApplyTableResizePreview(_requestedList ?? resize.ViewModel!.DisplayList!);
        };
        thumb.DragCompleted += async (_, _) =>
        {
            // Resize state and preview are cleared before the await below, so chrome and editor
            // are usable again while the commit is in flight.
            var resize = _tableResize;
            _tableResize = null;
            _surfacePublication.EndPreview(resize);
            if (_inlineEditor is not null)
            {
                _inlineEditor.IsReadOnly = false;
            }
            if (_tableResizeGuide is not null)
            {
                TableChrome.Children.Remove(_tableResizeGuide);
                _tableResizeGuide = null;
            }
            if (resize is null)
            {
                return;
            }
            var operation = resize.Rows
                ? new TableApplyRequest { Operation = "resize_rows", Index = resize.Index, Sizes = resize.Preview.ToList() }
                : new TableApplyRequest { Operation = "resize_columns", Index = resize.Index, Sizes = resize.Preview.ToList() };
            // Passing the drag's starting snapshot as expected lets ApplyTableCommandAsync rebase
            // the preview sizes if the table geometry changed during the drag.
            await ApplyTableCommandAsync(operation, resize.Snapshot);
        };
        // Arrow keys along the thumb's axis move its boundary by 4 units, or 10 with Shift,
        // applying at once with the fixed 18 or 24 floor; the sizes come from the current
        // _tableSnapshot.
        thumb.KeyDown += (_, e) =>
        {
            if (_tableSnapshot is null || _viewModel is null)
            {
                return;
            }
            var horizontal = e.Key == VirtualKey.Left || e.Key == VirtualKey.Right;
            var negative = e.Key == VirtualKey.Left || e.Key == VirtualKey.Up;
            // && binds tighter than ||, so this returns for any non-arrow key and for an arrow
            // across the axis, such as Left on a row thumb.
            if (!horizontal && e.Key != VirtualKey.Up && e.Key != VirtualKey.Down || horizontal == rows)
            {
                return;
            }
            var sizes = rows
                ? ResolveTableTracks(_tableSnapshot.Display.RowHeights, _tableSnapshot.RowCount, _tableSnapshot.Frame.Height)
                : ResolveTableTracks(_tableSnapshot.Display.ColumnWidths, _tableSnapshot.ColumnCount, _tableSnapshot.Frame.Width);
            var delta = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down) ? 10.0 : 4.0) * (negative ? -1 : 1);
            var current = _tableSnapshot;
            var next = SlidesTableInteraction.ResizeTrack(
                sizes,
                index,
                delta,
                false,
                rows ? 18 : 24);
            // The key is marked handled before the apply is started without awaiting, so the arrow
            // does not also move focus or scroll.
            e.Handled = true;
            _ = ApplyTableCommandAsync(rows
                ? new TableApplyRequest { Operation = "resize_rows", Index = index, Sizes = next.ToList() }
                : new TableApplyRequest { Operation = "resize_columns", Index = index, Sizes = next.ToList() }, current);
        };
        TableChrome.Children.Add(thumb);
    }

    /// <summary>
    /// Draws the drag preview only when the list is for the same slide and revision as the drag's
    /// snapshot and any pending requested list matches too; otherwise it returns false and nothing
    /// is drawn over newer content.
    /// </summary>
    private bool TryApplyTableResizePreview(DisplayList prepared)
    {
        var resize = _tableResize;
        if (resize is null ||
            prepared.SlideId != resize.Snapshot.SlideId ||
            prepared.Revision != resize.Snapshot.Revision ||
            (_requestedList is not null && _requestedList.Revision != resize.Snapshot.Revision))
        {
            return false;
        }
        // Replaces only the dragged table's widths or heights and leaves every other element and
        // the other axis as they were.
        var previewList = prepared with
        {
            Elements = prepared.Elements.Select(element => element.SourceId == resize.Snapshot.ElementId && element.Table is { } table
                    ? element with
                    {
                        Table = table with
                        {
                            ColumnWidths = resize.Rows ? table.ColumnWidths : resize.Preview.ToList(),
                            RowHeights = resize.Rows ? resize.Preview.ToList() : table.RowHeights,
                        },
                    }
                    : element).ToList(),
        };
        var previewTable = previewList.Elements.FirstOrDefault(candidate => candidate.SourceId == resize.Snapshot.ElementId)?.Table;
        if (previewTable is not null)
        {
            // Moves the inline editor to the previewed geometry so it stays over its cell while
            // the tracks change.
            PositionInlineTableEditor(previewTable, resize.Snapshot, resize.Scale);
        }
        // Inline text preview is layered onto the resized list, so pending cell text still shows
        // during the drag.
        previewList = ApplyInlineTablePreview(previewList);
        _surfacePublication.Preview(resize, previewList);
        RenderedSurface.DisplayList = previewList;
        if (_tableResizeGuide is not null)
        {
            var frame = resize.Snapshot.Frame;
            // The guide sits at the boundary after track Index; previews 80, 120 and 100 with
            // Index 1 give 200, which is then offset by the frame and multiplied by scale into
            // screen pixels.
            var point = resize.Preview.Take(resize.Index + 1).Sum();
            _tableResizeGuide.X1 = (frame.X + (resize.Rows ? 0 : point)) * resize.Scale;
            _tableResizeGuide.X2 = (frame.X + (resize.Rows ? frame.Width : point)) * resize.Scale;
            _tableResizeGuide.Y1 = (frame.Y + (resize.Rows ? point : 0)) * resize.Scale;
            _tableResizeGuide.Y2 = (frame.Y + (resize.Rows ? point : frame.Height)) * resize.Scale;
        }
        return true;
    }

    /// <summary>
    /// Scales stored sizes to fill total proportionally; sizes 1 and 3 over 200 give 50 and 150.
    /// With a count mismatch or any non-finite or non-positive size, it splits evenly: 4 tracks
    /// over 60 give 15 each. A count of 0 gives an empty array.
    /// </summary>
    private static double[] ResolveTableTracks(IReadOnlyList<double> sizes, int count, double total)
    {
        var valid = sizes.Count == count && sizes.All(value => double.IsFinite(value) && value > 0);
        var sum = valid ? sizes.Sum() : count;
        return Enumerable.Range(0, count)
            .Select(index => total * (valid ? sizes[index] : 1) / sum)
            .ToArray();
    }

    private async void OnSurfaceDoubleTapped(object sender, DoubleTappedRoutedEventArgs args)
    {
        // Ignores the double tap when objects cannot be selected, a text edit is starting, an
        // inline editor is already open, or the tap came from TextEditor itself; otherwise the
        // inline table editor handles it.
        if (_viewModel is not { CanSelectObjects: true } || _textEditStarting || _inlineEditor is not null || ReferenceEquals(args.OriginalSource, TextEditor))
        {
            return;
        }
        InlineTableEditDoubleTapped(sender, args);
    }

    private async void OpenRequestedTextEdit()
    {
        if (_viewModel?.TextEditRequest is { } request)
        {
            // Consumes the request before the await so it is not opened twice, and
            // _textEditStarting blocks double taps until BeginInlineTextAsync ends, resetting in
            // finally even on failure.
            _viewModel.ConsumeTextEditRequest(request);
            _textEditStarting = true;
            try
            {
                await BeginInlineTextAsync(request.ElementId, request.StartTyping, true);
            }
            finally
            {
                _textEditStarting = false;
            }
        }
    }
}
