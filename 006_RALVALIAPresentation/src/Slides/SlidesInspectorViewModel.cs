/*
 * Backs the slide inspector pane. UpdateAsync takes a deck summary, a display list, the movable
 * selection and detail facts, fetches the selected element's text model, and stores them all
 * before raising a change notification for every property. The read-only properties derive their
 * values from that stored snapshot. Most edit methods build an EditCommand and route it through
 * ApplyAsync to the editor for the current slide. Text typing is kept as a draft tied to an
 * element and slide, then committed through CommitText once typing pauses for TextBurstQuiet or
 * when asked, with a counter cancelling stale timers.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed class SlidesInspectorViewModel : ObservableObject
{
    private readonly SlidesEditorViewModel _editor;
    private readonly ISlidesDocument _document;
    /// <summary>
    /// Keeps CanSetPoster false, so ReplaceAsync with poster set returns NoChange.
    /// </summary>
    private const bool HasPublishedPosterEdit = false;
    private DeckSummary _summary;
    private DisplayList? _display;
    private SelectionMovable? _movable;
    private DetailsFacts _facts;
    private TextModel? _text;
    private SlidesInspectorTab _tab;
    /// <summary>
    /// Draft text, the element id it belongs to and its slide id are set together by Stage and
    /// cleared together.
    /// </summary>
    private string? _draftText, _draftId, _draftSlideId;
    /// <summary>
    /// Stays false until the first UpdateAsync, so the initial snapshot never forces the Element
    /// tab open.
    /// </summary>
    private bool _hasSnapshot;
    /// <summary>
    /// Generation counter for the typing timer: RestartBurst captures a new value and EndBurst
    /// bumps it, so any delayed commit holding an older value does nothing.
    /// </summary>
    private long _burst;

    public SlidesInspectorViewModel(SlidesEditorViewModel editor, ISlidesDocument document)
    {
        _editor = editor;
        _document = document;
        _summary = new();
        _facts = new();
        TextBurstQuiet = TimeSpan.FromSeconds(1);
    }

    public SlidesInspectorTab Tab { get => _tab; set => SetProperty(ref _tab, value); }
    /// <summary>
    /// Looked up by the selection's slide index, not by id; null when no summary slide has that
    /// index.
    /// </summary>
    public SlideSummary? Slide => _summary.Slides.FirstOrDefault(s => s.Index == _summary.Selection.SlideIndex);
    public string Heading => Slide is { } slide ? $"Slide {slide.Index + 1}" : "";
    public bool HasSlide => Slide is not null;
    /// <summary>
    /// Matched case-insensitively within Objects, so a non-editable element or one without a source
    /// id never becomes the inspected element.
    /// </summary>
    public DisplayElement? Element => Objects.FirstOrDefault(e => SameId(e.SourceId, _summary.Selection.PrimaryId));
    public bool HasElement => Element is not null;
    public int SelectedCount => _summary.Selection.ElementIds.Count;
    public string ElementHeading => SelectedCount is > 1 ? $"{SelectedCount} objects selected" : Element is { } element ? ObjectName(element) : "";
    /// <summary>
    /// Keeps editable elements with a source id, keeps the first of any case-insensitive
    /// duplicates, then reverses the order. For example, display items A, B, a, C give A, B, C,
    /// reversed to C, B, A.
    /// </summary>
    public IReadOnlyList<DisplayElement> Objects => _display?.Elements.Where(e => e.Editable && e.SourceId.Length > 0).GroupBy(e => e.SourceId, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Reverse().ToArray() ?? [];
    public TextModel? TextModel => _text;
    /// <summary>
    /// The draft is shown only while it belongs to the element now selected; otherwise the saved
    /// text model, or an empty string.
    /// </summary>
    public string Text => SameId(_draftId, Element?.SourceId) && _draftText is { } value ? value : _text?.Text ?? "";
    /// <summary>
    /// An equation element never counts as text, even when a text model was loaded for it.
    /// </summary>
    public bool HasText => _text is not null && Element?.Math is null;
    public bool CanEditText => HasText && _text?.Editable == true;
    public bool HasEquation => Element?.Math is not null;
    public bool HasShape => Element is { Paths: not null, Chart: null };
    public bool HasChart => Element?.Chart is not null;
    public bool HasTable => Element?.Table is not null;
    public bool HasMedia => Element?.Image?.PosterOf is not null;
    public bool HasPicture => Element is { Image: not null } or { PdfPage: not null };
    /// <summary>
    /// Arm order decides the kind: math wins over chart and table, a poster image is Media before
    /// Image, and a path counts as a Line only when one side is zero. A 200 by 0 frame is a Line,
    /// while 0 by 0 is a Shape.
    /// </summary>
    public SlidesInspectorKind Kind => Element switch { null => SlidesInspectorKind.None, { Math: not null } => SlidesInspectorKind.Equation, { Chart: not null } => SlidesInspectorKind.Chart, { Table: not null } => SlidesInspectorKind.Table, _ when HasMedia => SlidesInspectorKind.Media, _ when HasPicture => SlidesInspectorKind.Image, _ when HasShape && IsStraightLine(Element) => SlidesInspectorKind.Line, _ when HasShape => SlidesInspectorKind.Shape, _ when HasText => SlidesInspectorKind.Text, _ => SlidesInspectorKind.Other };
    /// <summary>
    /// Formats the count with the invariant culture when several objects are selected.
    /// </summary>
    public string KindTitle => SelectedCount > 1 ? string.Create(CultureInfo.InvariantCulture, $"{SelectedCount} objects") : Kind switch { SlidesInspectorKind.Text => "Text", SlidesInspectorKind.Shape => "Shape", SlidesInspectorKind.Line => "Line", SlidesInspectorKind.Image => "Image", SlidesInspectorKind.Media => "Media", SlidesInspectorKind.Equation => "Equation", SlidesInspectorKind.Chart => "Chart", SlidesInspectorKind.Table => "Table", SlidesInspectorKind.Other => "Object", _ => "" };
    /// <summary>
    /// Position edits need a movable snapshot for this same slide that lists the selected element's
    /// id.
    /// </summary>
    public bool CanEditPosition => Slide is { } slide && Element is { } element && _movable is { } movable && SameId(movable.SlideId, slide.Id) && movable.Ids.Contains(element.SourceId, StringComparer.OrdinalIgnoreCase);
    public bool CanDistribute => SelectedCount >= 3;
    public bool CanGroup => SelectedCount >= 2;
    public bool CanUngroup => Element?.GroupId is not null;
    public double TargetSeconds => _facts.Slide?.TargetSeconds ?? 0;
    /// <summary>
    /// Only a solid background yields a colour; any other fill kind gives null.
    /// </summary>
    public ColorValue? BackgroundColor => _display?.Background is { Kind: "solid" } fill ? fill.Color : null;
    public ColorValue? FillColor => Element?.Paths?.FirstOrDefault()?.Fill is { Kind: "solid" } fill ? fill.Color : null;
    public ColorValue? BorderColor => Element?.Paths?.FirstOrDefault()?.Stroke?.Color;
    /// <summary>
    /// Falls back to a width of 1 when the first path has no stroke.
    /// </summary>
    public double BorderWidth => Element?.Paths?.FirstOrDefault()?.Stroke?.Width ?? 1;
    public string AlignHelp => SelectedCount <= 1 ? "Align to slide" : "Align within selection";
    public bool IsBusy => _editor.IsBusy;
    public bool HasPendingText => _draftText is not null;
    public SlidesAuxiliaryPanesViewModel Panes => _editor.Panes;
    public Func<Task<bool>>? CommitText { get; set; }
    public void RefreshCommands() => OnPropertyChanged(nameof(IsBusy));
    public void BeginPresentation() => Tab = SlidesInspectorTab.Slide;
    public Task UndoAsync() => _editor.UndoCommand.ExecuteAsync(null);
    public Task RedoAsync() => _editor.RedoCommand.ExecuteAsync(null);

    /// <summary>
    /// Nothing is stored until the text model request finishes, so properties keep describing the
    /// previous snapshot while it is awaited. A display list for another slide is dropped. The text
    /// model is requested only if some display item sharing the selected id carries text. An id or
    /// slide mismatch throws JsonException, which is not caught here, so the whole update fails
    /// before any state changes.
    /// </summary>
    public async Task UpdateAsync(DeckSummary summary, DisplayList? display, SelectionMovable? movable, DetailsFacts facts)
    {
        var previousSelection = _summary.Selection.PrimaryId;
        var slide = summary.Slides.FirstOrDefault(s => s.Index == summary.Selection.SlideIndex);
        var slideDisplay = display is not null && SameId(display.SlideId, slide?.Id) ? display : null;
        var selected = slideDisplay?.Elements.FirstOrDefault(e => e.Editable && e.SourceId.Length > 0 && SameId(e.SourceId, summary.Selection.PrimaryId));
        TextModel? text = null;
        if (selected is not null && slideDisplay!.Elements.Any(e => SameId(e.SourceId, selected.SourceId) && e.Text is not null))
        {
            try
            {
                var json = await _document.CallAsync("element.text_model", JsonSerializer.Serialize(new TextModelRequest { Id = selected.SourceId }, SlidesJsonContext.Default.TextModelRequest));
                text = JsonSerializer.Deserialize(json, SlidesJsonContext.Default.TextModel) ?? throw new JsonException("Missing text model.");
                if (!SameId(text.Id, selected.SourceId) || text.SlideIndex != summary.Selection.SlideIndex)
                    throw new JsonException("The text model belongs to another object.");
            }
            catch (SlidesException ex) when (ex.Code is SlidesErrorCode.InvalidArgument or SlidesErrorCode.Unsupported) { }
        }
        _summary = summary;
        _display = slideDisplay;
        _movable = movable;
        _facts = facts;
        _text = text;
        // Once the saved text equals the draft, the commit has landed and the draft is dropped.
        if (SameId(_draftId, _text?.Id) && _text?.Text == _draftText)
        {
            _draftId = null;
            _draftText = null;
            _draftSlideId = null;
        }
        _editor.Panes.UpdateObjectSelection(summary.Selection.PrimaryId is not null);
        // Moves to the Element tab only on a later snapshot whose primary selection is non-null
        // and differs from the previous one. The format pane call is not awaited.
        if (_hasSnapshot && summary.Selection.PrimaryId is not null && !SameId(previousSelection, summary.Selection.PrimaryId))
        {
            Tab = SlidesInspectorTab.Element;
            _editor.Panes.OpenFormatForSelectionAsync();
        }
        _hasSnapshot = true;
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Falls back in order: explicit name, then the text of all display items sharing the id, then
    /// chart or equation, then a kind label, then Label or an empty string. Paragraphs are joined
    /// with newlines and cut to 48 text elements, so a grapheme cluster is never split.
    /// </summary>
    public string ObjectName(DisplayElement element)
    {
        if (element.Name.Length > 0) return element.Name;
        var text = string.Join('\n', _display?.Elements.Where(e => SameId(e.SourceId, element.SourceId) && e.Text is not null).SelectMany(e => e.Text!.Paragraphs).Select(p => string.Concat(p.Runs.Select(r => r.Text))) ?? []);
        if (text.Length > 0)
        {
            var si = new StringInfo(text);
            return si.SubstringByTextElements(0, Math.Min(48, si.LengthInTextElements));
        }
        if (element.Chart is not null) return "Chart";
        if (element.Math is not null) return "Equation";
        return element.Kind switch { "text" => "Text", "path" => "Shape", "image" => HasPoster(element) ? "Media" : "Image", "pdfPage" => "Pdfpage", "table" => "Table", _ => element.Label ?? "" };
    }

    public bool IsSelected(DisplayElement element) => _summary.Selection.ElementIds.Contains(element.SourceId, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Switches to the Element tab only when the select edit succeeds.
    /// </summary>
    public async Task<bool> SelectObjectAsync(string id) { var result = await ApplyAsync(new EditCommand { Op = "element.select", Ids = [id] }); if (result) Tab = SlidesInspectorTab.Element; return result; }
    public Task<bool> RenameSlideAsync(string title) { if (Slide is not { } slide || slide.Title == title) return NoChange(); return ApplyAsync(new EditCommand { Op = "slide.title", SlideId = slide.Id, Text = title }); }
    /// <summary>
    /// Non-finite input is rejected; anything else is clamped to 1 through 28,800 seconds, so 0
    /// becomes 1 and 40,000 becomes 28,800.
    /// </summary>
    public Task<bool> SetTargetSecondsAsync(double value) => double.IsFinite(value) ? ApplyAsync(new EditCommand { Op = "slide.target", SlideId = Slide?.Id, Seconds = Math.Clamp(value, 1, 28_800) }) : NoChange();
    public Task<bool> SetHiddenAsync(bool hidden) => ApplyAsync(new EditCommand { Op = "slide.hide", SlideId = Slide?.Id, Hidden = hidden });
    public Task<bool> SetBackgroundAsync(ColorValue color) => ApplyAsync(new EditCommand { Op = "slide.background", SlideId = Slide?.Id, Color = color });
    public Task<bool> RenameObjectAsync(string name) => PatchAsync(new ElementPatch { Name = name });
    public Task<bool> SetAltTextAsync(string text) => PatchAsync(new ElementPatch { AltText = text });
    public Task<bool> SetHyperlinkAsync(string link) => PatchAsync(new ElementPatch { Hyperlink = link });
    public Task<bool> SetLockedAsync(bool locked) => PatchAsync(new ElementPatch { Locked = locked });
    public Task<bool> SetCoordinateAsync(string coordinate, double value)
    {
        if (!CanEditPosition || !double.IsFinite(value) || Element is not { } element) return NoChange();
        var positive = coordinate is "W" or "H";
        // Width and height are clamped to 1 through 100,000, and X and Y to -100,000 through
        // 100,000.
        value = Math.Clamp(value, positive ? 1 : -100000, 100000);
        // Works on a copy so the displayed element's frame is left as it is until the patch comes
        // back in a new snapshot.
        var frame = element.Frame with { };
        switch (coordinate) { case "X": frame.X = value; break; case "Y": frame.Y = value; break; case "W": frame.Width = value; break; case "H": frame.Height = value; break; default: return NoChange(); }
        return PatchAsync(new ElementPatch { Frame = frame });
    }
    /// <summary>
    /// C# remainder keeps the sign, so 450 becomes 90 and -30 stays -30.
    /// </summary>
    public Task<bool> SetRotationAsync(double value) => CanEditPosition && double.IsFinite(value) ? PatchAsync(new ElementPatch { Rotation = value % 360 }) : NoChange();
    public Task<bool> SetShapeFillAsync(ColorValue color) => HasShape ? PatchAsync(new ElementPatch { Fill = color }) : NoChange();
    public Task<bool> SetShapeBorderAsync(ColorValue color) => HasShape ? PatchAsync(new ElementPatch { Stroke = color }) : NoChange();
    public Task<bool> SetBorderWidthAsync(double value) => HasShape && double.IsFinite(value) ? PatchAsync(new ElementPatch { StrokeWidth = Math.Clamp(value, 0, 100) }) : NoChange();
    public Task<bool> SetEquationAsync(string source) => HasEquation ? PatchAsync(new ElementPatch { EquationSource = source }) : NoChange();
    public Task<bool> SetEquationSizeAsync(double value) => HasEquation && double.IsFinite(value) ? PatchAsync(new ElementPatch { EquationFontSize = Math.Clamp(value, 6, 300) }) : NoChange();
    public Task<bool> SetEquationColorAsync(ColorValue color) => HasEquation ? PatchAsync(new ElementPatch { EquationColor = color }) : NoChange();
    /// <summary>
    /// Stages the text and cancels any pending timer, then commits through CommitText when the host
    /// set one, or else sends the text directly as a set_text_model command.
    /// </summary>
    public Task<bool> SetTextAsync(string text)
    {
        if (Stage(text) is not { } element) return NoChange();
        EndBurst();
        return CommitText?.Invoke() ?? ApplyAsync(new EditCommand { Op = "element.set_text_model", Id = element.SourceId, Text = text });
    }
    public TimeSpan TextBurstQuiet { get; set; }
    /// <summary>
    /// Returns false when there was nothing new to stage; otherwise each call restarts the
    /// quiet-period timer.
    /// </summary>
    public bool StageText(string text)
    {
        if (Stage(text) is null) return false;
        RestartBurst();
        return true;
    }
    /// <summary>
    /// With no draft the result is true. With a draft but no CommitText delegate it is false.
    /// </summary>
    public Task<bool> CommitTextNowAsync()
    {
        EndBurst();
        return HasPendingText ? CommitText?.Invoke() ?? Task.FromResult(false) : Task.FromResult(true);
    }
    /// <summary>
    /// Returns null when text cannot be edited or equals what is already shown. If the user typed
    /// back to the saved value, the draft and its timer are dropped. Otherwise the draft is
    /// recorded against this element and slide.
    /// </summary>
    private DisplayElement? Stage(string text)
    {
        if (!CanEditText || Element is not { } element || Slide is not { } slide || Text == text) return null;
        if (_text is { } saved && SameId(saved.Id, element.SourceId) && saved.Text == text)
        {
            _draftText = null; _draftId = null; _draftSlideId = null; EndBurst(); return null;
        }
        _draftText = text;
        _draftId = element.SourceId;
        _draftSlideId = slide.Id;
        return element;
    }
    private void RestartBurst() { var burst = ++_burst; _ = CommitWhenTypingPausesAsync(burst); }
    /// <summary>
    /// Commits only when no newer burst began or ended during the delay. With keystrokes at 0 and
    /// 0.5 seconds and a 1 second quiet time, the first timer wakes at 1.0 and finds a newer value;
    /// the second commits at 1.5.
    /// </summary>
    private async Task CommitWhenTypingPausesAsync(long burst)
    {
        await Task.Delay(TextBurstQuiet);
        if (burst == _burst) await CommitTextNowAsync();
    }
    private void EndBurst() => _burst++;

    /// <summary>
    /// Loops because the draft may change while the awaits run. Each pass checks that the deck's
    /// current slide is still the draft's slide, otherwise it throws NotFound. It then writes
    /// straight to the document instead of going through the editor. The draft is cleared only if
    /// it is unchanged, so a newer draft is pushed on the next pass.
    /// </summary>
    public async Task FlushPendingTextAsync()
    {
        while (_draftText is { } text && _draftId is { } id && _draftSlideId is { } slideId)
        {
            var summary = await _document.DeckSummaryAsync();
            if (!SameId(summary.Slides.FirstOrDefault(s => s.Index == summary.Selection.SlideIndex)?.Id, slideId))
                throw new SlidesException(SlidesErrorCode.NotFound, "There is no such slide.");
            await _document.EditApplyAsync(new EditCommand { Op = "element.set_text_model", Id = id, Text = text });
            if (_draftId == id && _draftText == text) { _draftText = null; _draftId = null; _draftSlideId = null; }
        }
        EndBurst();
    }
    public Task<bool> SetAlignmentAsync(string alignment) => CanEditText && alignment is "left" or "center" or "right" or "justify" ? PatchAsync(new ElementPatch { Alignment = alignment }) : NoChange();
    public Task<bool> SetVerticalAlignmentAsync(string alignment) => CanEditText && alignment is "top" or "center" or "bottom" ? PatchAsync(new ElementPatch { VerticalAlignment = alignment }) : NoChange();
    public Task<bool> SetListAsync(string list) => CanEditText && list is "none" or "bullet" or "numbered" ? PatchAsync(new ElementPatch { ListStyle = list }) : NoChange();
    /// <summary>
    /// Commits any pending draft first so the offsets refer to saved text; a failed commit stops
    /// the formatting.
    /// </summary>
    public async Task<bool> FormatTextAsync(SlidesInspectorTextFormat format, int start, int length, string? value = null, double? size = null, ColorValue? color = null, bool? firstTrait = null, double? weight = null)
    {
        if (HasPendingText && !await CommitTextNowAsync()) return false;
        return await FormatSavedTextAsync(format, start, length, value, size, color, firstTrait, weight);
    }
    private Task<bool> FormatSavedTextAsync(SlidesInspectorTextFormat format, int start, int length, string? value, double? size, ColorValue? color, bool? firstTrait, double? weight)
    {
        // Refuses while the shown text differs from the saved model, since offsets would not line
        // up.
        if (!CanEditText || _text is not { } text || Text != text.Text) return NoChange();
        if (format == SlidesInspectorTextFormat.FontSize && (!size.HasValue || !double.IsFinite(size.Value))) return NoChange();
        if (format == SlidesInspectorTextFormat.FontFamily && string.IsNullOrWhiteSpace(value)) return NoChange();
        if (format == SlidesInspectorTextFormat.Color && color is null) return NoChange();
        if (format == SlidesInspectorTextFormat.Weight && (!weight.HasValue || !double.IsFinite(weight.Value))) return NoChange();
        // With no runs, the typing run stands in so an empty text can still take formatting.
        var source = text.Runs.Count > 0 ? text.Runs : [text.TypingRun];
        var total = source.Sum(r => r.Text.Length);
        // Clamped ranges with zero length mean the whole text. For total 10, start 12 and length
        // 5: start becomes 10 and length 0, so 0 through 10 is formatted.
        start = Math.Clamp(start, 0, total);
        length = Math.Clamp(length, 0, total - start);
        if (length == 0) { start = 0; length = total; }
        var position = 0;
        // Picks the run holding the start offset, whose current traits decide toggles. For runs
        // "Hello" and " world" with start 7, the second run is chosen; an empty text falls back to
        // the first run.
        var shape = source.FirstOrDefault(run => { var end = position + run.Text.Length; var contains = start < end; position = end; return contains; }) ?? source[0];
        position = 0;
        var runs = new List<EditTextRun>();
        foreach (var run in source)
        {
            // Splits each run into an untouched head, a changed middle and an untouched tail. For
            // run " world" at position 5, start 7 and length 3, this gives " w", "orl" changed,
            // and "d".
            var requestedStart = Math.Clamp(start - position, 0, run.Text.Length);
            var requestedEnd = Math.Clamp(start + length - position, 0, run.Text.Length);
            if (requestedStart > 0) runs.Add(run with { Text = run.Text[..requestedStart] });
            // Lets the lone empty run of an empty text be formatted too.
            if (requestedEnd > requestedStart || total == 0)
            {
                var changed = run with { Text = run.Text[requestedStart..requestedEnd] };
                switch (format)
                {
                    case SlidesInspectorTextFormat.Bold:
                        // The toggle comes from firstTrait when given, else from the start run, so
                        // every changed run gets the same value. Clearing bold also drops an
                        // explicit weight.
                        changed.Bold = !(firstTrait ?? shape.Bold ?? false);
                        if (changed.Bold == false) changed.FontWeight = null;
                        break;

                    case SlidesInspectorTextFormat.Italic:
                        changed.Italic = !(firstTrait ?? shape.Italic ?? false);
                        break;

                    case SlidesInspectorTextFormat.Underline:
                        changed.Underline = !(firstTrait ?? shape.Underline ?? false);
                        break;

                    case SlidesInspectorTextFormat.FontFamily:
                        changed.FontFamily = value;
                        break;

                    case SlidesInspectorTextFormat.FontSize:
                        changed.FontSize = Math.Clamp(size!.Value, 6, 300);
                        break;

                    case SlidesInspectorTextFormat.Color:
                        changed.Color = color!;
                        break;

                    case SlidesInspectorTextFormat.Link:
                        changed.Hyperlink = value ?? "";
                        break;

                    case SlidesInspectorTextFormat.Weight:
                        changed.FontWeight = Math.Clamp(weight!.Value, 1, 1000);
                        // A weight of 700 or more also marks the run bold; 650 clears it.
                        changed.Bold = changed.FontWeight >= 700;
                        break;

                    // An unhandled format abandons the whole edit and sends nothing.
                    default:
                        return NoChange();
                }
                runs.Add(changed);
            }
            if (requestedEnd < run.Text.Length) runs.Add(run with { Text = run.Text[requestedEnd..] });
            position += run.Text.Length;
        }
        // Sends the full rebuilt run list for the element.
        return ApplyAsync(new EditCommand { Op = "element.set_text", Id = text.Id, Runs = runs });
    }
    public Task<bool> AlignAsync(string alignment) => HasElement && alignment is "left" or "center" or "right" or "top" or "middle" or "bottom" ? SelectionEditAsync("element.align", alignment: alignment) : NoChange();
    public Task<bool> DistributeAsync(string axis) => CanDistribute && axis is "horizontal" or "vertical" ? SelectionEditAsync("element.distribute", axis: axis) : NoChange();
    public Task<bool> GroupAsync() => CanGroup ? SelectionEditAsync("element.group") : NoChange();
    public Task<bool> UngroupAsync() => CanUngroup ? SelectionEditAsync("element.ungroup") : NoChange();
    public Task<bool> OrderAsync(string order) => HasElement && order is "front" or "forward" or "backward" or "back" ? SelectionEditAsync("element.order", order: order) : NoChange();
    public Task<bool> DuplicateAsync() => HasElement ? SelectionEditAsync("element.duplicate") : NoChange();
    /// <summary>
    /// Hands the slide id, element id, whether it is media, and the poster flag to the
    /// host-supplied delegate.
    /// </summary>
    public Task<bool> ReplaceAsync(bool poster) => CanReplaceAsset && (!poster || CanSetPoster) && Slide is { } slide && Element is { } element && ReplaceAsset is { } replace ? replace(slide.Id, element.SourceId, HasMedia, poster) : NoChange();
    public Func<string, string, bool, bool, Task<bool>>? ReplaceAsset { get; set; }
    public bool CanReplaceAsset => HasPicture && ReplaceAsset is not null;
    public bool CanSetPoster => CanReplaceAsset && HasPublishedPosterEdit;
    /// <summary>
    /// Sends every selected id, not only the primary one.
    /// </summary>
    private Task<bool> SelectionEditAsync(string op, string? alignment = null, string? axis = null, string? order = null) => ApplyAsync(new EditCommand { Op = op, Ids = _summary.Selection.ElementIds.ToList(), Alignment = alignment, Axis = axis, Order = order });
    private Task<bool> PatchAsync(ElementPatch patch) => Element is { } element ? ApplyAsync(new EditCommand { Op = "element.set", Id = element.SourceId, Patch = patch }) : NoChange();
    /// <summary>
    /// Every edit routed through here needs a current slide; without one it reports no change.
    /// </summary>
    private Task<bool> ApplyAsync(EditCommand command) => Slide is { } slide ? _editor.ApplyCanvasEditAsync(slide.Id, command) : NoChange();
    private static Task<bool> NoChange() => Task.FromResult(false);
    /// <summary>
    /// Ordinal case-insensitive comparison; two nulls count as equal.
    /// </summary>
    private static bool SameId(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    private static bool HasPoster(DisplayElement? element) => element?.Image?.PosterOf is not null;
    private static bool IsStraightLine(DisplayElement element) => Math.Min(element.Frame.Width, element.Frame.Height) <= 0 && Math.Max(element.Frame.Width, element.Frame.Height) > 0;
}
