/*
 * Reads the selected table on the current slide into an editable snapshot, and declares the
 * immutable snapshot, draft and preview types used for appearance editing and canvas feedback.
 * LoadTableSnapshotAsync finds the single selected element in the authored slide JSON and checks
 * its rotation, lock state and cell grid. It takes geometry from the rendered display list, or
 * from the authored projection when nothing is rendered. Revision and deck-summary checks after
 * each await turn a concurrent edit into a failure instead of a mixed snapshot.
 * SlidesAppearanceSnapshot returns fill, stroke and media values through with-expressions, so
 * callers get copies rather than the stored values.
 */
#pragma warning disable IDE0060, CA1805, CA1819

using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using JsonElement = System.Text.Json.JsonElement;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Returns null when the selection is not exactly one element or that element has no table.
    /// Malformed authored or rendered data throws through TableFailure instead.
    /// </summary>
    public async Task<SlidesTableSnapshot?> LoadTableSnapshotAsync(CancellationToken cancellationToken)
    {
        var source = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
        if (source.PrimaryId is null || source.SelectedElementIds.Count != 1)
        {
            return null;
        }

        var elements = TableProperty(source.Slide, "elements",
            JsonValueKind.Array).EnumerateArray()
            .Where(element => element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty("id", out var identifier) &&
                identifier.ValueKind == JsonValueKind.String &&
                identifier.GetString() == source.PrimaryId).ToArray();
        // Both a missing id and a duplicated id fail here, because the rest of the method relies
        // on exactly one matching element.
        if (elements.Length != 1)
        {
            throw TableFailure("The selected table's authored data is unavailable.");
        }

        var element = elements[0];
        // A missing or null "table" property means the selected element is not a table, which is a
        // normal case rather than an error.
        if (!element.TryGetProperty("table", out var table) ||
            table.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        var authoredFrame = ReadAuthoredTableFrame(element);
        var rotation = 0.0;
        // Rotation defaults to 0 when absent; when present it must be a finite JSON number.
        if (element.TryGetProperty("rotation", out var rotationJson))
        {
            if (rotationJson.ValueKind != JsonValueKind.Number ||
                !rotationJson.TryGetDouble(out rotation) || !double.IsFinite(rotation))
            {
                throw TableFailure("The table has invalid rotation.");
            }
        }

        var locked = false;
        // A null "editing" value counts as absent, and an object without "isLocked" leaves the
        // table unlocked.
        if (element.TryGetProperty("editing", out var editing) &&
            editing.ValueKind != JsonValueKind.Null)
        {
            if (editing.ValueKind != JsonValueKind.Object)
            {
                throw TableFailure("The table's authored editing settings are invalid.");
            }

            if (editing.TryGetProperty("isLocked",
                out var lockedJson))
            {
                if (lockedJson.ValueKind != JsonValueKind.True &&
                    lockedJson.ValueKind != JsonValueKind.False)
                {
                    throw TableFailure("The table's authored lock state is invalid.");
                }

                locked = lockedJson.GetBoolean();
            }
        }

        var rows = TableProperty(table, "rows", JsonValueKind.Array);
        // Accepts 1 to 1000 rows.
        if (rows.GetArrayLength() is < 1 or > 1000)
        {
            throw TableFailure("This table is too large to edit.");
        }

        var clipboard = new TableClipboardValue();
        var columns = -1;
        foreach (var rowElement in rows.EnumerateArray())
        {
            // The columns value -1 means no row has been read yet. Every row must then hold 1 to
            // 256 cells and match the first row's length.
            if (rowElement.ValueKind != JsonValueKind.Array ||
                rowElement.GetArrayLength() is < 1 or > 256 ||
                (columns != -1 && columns != rowElement.GetArrayLength()))
            {
                throw TableFailure("The table does not have a rectangular cell grid.");
            }

            columns = rowElement.GetArrayLength();
            // The long cast avoids int overflow. For example, 1000 rows of 256 cells gives 256000,
            // which is over the 100000-cell cap even though each dimension is in range.
            if ((long)columns * rows.GetArrayLength() > 100000)
            {
                throw TableFailure("This table is too large to edit.");
            }

            var row = new List<TableTextValue>();
            foreach (var cellElement in rowElement.EnumerateArray())
            {
                // The result is discarded; this call only makes sure the cell has a "runs" array
                // before it is deserialized.
                TableProperty(cellElement, "runs", JsonValueKind.Array);
                var cell = JsonSerializer.Deserialize(cellElement.GetRawText(),
                    TableJsonContext.Default.TableTextValue)
                    ?? throw TableFailure("A table cell's authored text is unavailable.");
                ValidateTableText(cell);
                row.Add(cell);
            }

            clipboard.Cells.Add(row);
        }

        DisplayTable projection;
        // The display list must belong to the same slide and revision as the authored read, or its
        // geometry could describe a different table.
        var displayList = await _document.SlideDisplayListAsync(source.SlideId, 1, null,
            cancellationToken);
        if (displayList is null || displayList.Elements is null ||
            displayList.Elements.Any(value => value is null) ||
            displayList.Revision != source.Revision || displayList.SlideId != source.SlideId)
        {
            throw TableFailure("The table changed while it was being read.");
        }

        var renderedTables = displayList.Elements
            .Where(value => value.SourceId == source.PrimaryId && value.Table is not null)
            .ToArray();
        // A table that is not rendered falls back to a projection built from its authored frame
        // and grid size.
        if (renderedTables.Length == 0)
        {
            projection = await ReadAuthoredTableProjectionAsync(source, authoredFrame,
                table.GetProperty("rows").GetArrayLength(), columns,
                cancellationToken);
        }
        else
        {
            if (renderedTables.Length != 1)
            {
                throw TableFailure("The table's rendered geometry is ambiguous.");
            }

            var rendered = renderedTables[0];
            if (rendered.Frame is null || !ValidCanvasFrame(rendered.Frame) ||
                !double.IsFinite(rendered.Rotation))
            {
                throw TableFailure("The table has invalid rendered geometry.");
            }

            projection = rendered.Table!;
            // Zero authored width or height is passed on so the projection check can allow for a
            // collapsed frame.
            ValidateTableProjection(projection, table.GetProperty("rows").GetArrayLength(), columns,
                authoredFrame.Width == 0, authoredFrame.Height == 0);
        }
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        // The document may have moved on during the awaits above, so both the revision and the
        // selection summary are compared again.
        if (_document.Revision > source.Revision || !source.Matches(summary))
        {
            throw TableFailure("The table or selection changed while it was being read.");
        }

        // A null theme deserialization falls back to default-constructed ThemeDefaults.
        var themeDefaultValue = JsonSerializer.Deserialize(source.Theme.GetRawText(),
            SlidesJsonContext.Default.ThemeDefaults);

        return new SlidesTableSnapshot(this, source, clipboard, projection, authoredFrame,
            rotation, locked, themeDefaultValue ?? new ThemeDefaults(), table);
    }
}

