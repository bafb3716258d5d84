/*
 * Holds the slides editor's constructor, its chart editing and its object commands. The
 * constructor builds the child pane view models and subscribes to pane and document changes. Chart
 * editing first parses the selected element's authored JSON into a snapshot owned by this editor.
 * A change then goes through BuildChartMutation, either at once via ApplyChartAsync or as a staged
 * draft that CommitChartDraftAsync later flushes, and ApplyChartCoreAsync rechecks revision and
 * selection before sending one element.set edit. Object commands map action strings to edit
 * operations and recheck the selection against a fresh summary before applying them, all through
 * RunAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Created with a count and maximum of one, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly object _lifetime = new();
    private readonly object _saveGate = new();
    private DeckSummary _summary = new();
    private string _title = "";
    private long _completedSnapshotRevision = -1;
    private long _automaticRefreshRevision = -1;
    private string _busyLabel = "";
    private bool _overviewStale = true;
    private readonly Dictionary<object, bool> _announced = [];
    /// <summary>
    /// Uses ordinal comparison, so ids that differ only in case are kept as distinct entries.
    /// </summary>
    private readonly HashSet<string> _insertedTextBoxes = new(StringComparer.Ordinal);

    /// <summary>
    /// The recent-decks service is optional and stays null when not supplied.
    /// </summary>
    public SlidesEditorViewModel(ISlidesDocument document, ISlidesCore core, ISlidesNavigator navigator, ISlidesFilePicker picker, ISlidesShellHost shell, IPdfExport pdf, IRecentDecks? recents = null)
    {
        _document = document;
        _core = core;
        _navigator = navigator;
        _picker = picker;
        _shell = shell;
        _pdf = pdf;
        _recents = recents;
        TalkPane = new TalkPaneViewModel(document, this);
        Filmstrip = new FilmstripViewModel(document, this);
        Details = new DetailsViewModel(this, shell);
        Panes = new(null);
        AllSlides = new(document, this);
        // Outline receives Panes.BackToSlides, so Panes must be constructed before this line.
        Outline = new(this, Panes.BackToSlides);
        Overview = new(document, this);
        // The inspector commits text by calling RunAsync with no work delegate and its own set of
        // flags.
        Inspector = new(this, document)
        {
            ReplaceAsset = ReplaceInspectorAssetAsync,
            CommitText = () => RunAsync(null, true, true, true, false)
        };
        Builds = new(document);
        Share = new(this);
        // Both subscriptions hold a reference back to this instance from the panes object and the
        // document.
        Panes.PropertyChanged += OnPanesChanged;
        _document.Changed += OnDocumentChanged;
    }

    /// <summary>
    /// Settable only at initialization, so another clock can be supplied; it defaults to the system
    /// clock.
    /// </summary>
    public TimeProvider CanvasNudgeTimeProvider { get; init; } = TimeProvider.System;
    public TalkPaneViewModel TalkPane { get; }
    public FilmstripViewModel Filmstrip { get; }
    public DetailsViewModel Details { get; }
    public SlidesAuxiliaryPanesViewModel Panes { get; }
    public SlidesAllSlidesViewModel AllSlides { get; }
    public SlidesOutlineViewModel Outline { get; }
    public SlidesTalkAndSlidesViewModel Overview { get; }
    public SlidesInspectorViewModel Inspector { get; }
    public SlidesBuildsViewModel Builds { get; }
    public SlidesShareViewModel Share { get; }
    public TimeProvider ResultToastTimeProvider { get; init; } = TimeProvider.System;
    /// <summary>
    /// Defaults to a function that always returns false.
    /// </summary>
    public Func<bool> ResultsWaitForThePerson { get; init; } = static () => false;
    public DeckSummary Summary => _summary;
    public DisplayList? DisplayList { get => _displayList; private set => SetProperty(ref _displayList, value); }
    public SelectionMovable? MovableSelection { get => _movableSelection; private set => SetProperty(ref _movableSelection, value); }
    public IReadOnlyList<string> SelectedElementIds => _summary.Selection.ElementIds;
    public bool IsBusy => _isBusy;
    /// <summary>
    /// Bar commands are renotified only when SetProperty reports an actual change.
    /// </summary>
    public bool IsOpeningDeck { get => _isOpeningDeck; private set { if (SetProperty(ref _isOpeningDeck, value)) NotifyBarCommands(); } }

    public async Task<SlidesChartSnapshot?> ReadChartSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // RunAsync reports only success as a bool, so the lambda hands the snapshot out through
        // this captured local.
        SlidesChartSnapshot? result = null;
        // Returns the snapshot only when RunAsync reports true; on any failure the caller gets
        // null.
        return await RunAsync(async () =>
        {
            var current = await CurrentSlideSnapshotReader.ReadAsync(_document, cancellationToken);
            // The read awaited, so cancellation and disposal are checked again before the JSON is
            // used.
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (current.PrimaryId is null)
                throw ChartFailure("Select an editable chart.");
            var elements = ChartProperty(current.Slide, "elements", JsonValueKind.Array);
            // Matches elements by exact string equality with the primary selected id.
            var matches = elements.EnumerateArray()
                .Where(element => ChartProperty(element, "id", JsonValueKind.String).GetString() == current.PrimaryId)
                .ToArray();
            // Zero matches and duplicate ids are both rejected, so the snapshot always refers to
            // exactly one element.
            if (matches.Length != 1)
                throw ChartFailure("The selected chart's authored data is unavailable.");
            var editing = ChartProperty(matches[0], "editing", JsonValueKind.Object);
            // An element whose placeholderRole is the string "decoration" is refused even when it
            // holds valid chart data.
            if (editing.TryGetProperty("placeholderRole", out var role) && role.ValueKind == JsonValueKind.String && role.GetString() == "decoration")
                throw ChartFailure("This chart cannot be edited.");
            var chart = DecodeAuthoredChart(ChartProperty(editing, "chart", JsonValueKind.Object));
            // The snapshot records this editor as its owner, and the apply and staging methods
            // check that ownership.
            result = new(this, current, chart);
        }, false, true, false, false, false, cancellationToken) ? result : null;
    }

    /// <summary>
    /// The value defaults to empty for the add and remove settings, and an index of -1 means none
    /// was chosen; BuildChartMutation rejects -1 wherever an index is required.
    /// </summary>
    public Task<bool> ApplyChartAsync(SlidesChartSnapshot snapshot, SlidesChartProperty property, string value = "", int categoryIndex = -1, int seriesIndex = -1, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        return RunAsync(() => ApplyChartCoreAsync(snapshot, property, value, categoryIndex, seriesIndex, cancellationToken), cancellationToken: cancellationToken);
    }

    private async Task ApplyChartCoreAsync(SlidesChartSnapshot snapshot, SlidesChartProperty property, string value, int categoryIndex, int seriesIndex, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A snapshot read by a different editor instance is refused even if it describes the same
        // slide.
        if (!ReferenceEquals(snapshot.Owner, this))
            throw ChartFailure("This chart belongs to another editor.");
        var current = await _document.DeckSummaryAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The edit is refused when the document's revision has moved past the summary just read,
        // or when the snapshot's source no longer matches that summary. Either case means the
        // chart data may be stale.
        if (_document.Revision > current.Revision || !snapshot.Source.Matches(current))
            throw ChartFailure("The slide or selection changed. Reopen the chart editor.");
        var data = BuildChartMutation(snapshot, property, value, categoryIndex, seriesIndex);
        // A null mutation means the change left the serialized chart identical, so no edit is
        // sent.
        if (data is null) return;
        // The whole edited chart is sent as the patch, not just the changed field.
        await _document.EditApplyAsync(new() { Op = "element.set", Id = snapshot.ElementId, Patch = new() { Chart = data } }, cancellationToken);
    }

    public bool StageChartDraft(SlidesChartSnapshot snapshot, SlidesChartProperty property, string value, int categoryIndex = -1, int seriesIndex = -1)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        // Structural changes such as adding or removing categories or series cannot be staged.
        // They must go through ApplyChartAsync. Staging is also refused while a draft write is in
        // flight.
        if (_disposed || _chartWritePending || !ReferenceEquals(snapshot.Owner, this) || !Enum.IsDefined(property) ||
            property is SlidesChartProperty.AddCategory or SlidesChartProperty.RemoveCategory or SlidesChartProperty.AddSeries or SlidesChartProperty.RemoveSeries)
            return false;
        var existing = _chartDraft;
        // An existing draft can only be replaced by one for the same snapshot, setting and
        // indices. Staging a different field first needs a commit or cancel.
        if (existing is not null && (!ReferenceEquals(existing.Snapshot, snapshot) || existing.Property != property || existing.CategoryIndex != categoryIndex || existing.SeriesIndex != seriesIndex))
            return false;
        var complete = true;
        // A SlidesException leaves complete true, so an invalid value is still stored as a draft
        // and fails later at commit. A null result means no net change and clears the draft. For
        // example, typing back the original title removes the pending draft.
        try { complete = BuildChartMutation(snapshot, property, value, categoryIndex, seriesIndex) is not null; }
        catch (SlidesException) { }
        _chartDraft = complete ? new(snapshot, property, value, categoryIndex, seriesIndex) : null;
        NotifyChartDraft();
        return true;
    }

    public Task<bool> CommitChartDraftAsync(CancellationToken cancellationToken = default)
    {
        // When no draft is staged, FlushChartCoreAsync returns at once and RunAsync still runs.
        return RunAsync(FlushChartCoreAsync, cancellationToken: cancellationToken);
    }

    public bool CancelChartDraft(SlidesChartSnapshot snapshot)
    {
        // Only the draft for the given snapshot can be cancelled, and never while its write is
        // pending.
        if (_disposed || _chartWritePending || _chartDraft is null || !ReferenceEquals(_chartDraft.Snapshot, snapshot))
            return false;
        _chartDraft = null;
        NotifyChartDraft();
        return true;
    }

    private async Task FlushChartCoreAsync()
    {
        var draft = _chartDraft;
        if (draft is null) return;
        // Raising this flag makes StageChartDraft and CancelChartDraft refuse until the write
        // finishes.
        _chartWritePending = true;
        OnPropertyChanged(nameof(IsChartWritePending));
        try
        {
            // Passes CancellationToken.None, so no token can cancel the write once started.
            await ApplyChartCoreAsync(draft.Snapshot, draft.Property, draft.Value, draft.CategoryIndex, draft.SeriesIndex, CancellationToken.None);
            // Clears the draft only if it is still the one that was written. On failure this step
            // is skipped, so the draft survives for another try.
            if (ReferenceEquals(_chartDraft, draft)) _chartDraft = null;
            _refreshRequested = true;
            NotifyChartDraft();
        }
        finally
        {
            // Cleared in finally, so a failed write still unblocks staging and cancelling.
            _chartWritePending = false;
            OnPropertyChanged(nameof(IsChartWritePending));
        }
    }

    /// <summary>
    /// StorageStatus is renotified alongside the draft properties because it changes whenever the
    /// draft does.
    /// </summary>
    private void NotifyChartDraft()
    {
        OnPropertyChanged(nameof(HasPendingChartDraft));
        OnPropertyChanged(nameof(PendingChartDraft));
        OnPropertyChanged(nameof(StorageStatus));
    }

    private static ChartDataValue? BuildChartMutation(SlidesChartSnapshot snapshot, SlidesChartProperty property, string value, int categoryIndex, int seriesIndex)
    {
        var chart = snapshot.Chart;
        // The chart is serialized before editing so the result can be compared with it at the end.
        var original = JsonSerializer.Serialize(chart, SlidesJsonContext.Default.ChartDataValue);
        // CellValue needs both a valid category and a valid series index, so it is checked by both
        // guards.
        if ((property == SlidesChartProperty.CategoryName || property == SlidesChartProperty.CellValue || property == SlidesChartProperty.RemoveCategory) &&
            (categoryIndex < 0 || categoryIndex >= chart.Categories.Count))
            throw ChartFailure("Choose an available chart category.");
        if ((property == SlidesChartProperty.SeriesName || property == SlidesChartProperty.SeriesColor || property == SlidesChartProperty.CellValue || property == SlidesChartProperty.RemoveSeries) &&
            (seriesIndex < 0 || seriesIndex >= chart.Series.Count))
            throw ChartFailure("Choose an available chart series.");
        switch (property)
        {
            case SlidesChartProperty.Title: chart.Title = value; break;
            case SlidesChartProperty.Kind:
                if (value is not ("bar" or "line" or "pie")) throw ChartFailure("Choose Bar, Line or Pie.");
                chart.Kind = value;
                break;
            case SlidesChartProperty.ShowsLegend:
                if (!bool.TryParse(value, out var legend)) throw ChartFailure("Choose whether to show the legend.");
                chart.ShowsLegend = legend;
                break;
            case SlidesChartProperty.CategoryName: chart.Categories[categoryIndex] = value; break;
            case SlidesChartProperty.SeriesName: chart.Series[seriesIndex].Name = value; break;
            case SlidesChartProperty.SeriesColor:
                try
                {
                    using var document = JsonDocument.Parse(value);
                    chart.Series[seriesIndex].Color = DecodeChartColor(document.RootElement);
                }
                catch (JsonException) { throw ChartFailure("Choose a valid chart series color."); }
                break;
            case SlidesChartProperty.CellValue:
                // Parsed with the invariant culture, so "1.5" is accepted regardless of locale.
                // Values such as "NaN" or "Infinity" fail the finiteness test.
                if (!double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
                    throw ChartFailure("Enter a finite number.");
                var values = chart.Series[seriesIndex].Values;
                while (values.Count < chart.Categories.Count) values.Add(0);
                // Clamped to the same ±1e15 bound that DecodeAuthoredChart enforces when reading.
                values[categoryIndex] = Math.Clamp(number, -1e15, 1e15);
                break;
            case SlidesChartProperty.AddCategory:
                // Adding stops at 100 categories, while decoding accepts authored charts with up
                // to 200.
                if (chart.Categories.Count >= 100) throw ChartFailure("Charts can add up to 100 categories.");
                chart.Categories.Add("New category");
                // Appends a zero to every series so each one stays aligned with the new category.
                foreach (var series in chart.Series) series.Values.Add(0);
                break;
            case SlidesChartProperty.RemoveCategory:
                if (chart.Categories.Count <= 1) throw ChartFailure("Keep at least one category.");
                chart.Categories.RemoveAt(categoryIndex);
                foreach (var series in chart.Series)
                    if (categoryIndex < series.Values.Count) series.Values.RemoveAt(categoryIndex);
                break;
            case SlidesChartProperty.AddSeries:
                if (chart.Series.Count >= 20) throw ChartFailure("Charts support up to 20 series.");
                chart.Series.Add(new()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = $"Series {chart.Series.Count + 1}",
                    Values = Enumerable.Repeat(0.0, chart.Categories.Count).ToList(),
                    Color = new() { Hex = "3478C8", Opacity = 1 }
                });
                break;
            case SlidesChartProperty.RemoveSeries:
                if (chart.Series.Count <= 1) throw ChartFailure("Keep at least one series.");
                chart.Series.RemoveAt(seriesIndex);
                break;
            default: throw ChartFailure("Choose an available chart setting.");
        }
        var current = JsonSerializer.Serialize(chart, SlidesJsonContext.Default.ChartDataValue);
        // Serialized equality, not reference equality, decides whether anything changed.
        return current == original ? null : chart;
    }

    private static ChartDataValue DecodeAuthoredChart(JsonElement source)
    {
        var kind = ChartProperty(source, "kind", JsonValueKind.String).GetString();
        // Only bar, line and pie charts can be decoded; any other kind is refused before further
        // parsing.
        if (kind is not ("bar" or "line" or "pie"))
            throw ChartFailure("This chart type cannot be edited.");
        var categories = ChartProperty(source, "categories", JsonValueKind.Array);
        var series = ChartProperty(source, "series", JsonValueKind.Array);
        // Rejects more than 200 categories or more than 20 series before any element is copied.
        if (categories.GetArrayLength() > 200 || series.GetArrayLength() > 20)
            throw ChartFailure("The chart's authored data exceeds the supported size.");
        var result = new ChartDataValue
        {
            Kind = kind!,
            Title = ChartProperty(source, "title", JsonValueKind.String).GetString(),
            ShowsLegend = ChartProperty(source, "showsLegend", JsonValueKind.True, JsonValueKind.False).GetBoolean()
        };
        foreach (var category in categories.EnumerateArray())
        {
            if (category.ValueKind != JsonValueKind.String) throw ChartFailure("The chart has an invalid category.");
            result.Categories.Add(category.GetString()!);
        }
        var ids = new HashSet<Guid>();
        foreach (var entry in series.EnumerateArray())
        {
            var id = ChartProperty(entry, "id", JsonValueKind.String).GetString()!;
            // Each series id must parse as a hyphenated "D" format GUID and be unique within the
            // chart. A repeated id makes the HashSet.Add call return false and the chart is
            // refused.
            if (!Guid.TryParseExact(id, "D", out var guid) || !ids.Add(guid)) throw ChartFailure("The chart's series identities are unavailable or duplicated.");
            var values = ChartProperty(entry, "values", JsonValueKind.Array);
            if (values.GetArrayLength() > 200) throw ChartFailure("The chart's authored data exceeds the supported size.");
            var point = new ChartSeriesValue { Id = id, Name = ChartProperty(entry, "name", JsonValueKind.String).GetString()!, Color = DecodeChartColor(ChartProperty(entry, "color", JsonValueKind.Object)) };
            foreach (var value in values.EnumerateArray())
            {
                // Each value must be a JSON number that fits a finite double with magnitude at
                // most 1e15. Value counts are not matched to categories here; CellValue edits pad
                // them later.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > 1e15) throw ChartFailure("The chart has an invalid numeric value.");
                point.Values.Add(number);
            }
            result.Series.Add(point);
        }
        return result;
    }

    private static ColorValue DecodeChartColor(JsonElement source)
    {
        var hex = ChartProperty(source, "hex", JsonValueKind.String).GetString()!;
        var opacity = ChartProperty(source, "opacity", JsonValueKind.Number);
        // Requires exactly six hex digits and an opacity from 0 to 1 inclusive.
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit) || !opacity.TryGetDouble(out var value) || !double.IsFinite(value) || value < 0 || value > 1)
            throw ChartFailure("Choose a valid chart series color.");
        return new() { Hex = hex, Opacity = value };
    }

    /// <summary>
    /// The alternative lets a caller accept a second JSON kind, such as false as well as true.
    /// </summary>
    private static JsonElement ChartProperty(JsonElement parent, string key, JsonValueKind kind, JsonValueKind? alternative = null)
    {
        if (parent.ValueKind != JsonValueKind.Object) throw ChartFailure("The chart's authored data is unavailable.");
        JsonElement result = default;
        var found = false;
        // Scans every property instead of stopping at the first match, so a key repeated in the
        // raw JSON is detected and rejected as ambiguous.
        foreach (var property in parent.EnumerateObject())
        {
            if (!property.NameEquals(key)) continue;
            if (found || (property.Value.ValueKind != kind && property.Value.ValueKind != alternative)) throw ChartFailure("The chart's authored data is incomplete or ambiguous.");
            found = true;
            result = property.Value;
        }
        if (!found) throw ChartFailure("The chart's authored data is incomplete or unavailable.");
        return result;
    }

    /// <summary>
    /// Every chart failure carries the OperationFailed code and differs only in its message.
    /// </summary>
    private static SlidesException ChartFailure(string message) => new(SlidesErrorCode.OperationFailed, message);

    public bool CanEditObjects => !IsBusy && HasSelectedSlide && SelectedElementIds.Count > 0;
    public bool CanSelectObjects => !IsBusy && HasSelectedSlide;

    [RelayCommand(CanExecute = nameof(CanExecuteObjectEdit))]
    private Task<bool> ObjectEditAsync(string action) => ApplyObjectCommandAsync(action);

    /// <summary>
    /// These checks mirror the guards in ApplyObjectCommandAsync. Grouping needs two elements,
    /// distributing three, and ungrouping needs the primary element in the display list to have a
    /// GroupId. Lock and unlock need the primary id inside the selection.
    /// </summary>
    private bool CanExecuteObjectEdit(string action) => CanEditObjects && action switch
    {
        "group" => SelectedElementIds.Count >= 2,
        "distribute:horizontal" or "distribute:vertical" => SelectedElementIds.Count >= 3,
        "ungroup" => DisplayList?.Elements.Any(element => element.SourceId == _summary.Selection.PrimaryId && element.GroupId is not null) == true,
        "lock" or "unlock" => _summary.Selection.PrimaryId is { } primary && SelectedElementIds.Contains(primary, StringComparer.Ordinal),
        _ => true
    };

    [RelayCommand(CanExecute = nameof(CanSelectObjects))]
    private Task<bool> SelectAllObjectsAsync() => ApplyObjectCommandAsync("selectAll");

    public Task<bool> ApplyObjectCommandAsync(string action, CancellationToken cancellationToken = default)
    {
        // Finds the slide whose index matches the selection; with no match the command returns
        // false without running.
        var slide = _summary.Slides.FirstOrDefault(value => value.Index == _summary.Selection.SlideIndex);
        if (slide is null || action is null || cancellationToken.IsCancellationRequested)
            return Task.FromResult(false);
        var selection = _summary.Selection;
        // Copied before any await so the later selection check compares against what the user
        // acted on.
        var ids = selection.ElementIds.ToArray();
        var primary = selection.PrimaryId;
        // Only selectAll may run with an empty selection.
        if (action != "selectAll" && ids.Length == 0) return Task.FromResult(false);
        // && binds tighter than ||, so each size limit applies only to its own action.
        if (action == "group" && ids.Length < 2 || action.StartsWith("distribute:", StringComparison.Ordinal) && ids.Length < 3)
            return Task.FromResult(false);
        // The slices drop the action prefix: "align:top"[6..] gives "top" and
        // "distribute:vertical"[11..] gives "vertical". Unknown actions map to null and return
        // false.
        var command = action switch
        {
            "delete" => new EditCommand { Op = "element.delete" },
            "duplicate" => new EditCommand { Op = "element.duplicate" },
            "selectAll" => new EditCommand { Op = "selection.select_all" },
            "group" => new EditCommand { Op = "element.group" },
            "ungroup" => new EditCommand { Op = "element.ungroup" },
            "align:top" or "align:left" or "align:center" or "align:middle" or "align:bottom" or "align:right" => new EditCommand { Op = "element.align", Alignment = action[6..] },
            "distribute:horizontal" or "distribute:vertical" => new EditCommand { Op = "element.distribute", Axis = action[11..] },
            "order:back" or "order:front" or "order:forward" or "order:backward" => new EditCommand { Op = "element.order", Order = action[6..] },
            "unlock" or "lock" when primary is not null && ids.Contains(primary, StringComparer.Ordinal) => new EditCommand { Op = "element.set", Id = primary, Patch = new() { Locked = action == "lock" } },
            _ => null
        };
        if (command is null) return Task.FromResult(false);
        return RunAsync(async () =>
        {
            var current = await ReadNativeSummaryAsync(cancellationToken);
            // The slide must still be the same one that was selected when the command was issued.
            RequireCurrentSlide(current, slide.Id, cancellationToken);
            // Other commands are refused when the element ids or the primary id changed in the
            // meantime. This keeps an edit from hitting objects the user did not choose.
            if (action != "selectAll" && (!SameSelection(ids, current.Selection.ElementIds) || primary != current.Selection.PrimaryId))
                throw new SlidesException(SlidesErrorCode.InvalidSelection, "The selected objects changed. Choose the command again.");
            await _document.EditApplyAsync(command, cancellationToken);
        }, cancellationToken: cancellationToken);
    }

    private void NotifyObjectCommands()
    {
        // Raises change notices for both derived flags and re-queries the CanExecute state of both
        // commands.
        OnPropertyChanged(nameof(CanEditObjects));
        OnPropertyChanged(nameof(CanSelectObjects));
        ObjectEditCommand.NotifyCanExecuteChanged();
        SelectAllObjectsCommand.NotifyCanExecuteChanged();
    }
}
