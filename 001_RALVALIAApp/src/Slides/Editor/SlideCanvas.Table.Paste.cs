/*
 * Pastes clipboard data into the selected table range on the slide canvas. It captures the view
 * model, table snapshot and range before any await, then reads either the native JSON table format
 * or plain text; text becomes cells styled like the focused cell's first run. After each clipboard
 * read it checks that the same view model is still bound and the view is still alive, so a stale
 * paste is dropped. The result is sent as a "paste" operation anchored at the range's top-left
 * cell, and argument or JSON errors are reported to the view model instead of being thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Text;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;
using Size = System.Drawing.Size;
using SKCanvas = SkiaSharp.SKCanvas;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>Still the canvas's view model, with the view alive.</summary>
    private bool IsCurrent(SlidesEditorViewModel origin) => ReferenceEquals(origin, _viewModel) && _viewLifetime is { IsCancellationRequested: false };

    private async Task TryPasteTableRangeAsync(DataPackageView data)
    {
        var origin = _viewModel;
        var intent = _tableSnapshot;
        var range = _tableRange;
        // With no lifetime source, an already-cancelled token makes the guard below return at
        // once.
        var token = _viewLifetime?.Token ?? new CancellationToken(true);
        if (origin is null || intent is null || token.IsCancellationRequested) return;
        try
        {
            TableClipboardValue? clipboard = null;

            if (data.Contains(NativeTableClipboardFormat))
            {
                var payload = await data.GetDataAsync(NativeTableClipboardFormat);
                if (!IsCurrent(origin)) return;
                if (payload is not string json)
                    throw new ArgumentException("The clipboard does not contain a valid native table range.");
                // The character count is checked first because it is cheap, and the UTF-8 byte
                // count is counted only if that passes; both limits are 16777216.
                if (json.Length > 16777216 || Encoding.UTF8.GetByteCount(json) > 16777216)
                    throw new ArgumentException("The pasted table range exceeds 16 MB.");
                clipboard = JsonSerializer.Deserialize(json, TableJsonContext.Default.TableClipboardValue);
                // Deserializing the JSON literal null yields null, and null?.Version is not 1, so
                // that case also fails here.
                if (clipboard?.Version != 1)
                    throw new ArgumentException("This table clipboard format is unavailable.");
            }
            else if (data.Contains(StandardDataFormats.Text))
            {
                var text = await data.GetTextAsync();
                if (!IsCurrent(origin)) return;
                var grid = SlidesTableClipboard.ParsePlainText(text);
                // When the focused cell has no runs, a default EditTextRun supplies the
                // formatting.
                var formatting = intent.Cell(range.Focus).Runs.FirstOrDefault() ?? new EditTextRun();
                clipboard = new TableClipboardValue
                {
                    Cells = grid.Select(row => TableTextRow(row, formatting)).ToList()
                };
            }

            // If neither format is present, clipboard stays null and nothing is applied.
            if (clipboard is not null && IsCurrent(origin))
                await ApplyTableCommandAsync(new TableApplyRequest
                {
                    Operation = "paste",
                    Row = range.FirstRow,
                    Column = range.FirstColumn,
                    Clipboard = clipboard
                }, intent, range);
        }
        catch (ArgumentException exception)
        {
            // This reports through the currently bound _viewModel rather than origin, so nothing
            // is reported if none is bound.
            _viewModel?.ReportTableInputFailure(exception.Message);
        }
        catch (JsonException)
        {
            _viewModel?.ReportTableInputFailure("The clipboard does not contain a valid table range.");
        }
    }
}