/// <summary>
/// An immutable view of one selected element's appearance, tied to its owner and the slide snapshot
/// it was read from.
/// </summary>
public sealed class SlidesAppearanceSnapshot
{
    private readonly ColorValue? _fill;
    private readonly ColorValue? _stroke;
    private readonly MediaEditingValue _media;

    internal SlidesAppearanceSnapshot(object owner, CurrentSlideSnapshot source,
        string kind, string? preset, ColorValue? fill, ColorValue? stroke,
        double strokeWidth, MediaEditingValue media, bool hasMedia, string? assetId)
    {
        Owner = owner; Source = source; Kind = kind; ShapePreset = preset;
        _fill = fill; _stroke = stroke; StrokeWidth = strokeWidth;
        _media = media; HasMediaSettings = hasMedia; AssetId = assetId;
    }

    internal object Owner { 
        get;
    }

    internal CurrentSlideSnapshot Source
    {
        get;
    }
    /// <summary>
    /// The null-forgiving operator relies on the source snapshot having a primary selected element.
    /// </summary>
    public string ElementId => Source.PrimaryId!;
    public string Kind
    {
        get;
    }
    public string? AssetId
    {
        get;
    }

    public string? ShapePreset
    {
        get;
    }
    public bool CanEditShape => ShapePreset is not null;
    public bool IsMedia => Kind is "media";

    /// <summary>
    /// Replacement is offered for image, PDF page, unsupported and media elements.
    /// </summary>
    public bool CanReplace => Kind is "image" or "pdfPage" or "unsupported" or "media";
    internal bool HasMediaSettings
    {
        get;
    }
    public ColorValue? Fill => _fill is null ? null : _fill with {};
    public ColorValue? Stroke => _stroke is null ? null : _stroke with {};
    public double StrokeWidth
    {
        get;
    }
    public MediaEditingValue Media => _media with {};
}

/// <summary>
/// Pairs one appearance property and its new string value with the snapshot it was based on.
/// </summary>
public sealed class SlidesAppearanceDraft
{
    internal SlidesAppearanceDraft(SlidesAppearanceSnapshot snapshot, SlidesAppearanceProperty property, string value)
        { Snapshot = snapshot; Property = property; Value = value; }
    public SlidesAppearanceSnapshot Snapshot
    {
        get;
    }
    public SlidesAppearanceProperty Property
    {
        get;
    }
    public string Value
    {
        get;
    }
}

/// <summary>
/// Vertical tells a vertical guide line from a horizontal one, and Position places it on the
/// canvas.
/// </summary>
public readonly record struct SlidesSnapGuide(
    bool Vertical,
    double Position);

/// <summary>
/// Preview frames are keyed by string, and Bounds may be null.
/// </summary>
public sealed record SlidesCanvasPreview(
    IReadOnlyDictionary<string, RectValue> Frames,
    RectValue? Bounds,
    IReadOnlyList<SlidesSnapGuide> Guides);
