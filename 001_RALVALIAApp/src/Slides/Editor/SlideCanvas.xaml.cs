/*
 * Reconciles the inline rich-text editor's native character formatting with the model's text runs,
 * and opens inline editing of a single table cell. ReadInlineFormatting walks the editor document
 * one formatting chunk at a time and builds an expected native format for each chunk, either from
 * a remembered baseline or computed from the run. OverlayNativeStyle then copies into the model
 * run only the properties whose native value is defined and differs from that expectation, so
 * properties the model does not track survive. The baseline dictionary is keyed by a text-less
 * copy of a run and is updated only after a whole read succeeds. TryBeginInlineTableAsync selects
 * the table, reads a snapshot, hit-tests the click in unrotated table space and builds an editor
 * over the chosen cell, while FinishInlineTableAsync makes overlapping finish requests share one
 * pending task.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>
    /// Returns the preserved runs split wherever native formatting changes, with adjacent pieces of
    /// equal formatting merged again. It falls back to plain clones of preservedRuns when there is
    /// no editor or model, on a COMException, or when a chunk fails to advance.
    /// </summary>
    private List<EditTextRun> ReadInlineFormatting(IReadOnlyList<EditTextRun> preservedRuns)
    {
        if (_inlineEditor is null || _inlineModel is null)
            return preservedRuns.Select(CloneInlineRun).ToList();
        var output = new List<EditTextRun>();
        var actual = new List<(EditTextRun, InlineNativeFormat)>();
        var textOffset = 0;
        try
        {
            foreach (var preserved in preservedRuns)
            {
                // checked makes an overflowing offset throw instead of wrapping into a bogus
                // range.
                var end = checked(textOffset + preserved.Text.Length);
                // An empty run has no native chunk to read, so it is copied through as is and
                // still appears in the output.
                if (textOffset == end) { output.Add(CloneInlineRun(preserved)); continue; }
                for (var position = textOffset; position < end;)
                {
                    // Read each native character-format chunk and preserve unmodeled properties
                    // by the chunk that actually had that native formatting.
                    var measure = _inlineEditor.Document.GetRange(position, position);
                    measure.MoveEnd(TextRangeUnit.CharacterFormat, 1);
                    // The chunk is clamped to the end of the current model run so one piece never
                    // spans two runs; e.g. run "Hello" at offset 0 with a native chunk ending at 8
                    // gives next = 5.
                    var next = Math.Min(end, measure.EndPosition);
                    // If the range did not move forward the loop would never end, so the whole
                    // read is abandoned.
                    if (next <= position) return preservedRuns.Select(CloneInlineRun).ToList();
                    var scalar = _inlineEditor.Document.GetRange(position, position);
                    scalar.MoveEnd(TextRangeUnit.Link, 1);
                    // The chunk is also cut at a hyperlink boundary, but only when moving by Link
                    // actually advanced past position.
                    if (scalar.EndPosition > position) next = Math.Min(next, scalar.EndPosition);
                    measure.SetRange(position, next);
                    var style = ReadNativeStyle(measure);
                    var expected = ExpectedNativeStyle(preserved, style, _inlineModel);
                    // The text slice is relative to the run start; e.g. textOffset 5, position 7,
                    // next 9 takes preserved.Text[2..4].
                    var effective = OverlayNativeStyle(preserved, style, expected, _inlineModel) with
                    {
                        Text = preserved.Text[(position - textOffset)..(next - textOffset)]
                    };
                    AppendInlineRun(output, effective);
                    // Native reads are only collected here; they are written to the baseline after
                    // the loop so a failed read leaves the baseline untouched.
                    actual.Add((effective, style));
                    position = next;
                }
                textOffset = end;
            }
        }
        catch (COMException)
        {
            return preservedRuns.Select(CloneInlineRun).ToList();
        }
        foreach (var (run, style) in actual) RememberNativeStyle(run, style);
        return output;
    }
    /// <summary>
    /// A remembered native read for the same formatting wins, so a property the editor renders
    /// differently from the model is not mistaken for a user change.
    /// </summary>
    private InlineNativeFormat ExpectedNativeStyle(EditTextRun run, InlineNativeFormat actual, TextModel model)
    {
        if (_inlineFormattingBaseline.TryGetValue(InlineStyleKey(run), out var originals) && originals.Count > 0)
            // Prefer the remembered native read whose family matches the actual read; otherwise use the first.
            return originals.FirstOrDefault(value => string.Equals(value.Family, actual.Family, StringComparison.OrdinalIgnoreCase)) ?? originals[0];
        // Converts model sizes to native sizes; the floor of 0.01 keeps a zero scale from
        // collapsing every size. At scale 1 a 32 size becomes 24.
        var physicalScale = Math.Max(0.01, _inlineScale) * 0.75d;
        // Weight comes from FontWeight, else 700 or 400 from Bold; values at or below 1 are
        // treated as fractions, e.g. 0.6 becomes 600, and the result is clamped to 1..999.
        var expectedWeight = (int)Math.Clamp((run.FontWeight ?? (run.Bold == true ? 700d : 400d)) * (run.FontWeight is <= 1 ? 1000d : 1d), 1, 999);
        // In high contrast the editor shows the system foreground, so that colour is expected and
        // not read back as a colour edit.
        var expectedForeground = new AccessibilitySettings().HighContrast
            ? _colorSettings.GetColorValue(UIColorType.Foreground)
            : InlineColor(run.Color ?? model.Theme.Foreground);
        var expectedFamily = InlineDisplayFamily(run, model);
        // Size defaults to 32 when unset; baseline shift is a fraction of the font size, e.g. 0.3
        // × 32 × 0.75 = 7.2 at scale 1.
        return new(expectedFamily, (float)((run.FontSize ?? 32) * physicalScale),
            expectedWeight >= 700 ? FormatEffect.On : FormatEffect.Off,
            run.Italic == true ? FormatEffect.On : FormatEffect.Off,
            run.Underline == true ? UnderlineType.Single : UnderlineType.None,
            expectedForeground, NormalizeNativeLink(run.Hyperlink), expectedWeight,
            (float)((run.LetterSpacing ?? 0) * physicalScale),
            run.Capitalization == "allCaps" ? FormatEffect.On : FormatEffect.Off,
            run.Capitalization == "smallCaps" ? FormatEffect.On : FormatEffect.Off,
            (float)((run.BaselineShift ?? 0) * (run.FontSize ?? 32) * physicalScale));
    }
    /// <summary>
    /// Starts from a clone of the source run and overwrites a property only when the native value
    /// is known and differs from the expected one.
    /// </summary>
    private EditTextRun OverlayNativeStyle(EditTextRun source, InlineNativeFormat actual, InlineNativeFormat expected, TextModel model)
    {
        var output = CloneInlineRun(source);
        var physicalScale = Math.Max(0.01, _inlineScale) * 0.75d;
        output.FontFamily = SlidesInlineFonts.StoredFamily(source.FontFamily, expected.Family, actual.Family);
        if (ValidNativeNumber(actual.Size) && actual.Size > 0 && !SameNativeNumber(actual.Size, expected.Size))
            output.FontSize = Math.Clamp(actual.Size / physicalScale, 1, 1000);
        if (IsKnownEffect(actual.Bold) && actual.Bold != expected.Bold) output.Bold = actual.Bold == FormatEffect.On;
        if (IsKnownEffect(actual.Italic) && actual.Italic != expected.Italic) output.Italic = actual.Italic == FormatEffect.On;
        if (actual.Underline != UnderlineType.Undefined && actual.Underline != expected.Underline) output.Underline = actual.Underline != UnderlineType.None;
        if (!string.Equals(actual.Link, expected.Link, StringComparison.Ordinal)) output.Hyperlink = actual.Link;
        // Undefined and automatic colours are ignored and only RGB is compared; the stored opacity
        // is kept from the source run or the theme.
        if (actual.Color != TextConstants.UndefinedColor && actual.Color != TextConstants.AutoColor && !SameNativeRgb(actual.Color, expected.Color))
            output.Color = new ColorValue
            {
                Hex = string.Create(CultureInfo.InvariantCulture, $"{actual.Color.R:X2}{actual.Color.G:X2}{actual.Color.B:X2}"),
                Opacity = (source.Color ?? model.Theme.Foreground).Opacity
            };
        // Turning bold off from an expected bold clears FontWeight. Otherwise an explicit weight
        // is kept when the source had one or the weight is not the plain 700/400 implied by Bold,
        // in fractional form when the source used fractions. E.g. no source weight, native 600
        // with bold off stores 600.
        if (actual.Weight is > 0 and < 1000 && actual.Weight != expected.Weight)
            output.FontWeight = actual.Bold == FormatEffect.Off && expected.Bold == FormatEffect.On
                ? null
                : (source.FontWeight is not null || actual.Weight != (actual.Bold == FormatEffect.On ? 700 : 400))
                    ? source.FontWeight is <= 1 ? actual.Weight / 1000d : actual.Weight
                    : null;
        if (ValidNativeNumber(actual.Spacing) && !SameNativeNumber(actual.Spacing, expected.Spacing))
            output.LetterSpacing = actual.Spacing / physicalScale;
        // Capitalization changes only when both flags are known; all caps wins over small caps,
        // and neither clears it.
        if (IsKnownEffect(actual.AllCaps) && IsKnownEffect(actual.SmallCaps))
        {
            if (actual.AllCaps != expected.AllCaps || actual.SmallCaps != expected.SmallCaps)
                output.Capitalization = actual.AllCaps == FormatEffect.On ? "allCaps" : actual.SmallCaps == FormatEffect.On ? "smallCaps" : null;
        }
        if (ValidNativeNumber(actual.Position) && !SameNativeNumber(actual.Position, expected.Position))
        {
            // Baseline shift is stored relative to the native size, e.g. position 6 at size 24
            // gives 0.25.
            var size = ValidNativeNumber(actual.Size) && actual.Size > 0 ? actual.Size : (output.FontSize ?? 32) * physicalScale;
            output.BaselineShift = actual.Position / size;
        }
        return output;
    }
    private static InlineNativeFormat ReadNativeStyle(ITextRange range)
    {
        var font = range.CharacterFormat;
        return new(font.Name, font.Size, font.Bold, font.Italic, font.Underline, font.ForegroundColor,
            NormalizeNativeLink(range.Link), font.Weight, font.Spacing, font.AllCaps, font.SmallCaps, font.Position);
    }
    /// <summary>
    /// Keeps a list of distinct native reads per formatting key; a format already in the list is
    /// not added again.
    /// </summary>
    private void RememberNativeStyle(EditTextRun run, InlineNativeFormat format)
    {
        if (!_inlineFormattingBaseline.TryGetValue(InlineStyleKey(run), out var formats))
            _inlineFormattingBaseline[InlineStyleKey(run)] = formats = [];
        if (!formats.Contains(format)) formats.Add(format);
    }
    /// <summary>
    /// With Text emptied, two runs with identical formatting produce equal keys whatever their
    /// text, which is what the baseline lookup and run merging rely on.
    /// </summary>
    private static EditTextRun InlineStyleKey(EditTextRun run) => CloneInlineRun(run) with { Text = string.Empty };
    /// <summary>
    /// The colour is copied as well so changing a clone's colour cannot reach the source run.
    /// </summary>
    private static EditTextRun CloneInlineRun(EditTextRun run) => run with { Color = run.Color is { } color ? color with { } : null };
    private static bool IsKnownEffect(FormatEffect effect) => effect is FormatEffect.Off or FormatEffect.On;
    private static bool ValidNativeNumber(float number) => float.IsFinite(number) && number != TextConstants.UndefinedFloatValue;
    /// <summary>
    /// Native numbers within 0.001 of each other count as equal, so float rounding is not read as
    /// an edit.
    /// </summary>
    private static bool SameNativeNumber(float left, float right) => Math.Abs(left - right) < 0.001;
    private static bool SameNativeRgb(Windows.UI.Color left, Windows.UI.Color right) => left.R == right.R && left.G == right.G && left.B == right.B;
    private static string? NormalizeNativeLink(string? link)
    {
        if (string.IsNullOrEmpty(link)) return null;
        // Surrounding double quotes are stripped, e.g. "\"abc\"" becomes abc, so links compare
        // equal however the editor quotes them.
        return link.Length is >= 2 && link[0] == '"' && link[^1] == '"' ? link[1..^1] : link;
    }
    private static void AppendInlineRun(List<EditTextRun> runs, EditTextRun value)
    {
        // The last run is always a clone made here, so appending to its Text does not touch a
        // caller's run.
        if (runs.Count > 0 && InlineStyleKey(runs[^1]) == InlineStyleKey(value)) { runs[^1].Text += value.Text; return; }
        runs.Add(CloneInlineRun(value));
    }
    /// <summary>
    /// The table menu is built on first use and then reused.
    /// </summary>
    Microsoft.UI.Xaml.Controls.MenuFlyout TableContextMenu => _tableMenu ??= MakeTableContextMenu();
    /// <summary>
    /// Returns false only when id is not an editable, unlocked table in the current display list;
    /// true means the request was handled even if no cell editor opened.
    /// </summary>
    async Task<bool> TryBeginInlineTableAsync(string id, Point point, SlidesTableAddress? requestedAddress = null)
    {
        var origin = _viewModel;
        if (origin?.DisplayList is not { } display
            || !display.Elements.Any(element => element.SourceId == id && element.Table is not null && element.Editable && !element.Locked))
            return false;
        // Without a view lifetime an already-cancelled token is used, so the awaited calls stop
        // early.
        var token = _viewLifetime?.Token ?? new CancellationToken(true);
        if (!await FinishInlineTextAsync()) return true;
        // The generation number lets the check after the awaits drop this attempt if a newer one
        // started meanwhile.
        var generation = ++_tableGeneration;
        if ((origin.SelectedElementIds.Count != 1 || !origin.SelectedElementIds.Contains(id, StringComparer.Ordinal))
            && !await origin.ApplyCanvasEditAsync(display.SlideId, new() { Op = "element.select", Ids = [id] }, token))
            return true;
        var snapshot = await origin.ReadTableSnapshotAsync(token);
        // After the awaits the view model, selection or snapshot may have changed, so the attempt
        // is dropped unless everything still matches.
        if (snapshot is null || snapshot.ElementId != id || snapshot.Locked || token.IsCancellationRequested
            || !ReferenceEquals(origin, _viewModel) || generation != _tableGeneration) return true;
        var frame = snapshot.Frame;
        var cells = SlidesTableInteraction.Cells(snapshot.Display, frame.Width, frame.Height);
        var local = TableLocalPoint(snapshot, point);
        // A requested address wins; otherwise the point is hit-tested when finite, mapped to its
        // owning cell, and the first cell is used as a fallback.
        var address = requestedAddress ?? (double.IsFinite(local.X) && double.IsFinite(local.Y)
            ? SlidesTableInteraction.HitTest(cells, local.X, local.Y)
            : null);
        if (address is not null) address = SlidesTableInteraction.OwnerOf(cells, address.Value);
        var geometry = cells.FirstOrDefault(value => value.Address == address) ?? (cells.Count > 0 ? cells[0] : null);
        if (geometry is null) return true;
        _tableSnapshot = snapshot;
        _tableAddress = geometry.Address;
        _tableTextMode = true;
        _tableRange = new(geometry.Address, geometry.Address);
        origin.SetTableSelection(snapshot, _tableRange);
        _inlineOrigin = origin;
        _inlineSession = null;
        var cell = snapshot.Cell(geometry.Address);
        var inset = geometry.Cell.Insets;
        // The editor frame is the table frame plus the cell frame, shrunk by the cell insets and
        // kept at least 1 wide and high.
        _inlineModel = new()
        {
            Id = id, Revision = snapshot.Revision, SlideIndex = origin.Summary.Selection.SlideIndex,
            Frame = new()
            {
                X = frame.X + geometry.Frame.X + inset.Left,
                Y = frame.Y + geometry.Frame.Y + inset.Top,
                Width = Math.Max(1, geometry.Frame.Width - inset.Left - inset.Right),
                Height = Math.Max(1, geometry.Frame.Height - inset.Top - inset.Bottom)
            },
            Text = string.Concat(cell.Runs.Select(r => r.Text)), Runs = cell.Runs, Alignment = cell.Alignment, VerticalAlignment = cell.VerticalAlignment,
            TypingRun = cell.Runs.FirstOrDefault() ?? new() { FontFamily = snapshot.Theme.FontFamily, FontSize = 20, Color = snapshot.Theme.Foreground },
            Theme = snapshot.Theme
        };
        _inlineRuns = cell.Runs.Select(CloneInlineRun).ToList();
        // The editor code expects at least one run, so an empty one is added for an empty cell.
        if (_inlineRuns.Count == 0) _inlineRuns.Add(_inlineModel.TypingRun with { Text = string.Empty });
        _inlineWords = string.Concat(cell.Runs.Select(r => r.Text));
        _inlineScale = RenderedSurface.SlideScale;
        var editor = new Microsoft.UI.Xaml.Controls.RichEditBox
        {
            MinWidth = 1, MinHeight = 1, Padding = new(0), BorderThickness = new(0), Background = new SolidColorBrush(Colors.Transparent),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false
        };
        // These overrides keep the background transparent in pointer-over and focused states too,
        // not only at rest.
        editor.Resources["TextControlBackground"] = new SolidColorBrush(Colors.Transparent);
        editor.Resources["TextControlBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
        editor.Resources["TextControlBackgroundFocused"] = new SolidColorBrush(Colors.Transparent);
        // Row and column are shown 1-based in the accessible name.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(editor, $"Row {geometry.Address.Row + 1}, Column {geometry.Address.Column + 1}: {string.Concat(cell.Runs.Select(r => r.Text))}");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(editor, "SlidesInlineTableCell");
        Microsoft.UI.Xaml.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(editor, Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled);
        Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility(editor, Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);
        editor.Loaded += OnInlineLoaded;
        editor.Loaded += OnTableEditorLoaded;
        editor.TextChanged += OnInlineTextChanged;
        editor.LostFocus += OnInlineLostFocus;
        _inlineEditor = editor;
        _inlineNativeReady = false;
        InlineToolbar.Visibility = Visibility.Visible;
        // The toolbar is shown but disabled while the new editor is set up.
        InlineToolbar.IsEnabled = false;
        var cancel = new Microsoft.UI.Xaml.Controls.Button { Content = "Cancel Cell Edit" };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(cancel, "Cancel table cell edit");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(cancel, "SlidesCancelTableCell");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(cancel, "Discard this cell edit (Ctrl+Esc)");
        cancel.Click += (_, _) => CancelInlineTableDraft();
        _tableCancelButton = cancel;
        if (InlineToolbar.Content is Microsoft.UI.Xaml.Controls.StackPanel stack) stack.Children.Add(cancel);
        InlineLayer.Children.Add(editor);
        FitAndUpdateNow();
        // Loaded does not fire for an editor that is already loaded, so it is initialized
        // directly.
        if (editor.IsLoaded) InitializeInlineEditor(editor);
        return true;
    }
    void OnTableEditorLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.RichEditBox editor) return;
        // The handler removes itself so the cell text is selected only on the first load.
        editor.Loaded -= OnTableEditorLoaded;
        // Selection happens only if this editor is still the active table editor and its native
        // document is ready.
        if (ReferenceEquals(editor, _inlineEditor) && _tableTextMode && _inlineNativeReady)
            editor.Document.Selection.SetRange(0, _inlineWords.Length);
    }
    /// <summary>
    /// Maps a canvas point into unrotated table coordinates by dividing by the scale, moving to the
    /// table centre and rotating by the negative rotation. E.g. rotation 0, scale 2, point
    /// (200,100), frame (50,20,100,40): dx = 0, dy = 10, result (50,30).
    /// </summary>
    Point TableLocalPoint(SlidesTableSnapshot snapshot, Point point)
    {
        var scale = Math.Max(0.01, RenderedSurface.SlideScale);
        var frame = snapshot.Frame;
        var dx = point.X / scale - frame.X - frame.Width / 2d;
        var dy = point.Y / scale - frame.Y - frame.Height / 2d;
        var angle = -snapshot.Rotation * Math.PI / 180d;
        return new(dx * Math.Cos(angle) - dy * Math.Sin(angle) + frame.Width / 2d,
            dx * Math.Sin(angle) + dy * Math.Cos(angle) + frame.Height / 2d);
    }
    /// <summary>
    /// Returns false only when no table session exists; whether the view model refused the staged
    /// cell is kept in _tableStageRejected, not in the return value.
    /// </summary>
    bool StageInlineTableText()
    {
        if (_tableSnapshot is null || _inlineOrigin is null) return false;
        var original = _tableSnapshot.Cell(_tableAddress);
        var edit = new TableTextValue
        {
            Runs = _inlineRuns, Alignment = original.Alignment, VerticalAlignment = original.VerticalAlignment
        };
        _tableStageRejected = !_inlineOrigin.StageTableCell(_tableSnapshot, _tableAddress, edit);
        return true;
    }
    /// <summary>
    /// Overlapping calls share the pending finish task, and there is nothing to finish, so true,
    /// when no table text session is open.
    /// </summary>
    Task<bool> FinishInlineTableAsync()
    {
        if (_finishingTable is not null) return _finishingTable;
        if (_tableSnapshot is null || _inlineOrigin is null || !_tableTextMode) return Task.FromResult(true);
        _finishingTable = FinishInlineTableCoreAsync();
        return AwaitTableFinishAsync(_finishingTable);
    }
}
