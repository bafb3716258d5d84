/*
 * Runs inline editing of one table element on the slide canvas: it commits or cancels the text
 * draft of one cell, rebuilds the overlay of cell buttons, selection borders and handles, and
 * turns pointer gestures into a selected range or an opened cell. The methods share state through
 * fields such as _tableSnapshot, _tableTextMode, _tableAddress and _tableRange. UpdateTableChrome
 * reads those fields and rebuilds the cell controls only when the element, revision or scale
 * changes. A pointer press starts a range, each move extends the range's focus by hit testing, and
 * the release either opens the focused cell or applies the range as a selection after any open
 * edit is finished.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>
    /// Awaits the finishing task and then clears _finishingTable, but only if the field still holds
    /// this same task, so a newer finish started meanwhile stays recorded.
    /// </summary>
    async Task<bool> AwaitTableFinishAsync(Task<bool> task)
    {
        try { return await task; }
        finally
        {
            if (ReferenceEquals(task, _finishingTable)) _finishingTable = null;
        }
    }

    /// <summary>
    /// Locks the editor and toolbar, copies the editor's text into the staged draft, refuses to
    /// leave the cell if staging was rejected, and then awaits the view model's commit. It returns
    /// true when no edit is open or the commit succeeded; on false the editor stays attached.
    /// </summary>
    async Task<bool> FinishInlineTableCoreAsync()
    {
        var editor = _inlineEditor;
        var origin = _inlineOrigin;
        if (origin is null) return true;
        if (editor is not null) editor.IsReadOnly = true;
        InlineToolbar.IsEnabled = false;
        try
        {
            SynchronizeInlineText();
            StageInlineTableText();
            if (_tableStageRejected)
            {
                origin.ReportTableInputFailure("The cell edit is still pending. Retry or cancel the pending edit before leaving this cell.");
                return false;
            }
            // Without a view lifetime source, a token that is already cancelled is passed instead
            // of a live one.
            var committed = await origin.CommitTableDraftAsync(_viewLifetime?.Token ?? new CancellationToken(true));
            if (committed) DetachInlineEditor();
            return committed;
        }
        finally
        {
            // Editing is re-enabled only if the same editor is still attached, because a
            // successful commit runs DetachInlineEditor first.
            if (ReferenceEquals(editor, _inlineEditor) && editor is not null) editor.IsReadOnly = false;
            InlineToolbar.IsEnabled = true;
        }
    }

    void DetachInlineTableState()
    {
        // The generation counter advances before the overlay, snapshot, text mode and pointer
        // range are cleared; ResetCells(0, 0) empties the chrome grid's cell layout.
        _tableGeneration++;
        if (_tableCancelButton?.Parent is Panel panel) panel.Children.Remove(_tableCancelButton);
        _tableCancelButton = null;
        _tableSnapshot = null;
        _tableTextMode = false;
        _tableChromeKey = null;
        _tableRangePointer = null;
        _tableCellChrome.Clear();
        TableChrome.Children.Clear();
        TableChrome.ResetCells(0, 0);
    }

    void CancelInlineTableDraft()
    {
        // The snapshot taken when editing began is handed back to the view model. The editor is
        // detached and focus returns to the canvas only when the view model reports that the
        // cancel succeeded.
        var snapshot = _tableSnapshot;
        if (snapshot is not null && _inlineOrigin?.CancelTableDraft(snapshot) == true)
        {
            DetachInlineEditor();
            FitAndUpdateNow();
            Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Returns false when no table is being edited and true otherwise. The editor is detached when
    /// the view model was replaced, another slide is shown, the element is no longer selected, or
    /// the revision moved away from the snapshot.
    /// </summary>
    bool ReconcileInlineTable()
    {
        var snapshot = _tableSnapshot;
        if (snapshot is null) return false;
        var model = _viewModel;
        // Because && binds tighter than ||, the last clause is one test: a revision mismatch
        // counts only while the model is idle and holds no pending table draft.
        if (model is null || !ReferenceEquals(model, _inlineOrigin) ||
            model.DisplayList?.SlideId != snapshot.SlideId ||
            !model.SelectedElementIds.Contains(snapshot.ElementId, StringComparer.Ordinal) ||
            !model.IsBusy && !model.HasPendingTableDraft && model.Summary.Revision != snapshot.Revision)
            DetachInlineEditor();
        return true;
    }

    /// <summary>
    /// In text mode the paragraphs of the edited cell are emptied in the rendered list, so the
    /// rendered copy of the cell's text is not drawn under the inline editor. Other slides,
    /// elements and cells pass through unchanged.
    /// </summary>
    DisplayList ApplyInlineTablePreview(DisplayList display)
    {
        if (!_tableTextMode || _tableSnapshot is not { } snapshot || display.SlideId != snapshot.SlideId)
            return display;
        return display with
        {
            Elements = display.Elements.Select(element =>
            {
                if (element.SourceId != snapshot.ElementId || element.Table is not { } table) return element;
                return element with
                {
                    Table = table with
                    {
                        Cells = table.Cells.Select(cell =>
                            cell.Row != _tableAddress.Row || cell.Column != _tableAddress.Column ? cell :
                            cell with { Text = cell.Text with { Paragraphs = [] } }).ToList()
                    }
                };
            }).ToList()
        };
    }

    void UpdateTableChrome()
    {
        if (_tableResize is not null) return; // Pointer capture owns rendering until release.
        if (_tableSnapshot is not { } snapshot || _viewModel is not { } viewModel)
        {
            TableChrome.Children.Clear();
            _tableChromeKey = null;
            return;
        }
        var scale = RenderedSurface.SlideScale;
        var frame = snapshot.Frame;
        // The chrome is rotated about the table's centre in surface pixels; for example, frame X
        // 100 and width 200 at scale 2 give CenterX (100 + 100) * 2 = 400.
        TableChrome.RenderTransform = new RotateTransform
        {
            Angle = snapshot.Rotation,
            CenterX = (frame.X + frame.Width / 2) * scale,
            CenterY = (frame.Y + frame.Height / 2) * scale
        };
        PositionInlineTableEditor(snapshot.Display, snapshot, scale);
        // The editor is positioned at its own frame origin, so its rotation centre is the table
        // centre minus that origin, which keeps it turning with the chrome.
        if (_inlineEditor is { } editor && _inlineModel is { } textEditor)
            editor.RenderTransform = new RotateTransform
            {
                Angle = snapshot.Rotation,
                CenterX = (frame.X + frame.Width / 2 - textEditor.Frame.X) * scale,
                CenterY = (frame.Y + frame.Height / 2 - textEditor.Frame.Y) * scale
            };
        // Cell controls are rebuilt only when the element, revision or scale changes; a change of
        // mode or range alone only updates the existing controls further down.
        var key = $"{snapshot.ElementId}/{snapshot.Revision}/{scale}";
        if (_tableChromeKey != key)
        {
            var cells = SlidesTableInteraction.Cells(snapshot.Display, frame.Width, frame.Height);
            var table = snapshot.AuthoredTable;
            var style = table.TryGetProperty("style", out var authoredStyle) && authoredStyle.ValueKind == JsonValueKind.Object ? authoredStyle : default;
            // headerRow stays true unless the style object sets it to false explicitly, while
            // firstColumn is true only when it is set to true explicitly.
            var headerRow = style.ValueKind != JsonValueKind.Object || !style.TryGetProperty("headerRow", out var header) || header.ValueKind != JsonValueKind.False;
            var firstColumn = style.ValueKind == JsonValueKind.Object && style.TryGetProperty("firstColumn", out var column) && column.ValueKind == JsonValueKind.True;
            _tableChromeKey = key;
            TableChrome.Children.Clear();
            TableChrome.ResetCells(snapshot.RowCount, snapshot.ColumnCount);
            _tableCellChrome.Clear();
            foreach (var cell in cells)
            {
                var button = new SlidesTableCellButton
                {
                    TableGrid = TableChrome,
                    Row = cell.Address.Row,
                    Column = cell.Address.Column,
                    RowSpan = cell.Cell.RowSpan,
                    ColumnSpan = cell.Cell.ColumnSpan,
                    IsHeader = cell.Cell.IsHeader,
                    IsColumnHeader = cell.Cell.IsHeader && headerRow && cell.Address.Row == 0,
                    IsRowHeader = cell.Cell.IsHeader && firstColumn && cell.Address.Column == 0,
                    // One host owns hit testing even when large cells are below the scaled minimum.
                    MinWidth = 0,
                    MinHeight = 0,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Tag = cell.Address,
                    IsTabStop = true,
                    IsHitTestVisible = !_tableTextMode || cell.Address != _tableAddress
                };
                // The accessible name uses 1-based positions and the cell's joined run text; for
                // example, address (0, 2) holding "Total" gives "Row 1, Column 3: Total".
                var text = string.Concat(snapshot.Cell(cell.Address).Runs.Select(r => r.Text));
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button,
                    $"Row {cell.Address.Row + 1}, Column {cell.Address.Column + 1}: {text}");
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button,
                    $"SlidesTableCell{cell.Address.Row + 1}_{cell.Address.Column + 1}");
                // Passing true for handledEventsToo lets these handlers see pointer events even
                // after the Button has marked them handled.
                button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnTableCellPressed), true);
                button.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnTableRangeMoved), true);
                button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(OnTableRangeReleased), true);
                // A cell the grid refuses to register gets no tap handlers, no placement and no
                // selection border, and it is not added to the canvas.
                if (!TableChrome.RegisterCell(button))
                    continue;
                button.DoubleTapped += async (_, args) =>
                {
                    args.Handled = true;
                    await OpenTableCellAsync(cell.Address);
                };
                // A single click opens a cell only outside text mode, while a double tap opens a
                // cell in either mode.
                button.Click += async (_, _) =>
                {
                    if (!_tableTextMode) await OpenTableCellAsync(cell.Address);
                };
                button.ContextFlyout = TableContextMenu;
                PlaceTableControl(button, cell.Frame, frame, scale);
                TableChrome.Children.Add(button);
                // Each cell gets a border that ignores hit testing; it is later shown or collapsed
                // by whether the selected range covers the cell.
                var selection = new Border
                {
                    BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                    BorderThickness = new Thickness(1.5),
                    IsHitTestVisible = false
                };
                PlaceTableControl(selection, cell.Frame, frame, scale);
                TableChrome.Children.Add(selection);
                _tableCellChrome.Add((selection, cell));
            }
            AddTableHeaderHandles(snapshot, scale);
            AddTableTrackHandles(snapshot, scale);
            // Records the mode the new buttons were built for and clears the shown range, so the
            // next step skips redundant toggling while the borders are matched to the range again.
            _tableModeKey = $"{_tableTextMode}/{_tableAddress}";
            _tableRangeShown = null;
        }
        var modeKey = $"{_tableTextMode}/{_tableAddress}";
        // When only the text mode or the edited address changed, hit testing is toggled so the
        // button over the edited cell stops taking pointer input.
        if (_tableModeKey != modeKey)
        {
            _tableModeKey = modeKey;
            foreach (var control in TableChrome.Children.OfType<UIElement>())
                if (control is Button { Tag: SlidesTableAddress address } cell)
                    cell.IsHitTestVisible = !_tableTextMode || address != _tableAddress;
        }
        // The selection is read from the view model on each pass, but border visibility is touched
        // only when it differs from the range last shown.
        _tableRange = viewModel.TableSelectionFor(snapshot);
        if (_tableRangeShown != _tableRange)
        {
            _tableRangeShown = _tableRange;
            foreach (var item in _tableCellChrome)
                item.Element.Visibility = _tableRange.Contains(item.Cell.Address.Row, item.Cell.Address.Column)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The model frame is placed inside the target cell less its insets, in slide units, with a
    /// floor of 1. For example, a cell 50 wide with left and right insets of 30 each gives width 1
    /// instead of -10.
    /// </summary>
    void PositionInlineTableEditor(DisplayTable table, SlidesTableSnapshot snapshot, double scale)
    {
        if (!_tableTextMode || _inlineModel is not { } model || _inlineEditor is not { } editor) return;
        var frame = snapshot.Frame;
        var target = SlidesTableInteraction.Cells(table, frame.Width, frame.Height)
            .FirstOrDefault(value => value.Address == _tableAddress);
        if (target is null) return;
        var insets = target.Cell.Insets;
        model.Frame = new RectValue
        {
            X = frame.X + target.Frame.X + insets.Left,
            Y = frame.Y + target.Frame.Y + insets.Top,
            Width = Math.Max(1, target.Frame.Width - insets.Left - insets.Right),
            Height = Math.Max(1, target.Frame.Height - insets.Top - insets.Bottom)
        };
        PositionInlineEditor(scale);
        editor.RenderTransform = new RotateTransform
        {
            Angle = snapshot.Rotation,
            CenterX = (frame.X + frame.Width / 2 - model.Frame.X) * scale,
            CenterY = (frame.Y + frame.Height / 2 - model.Frame.Y) * scale
        };
    }

    /// <summary>
    /// Converts a rectangle local to the table into canvas pixels by adding the frame origin and
    /// then scaling. For example, frame X 100, local X 20 and scale 1.5 give Left 180. Width and
    /// height are at least one pixel.
    /// </summary>
    static void PlaceTableControl(FrameworkElement control, RectValue local, RectValue frame, double scale)
    {
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(control, (frame.X + local.X) * scale);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(control, (frame.Y + local.Y) * scale);
        control.Width = Math.Max(1, local.Width * scale);
        control.Height = Math.Max(1, local.Height * scale);
    }

    async void OnTableCellPressed(object sender, PointerRoutedEventArgs args)
    {
        // Only a left-button press on a cell button counts. With Shift held, the current
        // selection's focus moves to this cell; otherwise the range collapses onto this cell.
        if (sender is not Button { Tag: SlidesTableAddress address } || _tableSnapshot is not { } snapshot ||
            _viewModel is not { } viewModel || !args.GetCurrentPoint(TableChrome).Properties.IsLeftButtonPressed) return;
        args.Handled = true;
        // The pointer id and start position are kept so that the move and release handlers accept
        // only this pointer and can measure the drag distance.
        _tableRangePointer = args.Pointer.PointerId;
        _tableRangeStart = args.GetCurrentPoint(RenderedSurface).Position;
        _tableRange = Down(Windows.System.VirtualKey.Shift)
            ? viewModel.TableSelectionFor(snapshot).WithFocus(address)
            : new SlidesTableRange(address, address);
        viewModel.SetTableSelection(snapshot, _tableRange);
        UpdateTableChrome();
        ((Button)sender).CapturePointer(args.Pointer);
        if (!_tableTextMode) Focus(FocusState.Programmatic);
        await Task.CompletedTask;
    }

    void OnTableRangeMoved(object sender, PointerRoutedEventArgs args)
    {
        // Only the pointer that started the drag is followed. Its position is converted to
        // table-local coordinates and hit tested against the cell layout; a point outside every
        // cell leaves the range unchanged, but the event is still marked handled.
        if (_tableRangePointer != args.Pointer.PointerId ||
            _tableSnapshot is not { } snapshot || _viewModel is not { } viewModel) return;
        var point = TableLocalPoint(snapshot, args.GetCurrentPoint(RenderedSurface).Position);
        if (SlidesTableInteraction.HitTest(SlidesTableInteraction.Cells(
            snapshot.Display, snapshot.Frame.Width, snapshot.Frame.Height), point.X, point.Y) is { } address)
        {
            _tableRange = _tableRange.WithFocus(address);
            viewModel.SetTableSelection(snapshot, _tableRange);
            UpdateTableChrome();
        }
        args.Handled = true;
    }

    async void OnTableRangeReleased(object sender, PointerRoutedEventArgs args)
    {
        if (_tableRangePointer != args.Pointer.PointerId || sender is not Button button) return;
        _tableRangePointer = null;
        button.ReleasePointerCapture(args.Pointer);
        args.Handled = true;
        var point = args.GetCurrentPoint(RenderedSurface).Position;
        // A Manhattan distance under 4 pixels without Shift counts as a tap and opens the focused
        // cell; for example, 2 pixels right and 1 down gives 3. Any other release applies the
        // range as a selection.
        if (Math.Abs(point.X - _tableRangeStart.X) + Math.Abs(point.Y - _tableRangeStart.Y) < 4 &&
            !Down(Windows.System.VirtualKey.Shift)) await OpenTableCellAsync(_tableRange.Focus);
        else await SelectTableRangeAsync(_tableRange);
    }

    async Task SelectTableRangeAsync(SlidesTableRange range)
    {
        var origin = _viewModel;
        var expectedId = _tableSnapshot?.ElementId;
        // Any open cell edit is committed first, and nothing changes if that commit fails.
        if (origin is null || !await FinishInlineTableAsync()) return;
        var snapshot = await origin.ReadTableSnapshotAsync(_viewLifetime?.Token ?? new CancellationToken(true));
        // The fresh snapshot is applied only if it belongs to the same element and the view model
        // did not change during the awaits.
        if (snapshot is null || snapshot.ElementId != expectedId || !ReferenceEquals(origin, _viewModel)) return;
        _tableSnapshot = snapshot;
        _inlineOrigin = origin;
        _tableTextMode = false;
        _tableRange = range;
        origin.SetTableSelection(snapshot, range);
        UpdateTableChrome();
        Focus(FocusState.Programmatic);
    }

    async Task OpenTableCellAsync(SlidesTableAddress address)
    {
        // Addresses outside the snapshot's row and column counts are ignored, including negative
        // ones.
        if (_tableSnapshot is not { } snapshot ||
            address.Row < 0 || address.Column < 0 || address.Row >= snapshot.RowCount || address.Column >= snapshot.ColumnCount)
            return;
        await TryBeginInlineTableAsync(snapshot.ElementId, new Point(double.NaN, double.NaN), address);
    }

    async Task<bool> HandleInlineTableKeyAsync(KeyRoutedEventArgs args)
    {
        // Exceptions of any other type propagate to the caller unchanged.
        try { return await OnInlineTableKeyAsync(args); }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or ArgumentException)
        {
            // WinUI may finish the paste COM call after an in-process clipboard provider faults. Keep the
            // application responsive, preserve the table, and mark key/pointer input consumed by WinUI.
            args.Handled = true;
            _viewModel?.ReportTableInputFailure("The clipboard is unavailable. Try the operation again.");
            return true;
        }
    }

    /// <summary>
    /// Copies the range's first row and column into the start fields and its last row and column
    /// into the end fields.
    /// </summary>
    static TableRangeValue TableRangeValue(SlidesTableRange range) => new()
    {
        StartRow = range.FirstRow,
        StartColumn = range.FirstColumn,
        EndRow = range.LastRow,
        EndColumn = range.LastColumn
    };
}
