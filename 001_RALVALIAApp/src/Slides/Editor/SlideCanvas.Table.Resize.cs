/*
 * Resizes table rows or columns on the slide canvas by pointer drag or arrow keys, and pastes
 * clipboard text into a table cell. A drag start stores the track sizes in the shared
 * `_tableResize` record. Each delta rebuilds that record's preview and redraws the canvas.
 * Completion sends one resize command, and only if the sizes changed, then removes the guide line
 * and unlocks the inline editor. Keyboard resizing skips the preview and applies each step
 * directly.
 */
using System;
using System.Numerics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls.Primitives;
using RALVALIA.Presentation.Slides;
using RALVALIA.Core.Slides.Contracts;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Text;
namespace RALVALIA.App.Slides.Editor {
  public sealed partial class SlideCanvas : UserControl {
    private void HandleTableResizeDragStarted(SlidesTableSnapshot snapshot, bool rows, int index, double scale) {
      // Only one drag runs at a time, so a start while another is active is ignored.
      if (_tableResize != null) { return; }
      var displayList = _viewModel?.DisplayList;
      // A snapshot from an older display-list revision could size the wrong table, so the drag is
      // refused.
      if (displayList == null || displayList.Revision != snapshot.Revision) { return; }
      // Pending inline text is pushed first and the editor is made read-only for the drag; the
      // finally block in completion unlocks it.
      SynchronizeInlineText();
      if (_inlineEditor != null) { _inlineEditor.IsReadOnly = true; }
      var tracks = ResolveTableTracks(rows ? snapshot.Display.RowHeights : snapshot.Display.ColumnWidths, rows ? snapshot.RowCount : snapshot.ColumnCount, rows ? snapshot.Frame.Height : snapshot.Frame.Width);
      // Original and Preview start as the same sequence, and completion compares them to decide
      // whether anything changed.
      _tableResize = new TableTrackResize { Snapshot = snapshot, Rows = rows, Index = index, Original = tracks, Preview = tracks, Scale = scale };
      _tableResizeGuide = new Line { StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
      if (Application.Current.Resources.TryGetValue("AccentFillColorDefaultBrush", out var resource) && resource is Brush brush) {
        _tableResizeGuide.Stroke = brush;
      }
      TableChrome.Children.Add(_tableResizeGuide);
    }
    private void HandleTableResizeDragDelta(SlidesTableSnapshot snapshot, bool rows, int index, double scale, DragDeltaEventArgs args) {
      var resize = _tableResize;
      if (resize == null || resize.Completed) { return; }
      // The drag vector is rotated by the negative table rotation to measure it along the table's
      // own axes. At 90°, a purely vertical drag of 10 gives x = 10 and y = 0, so it widens a
      // column.
      var angle = -snapshot.Rotation * Math.PI / 180;
      var x = args.HorizontalChange * Math.Cos(angle) - args.VerticalChange * Math.Sin(angle);
      var y = args.HorizontalChange * Math.Sin(angle) + args.VerticalChange * Math.Cos(angle);
      // Delta accumulates across events in unscaled units, and the .01 floor prevents division by
      // zero. At scale 0.5, a 10-pixel move adds 20.
      resize.Delta += (rows ? y : x) / Math.Max(.01, scale);
      try {
        // Each event recomputes from Original with the total Delta rather than compounding the
        // previous preview.
        resize.Preview = SlidesTableInteraction.ResizeTrack(resize.Original, index, resize.Delta, Down(VirtualKey.Shift), rows ? 18 : 24);
      } catch (ArgumentException) { return; }
      ApplyLocalCanvasPreview();
    }
    private async void HandleTableResizeDragCompleted(bool rows, DragCompletedEventArgs args) {
      var resize = _tableResize;
      if (resize == null || resize.Completed) { return; }
      // It is marked completed before awaiting, so late deltas or a repeated completion are
      // ignored.
      resize.Completed = true;
      try {
        // A canceled drag or unchanged sizes send no command.
        if (!args.Canceled && !resize.Original.SequenceEqual(resize.Preview)) {
          await ApplyTableCommandAsync(new TableApplyRequest { Operation = rows ? "resize_rows" : "resize_columns", Sizes = resize.Preview.ToList() });
        }
      } finally {
        _surfacePublication.ReleasePreview(resize);
        // The field is cleared only if no newer resize has replaced it.
        if (_tableResize == resize) { _tableResize = null; }
        if (_inlineEditor != null) { _inlineEditor.IsReadOnly = false; }
        if (_tableResizeGuide != null) { TableChrome.Children.Remove(_tableResizeGuide); }
        _tableResizeGuide = null;
        _tableChromeKey = null;
        FitAndUpdateNow();
      }
    }
    private async void HandleTableResizeKeyDown(SlidesTableSnapshot snapshot, bool rows, int index, KeyRoutedEventArgs args) {
      // The axis picks the keys: Down or Right grows and Up or Left shrinks. Other keys stay
      // unhandled.
      var grow = rows ? args.Key == VirtualKey.Down : args.Key == VirtualKey.Right;
      var shrink = rows ? args.Key == VirtualKey.Up : args.Key == VirtualKey.Left;
      if (!grow && !shrink) { return; }
      args.Handled = true;
      var sizes = ResolveTableTracks(rows ? snapshot.Display.RowHeights : snapshot.Display.ColumnWidths, rows ? snapshot.RowCount : snapshot.ColumnCount, rows ? snapshot.Frame.Height : snapshot.Frame.Width);
      try {
        // The step is 1, or 10 with Control held, so Control+Left on a column gives −10.
        var preview = SlidesTableInteraction.ResizeTrack(sizes, index, (grow ? 1 : -1) * (Down(VirtualKey.Control) ? 10 : 1), Down(VirtualKey.Shift), rows ? 18 : 24);
        await ApplyTableCommandAsync(new TableApplyRequest { Operation = rows ? "resize_rows" : "resize_columns", Sizes = preview.ToList() });
      } catch (ArgumentException) {
        _viewModel?.ReportTableInputFailure("The table is smaller than its row or column minimum.");
      }
    }
    /// <summary>
    /// Only COM and access failures become a user message; other exceptions still propagate.
    /// </summary>
    private Action GuardClipboardAction(Func<Task> action) => async () => {
      try { await action(); } catch (Exception error) when (error is COMException || error is UnauthorizedAccessException) { _viewModel?.ReportTableInputFailure("The clipboard is unavailable. Try the operation again."); }
    };
    private static Func<DisplayElement, bool> MatchesTable(string id) => element => element.SourceId == id && element.Kind == "table";
    private async Task<bool> PasteIntoTableCellAsync(SlidesTableSnapshot snapshot, RichEditBox editor, KeyRoutedEventArgs args) {
      DataPackageView data = default!;
      // A clipboard read failure is reported and still returns true, as does missing text. False
      // is returned only when the snapshot is stale.
      try { data = Clipboard.GetContent(); } catch (COMException) { _viewModel?.ReportTableInputFailure("The clipboard is unavailable. Try the operation again."); return true; } catch (UnauthorizedAccessException) { _viewModel?.ReportTableInputFailure("The clipboard is unavailable. Try the operation again."); return true; }
      if (!data.Contains(StandardDataFormats.Text)) { return true; }
      args.Handled = true;
      var text = await data.GetTextAsync();
      var range = _viewModel!.TableSelectionFor(snapshot);
      // The target is the selection's focus cell.
      var address = new SlidesTableRange(range.Focus, range.Focus);
      int selectionStart = 0, selectionLength = 0;
      // A non-empty editor selection is trusted only while the snapshot revision matches the
      // committed one. Otherwise a reread starts in the background and the paste is abandoned.
      if (editor.Document.Selection.StartPosition != editor.Document.Selection.EndPosition) {
        if (snapshot.Revision != _viewModel!.Summary.Revision) {
          _ = ReportInlineTextChangedAfterTableSnapshotAsync(snapshot);
          return false;
        }
        var start = editor.Document.Selection.StartPosition;
        var end = editor.Document.Selection.EndPosition;
        selectionStart = start;
        selectionLength = Math.Abs(end - start);
      }
      // The editor is refocused only when the command reports success.
      if (await ApplyTableCommandAsync(new TableApplyRequest { Operation = "paste", Range = TableRangeValue(address), Text = new TableTextValue { Runs = [new EditTextRun { Text = text }] } })) { FocusTableEditor(); }
      return true;
    }
    private void FocusTableEditor() => _inlineEditor?.Focus(FocusState.Programmatic);
    /// <summary>
    /// The cell text changed after the snapshot was read, so its character offsets no longer
    /// fit: the user is told and the snapshot is read again.
    /// </summary>
    private async Task ReportInlineTextChangedAfterTableSnapshotAsync(SlidesTableSnapshot snapshot) {
      // The view model is captured so a replacement during the await does not receive this result.
      var origin = _viewModel;
      if (origin == null) { return; }
      origin.ReportTableInputFailure("The cell text changed before the paste. Try the paste again.");
      // With no view lifetime, an already-canceled token is passed.
      var committed = await origin.ReadTableSnapshotAsync(_viewLifetime?.Token ?? new CancellationToken(true));
      // The snapshot is swapped only if neither the view model nor the current snapshot changed
      // meanwhile.
      if (committed != null && ReferenceEquals(origin, _viewModel) && ReferenceEquals(snapshot, _tableSnapshot)) { _tableSnapshot = committed; UpdateTableChrome(); }
    }
  }
}
