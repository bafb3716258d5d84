using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// An in-memory stand-in for the native slides document (<see cref="NativeSlidesDocument"/>), for
/// consumers' tests and for running without <c>ralvalia_engine</c>. It keeps a deck — slides, their
/// title and point elements, the talk, the selection and a revision — and answers every function
/// <see cref="FakeSlidesCore.InfoAsync"/> lists from that state. It lays nothing out and parses no
/// file; a save writes the deck as the JSON <see cref="FakeSlidesCore.OpenRecoveryCopyAsync"/> reads.
/// </summary>
public sealed class FakeSlidesDocument : ISlidesDocument
{
    private const double WordsPerMinute = 130;

    private readonly object _gate = new();
    private readonly Stack<(FakeDeckState Deck, string Name)> _undo = new();
    private readonly Stack<(FakeDeckState Deck, string Name)> _redo = new();
    private readonly Dictionary<string, AssetBytes> _assets = new(StringComparer.Ordinal);
    private readonly ImportReport _report;
    private FakeDeckState _deck;
    private List<string> _selected = new();
    private string? _filePath;
    private long _revision;
    private bool _dirty;
    private List<string> _matchParagraphs = new();
    private List<MatchLink>? _links;
    private bool _disposed;

    internal FakeSlidesDocument(FakeDeckState deck, string? filePath = null, ImportReport? report = null)
    {
        _deck = deck;
        _filePath = filePath;
        _report = report ?? new ImportReport();
    }

    public string FilePath => _filePath ?? FakeText.SafeFileName(_deck.Title) + ".sayaslides";

    public long Revision => Interlocked.Read(ref _revision);

    public bool IsDisposed => _disposed;

    public event EventHandler<SlidesChangedEventArgs>? Changed;

    // -- Reading ---------------------------------------------------------------

    public Task<DeckSummary> DeckSummaryAsync(CancellationToken cancellationToken = default) =>
        Read(() => new DeckSummary
        {
            Revision = _revision,
            Title = _deck.Title,
            Width = _deck.Width,
            Height = _deck.Height,
            Look = _deck.Look,
            Dirty = _dirty,
            CanUndo = _undo.Count > 0,
            CanRedo = _redo.Count > 0,
            Slides = _deck.Slides.Select((slide, index) => new SlideSummary
            {
                Id = slide.Id,
                Index = index,
                Number = index + 1,
                Title = slide.Title,
                Hidden = slide.Hidden,
                ThumbKey = FakeText.Hash(string.Join('\n', [slide.Title, .. slide.Points, slide.BackgroundHex ?? "", _deck.Look ?? ""])),
                Words = FakeText.WordCount(slide.Script),
                Kind = slide.Points.Count > 0 ? "points" : "title",
            }).ToList(),
            Selection = SelectionOf(),
        }, cancellationToken);

    public Task<DisplayList> SlideDisplayListAsync(
        string slideId, double scale = 1, int? buildStep = null, CancellationToken cancellationToken = default) =>
        Read(() => FakeDisplay.Slide(SlideOf(slideId, "slide.display_list"), _deck.Width, _deck.Height,
            _deck.Look ?? "", _revision, scale, buildStep), cancellationToken);

    public Task<TalkProjection> TalkProjectionAsync(CancellationToken cancellationToken = default) =>
        Read(() => new TalkProjection
        {
            Revision = _revision,
            Text = string.Join("\n\n", _deck.Slides.Select(slide => slide.Script)),
            Paragraphs = _deck.Slides.Select((slide, index) => new TalkParagraph
            {
                SlideId = slide.Id,
                Text = slide.Script,
                ChipNumber = index + 1,
                ChipLabel = slide.Title,
                Empty = string.IsNullOrWhiteSpace(slide.Script),
            }).ToList(),
            IsEmpty = _deck.Slides.All(slide => string.IsNullOrWhiteSpace(slide.Script)),
        }, cancellationToken);

    // -- Talk writing ----------------------------------------------------------

    /// <summary>Replaces one paragraph of a slide's words; the paragraph after the last appends.</summary>
    public Task<RevisionResult> TalkEditAsync(TalkEditRequest request, CancellationToken cancellationToken = default) =>
        Mutate("talk.edit", "Edit talk", () =>
        {
            var slide = SlideOf(request.SlideId, "talk.edit");
            var paragraphs = FakeText.Paragraphs(slide.Script).Select(item => item.Text).ToList();
            if (request.Paragraph < 0 || request.Paragraph > paragraphs.Count)
                throw Failure(SlidesErrorCode.OutOfRange, $"Slide has no paragraph {request.Paragraph}.", "talk.edit");
            if (request.Paragraph == paragraphs.Count) paragraphs.Add(request.Text);
            else paragraphs[request.Paragraph] = request.Text;
            slide.Script = string.Join("\n\n", paragraphs);
            return new RevisionResult { Revision = _revision };
        }, cancellationToken);

    public Task<RevisionResult> TalkFlushAsync(CancellationToken cancellationToken = default) =>
        Read(() => new RevisionResult { Revision = _revision }, cancellationToken);

    // -- Edits, links, undo ----------------------------------------------------

    public Task<EditResult> EditApplyAsync(EditCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (command.Op.EndsWith(".select", StringComparison.Ordinal) || command.Op == "selection.select_all")
        {
            return Run(() =>
            {
                Select(command);
                Bump("edit.apply");
                return Result(true, null, []);
            }, cancellationToken);
        }
        string? newSlide = null;
        List<string> newElements = [];
        return Mutate("edit.apply", NameOf(command.Op), () =>
        {
            (newSlide, newElements) = Apply(command);
            return Result(true, newSlide, newElements);
        }, cancellationToken);
    }

    public Task<EditResult> EditUndoAsync(CancellationToken cancellationToken = default) =>
        Step(_undo, _redo, "edit.undo", cancellationToken);

    public Task<EditResult> EditRedoAsync(CancellationToken cancellationToken = default) =>
        Step(_redo, _undo, "edit.redo", cancellationToken);

    /// <summary>
    /// Adds one slide per draft. A deck still holding only its untouched welcome slide is replaced.
    /// </summary>
    public Task<RevisionResult> DeckFromDraftsAsync(DeckFromDraftsRequest request, CancellationToken cancellationToken = default) =>
        Mutate("deck.from_drafts", "Make slides", () =>
        {
            if (_undo.Count == 1 && _deck.Slides.Count == 1 && _deck.Slides[0].Script.Length == 0 && _deck.Slides[0].Points.Count == 0)
                _deck.Slides.Clear();
            foreach (var draft in request.Drafts)
            {
                var slide = new FakeSlide { Title = draft.Title, Script = draft.Script };
                slide.Points.AddRange(draft.Points.Select(point => point.Text));
                _deck.Slides.Add(slide);
            }
            if (request.Title.Length > 0) _deck.Title = request.Title;
            if (request.Look.Length > 0) _deck.Look = FakeLooks.Resolve(request.Look);
            if (_deck.Slides.Count == 0) _deck.Slides.Add(new FakeSlide { Title = "Welcome" });
            return new RevisionResult { Revision = _revision };
        }, cancellationToken);

    // -- Looks -----------------------------------------------------------------

    public Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default) =>
        Read(() => new LooksList { Looks = FakeLooks.All.Select(FakeSlidesCore.LookInfoOf).ToList() }, cancellationToken);

    public Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default) =>
        Read(() => FakeSlidesCore.PreviewsOf(_deck.Slides[Math.Clamp(_deck.SelectedIndex, 0, _deck.Slides.Count - 1)],
            _deck.Width, _deck.Height, _deck.Look), cancellationToken);

    public Task<RevisionResult> LooksApplyAsync(LooksApplyRequest request, CancellationToken cancellationToken = default) =>
        Mutate("looks.apply", "Change look", () =>
        {
            _deck.Look = FakeLooks.Resolve(request.Look);
            return new RevisionResult { Revision = _revision };
        }, cancellationToken);

    // -- Script matching -------------------------------------------------------

    /// <summary>
    /// Links each paragraph to the slide whose words it shares most of; a link is sure when the
    /// best slide leads the next by a clear margin.
    /// </summary>
    public Task<MatchResult> MatchRunAsync(MatchRunRequest? request = null, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            _matchParagraphs = request?.Paragraphs ?? FakeText.Paragraphs(string.Join("\n\n", _deck.Slides.Select(slide => slide.Script)))
                .Select(item => item.Text).ToList();
            var slideWords = _deck.Slides.Select(slide => Words(string.Join(' ', [slide.Title, .. slide.Points, slide.Script]))).ToList();
            _links = new List<MatchLink>();
            for (var paragraph = 0; paragraph < _matchParagraphs.Count; paragraph++)
            {
                var words = Words(_matchParagraphs[paragraph]);
                var scores = slideWords.Select(set => words.Count == 0 ? 0 : (double)words.Count(set.Contains) / words.Count).ToList();
                var best = scores.Count == 0 ? -1 : scores.IndexOf(scores.Max());
                if (best < 0) break;
                var second = scores.Where((_, index) => index != best).DefaultIfEmpty(0).Max();
                _links.Add(new MatchLink
                {
                    Paragraph = paragraph,
                    Slide = scores[best] > 0 ? best : Math.Min(paragraph, _deck.Slides.Count - 1),
                    Margin = scores[best] - second,
                    Sure = scores[best] - second >= 0.2,
                    ParagraphText = _matchParagraphs[paragraph],
                    FirstSpokenLine = FakeText.FirstWords(_matchParagraphs[paragraph], 8),
                });
            }
            return MatchOf();
        }, cancellationToken);

    public Task<MatchChangeResult> MatchKeepAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Choose(request, keep: true, "match.keep", cancellationToken);

    public Task<MatchChangeResult> MatchRejectAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Choose(request, keep: false, "match.reject", cancellationToken);

    /// <summary>Writes each slide's linked paragraphs in as its words, after the given choices.</summary>
    public Task<MatchApplyResult> MatchApplyAsync(MatchApplyRequest? request = null, CancellationToken cancellationToken = default) =>
        Mutate("match.apply", "Match talk", () =>
        {
            var links = _links ?? throw Failure(SlidesErrorCode.InvalidCommand, "Match the talk to the slides first.", "match.apply");
            foreach (var choice in request?.Choices ?? [])
            {
                if (choice.Choice == "reject") links.RemoveAll(link => link.Paragraph == choice.Paragraph);
                else links.Where(link => link.Paragraph == choice.Paragraph).ToList().ForEach(link => link.Kept = true);
            }
            for (var index = 0; index < _deck.Slides.Count; index++)
                _deck.Slides[index].Script = string.Join("\n\n", links.Where(link => link.Slide == index).Select(link => link.ParagraphText));
            return new MatchApplyResult { Revision = _revision, Match = MatchOf() };
        }, cancellationToken);

    // -- Import details --------------------------------------------------------

    public Task<ImportReview> ImportReviewAsync(CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var matched = _deck.Slides.Count(slide => !string.IsNullOrWhiteSpace(slide.Script));
            return new ImportReview
            {
                Stage = matched > 0 ? "notes" : "talk",
                Headline = FakeText.Invariant($"{matched} of {_deck.Slides.Count} slides have words"),
                TotalSlides = _deck.Slides.Count,
                MatchedSlides = matched,
                FidelityLine = _report.Line,
                Rows = RowsOf(null),
            };
        }, cancellationToken);

    /// <summary>Anchors at the word the caret stands in, in the slide's words.</summary>
    public Task<CueAnchor> CueAnchorAsync(CueAnchorRequest request, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var script = SlideOf(request.SlideId, "cue.anchor").Script;
            if (request.Caret is not int caret || caret < 0 || caret > script.Length || script.Trim().Length == 0)
                return new CueAnchor { Message = "Put the cursor in this slide's words to place the cue." };
            var before = script[..caret].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            var offset = char.IsWhiteSpace(script.ElementAtOrDefault(caret - 1)) || caret == 0 ? before.Length : Math.Max(0, before.Length - 1);
            var words = script.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            offset = Math.Min(offset, words.Length - 1);
            var phrase = string.Join(' ', words.Skip(offset).Take(3));
            return new CueAnchor { HasAnchor = true, Offset = offset, Phrase = phrase, Message = $"The cue comes at “{phrase}”." };
        }, cancellationToken);

    public Task<ImportReport> ImportReportAsync(CancellationToken cancellationToken = default) =>
        Read(() => _report, cancellationToken);

    /// <summary>Length, pace and per-slide facts, timed at a speaking pace or from rehearsals.</summary>
    public Task<DetailsFacts> DetailsFactsAsync(DetailsRequest? request = null, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var rehearsals = request?.Rehearsals ?? [];
            var visible = _deck.Slides.Where(slide => !slide.Hidden).ToList();
            var words = visible.Sum(slide => FakeText.WordCount(slide.Script));
            var rehearsed = rehearsals.Sum(item => item.Seconds);
            var seconds = rehearsed > 0 ? rehearsed : words * 60 / WordsPerMinute;
            var target = (_deck.TargetMinutes ?? 50.0) * 60;
            var facts = new DetailsFacts
            {
                Seconds = seconds,
                TargetSeconds = target,
                TargetMinutes = target / 60,
                Pace = seconds > 0 ? words / (seconds / 60) : WordsPerMinute,
                PaceFromRehearsal = rehearsed > 0,
                Words = words,
                VisibleSlides = visible.Count,
                SlidesWithWords = visible.Count(slide => FakeText.WordCount(slide.Script) > 0),
                FitsTarget = seconds <= target,
                LengthLine = SlidesDurationText.Spoken(seconds),
                TargetLine = SlidesDurationText.Spoken(target),
                PaceLine = FakeText.Invariant($"{Math.Round(seconds > 0 ? words / (seconds / 60) : WordsPerMinute)} words a minute"),
                WordsLine = words == 1 ? "1 word" : FakeText.Invariant($"{words} words"),
            };
            facts.SlidesNeedingClick.AddRange(_deck.Slides
                .Select((slide, index) => (slide, index))
                .Where(item => !item.slide.Hidden && FakeText.WordCount(item.slide.Script) == 0)
                .Select(item => new SlideNeedingClick { Id = item.slide.Id, SlideIndex = item.index, Title = item.slide.Title }));
            if (request?.SlideId is { } slideId) facts.Slide = SlideFactsOf(SlideOf(slideId, "details.facts"), rehearsals);
            if (request?.AllSlides == true) facts.Slides.AddRange(_deck.Slides.Select(slide => SlideFactsOf(slide, rehearsals)));
            return facts;
        }, cancellationToken);

    // -- Presenting and recording ----------------------------------------------

    /// <summary>The visible slides in order, each with its words' range in the whole talk.</summary>
    public Task<PresentPlan> PresentPlanAsync(CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var plan = new PresentPlan();
            var wordStart = 0;
            foreach (var (slide, index) in _deck.Slides.Select((slide, index) => (slide, index)).Where(item => !item.slide.Hidden))
            {
                var count = FakeText.WordCount(slide.Script);
                plan.Slides.Add(new PresentSlide
                {
                    SlideIndex = index,
                    SlideId = slide.Id,
                    Title = slide.Title,
                    Spoken = slide.Script,
                    WordStart = wordStart,
                    WordEnd = wordStart + count,
                    NeedsClick = count == 0,
                    ClickSteps = slide.Points.Count,
                });
                wordStart += count;
            }
            plan.Talk = string.Join("\n\n", plan.Slides.Select(slide => slide.Spoken).Where(text => text.Length > 0));
            plan.RawTalk = string.Join("\n\n", _deck.Slides.Select(slide => slide.Script));
            plan.WordCount = wordStart;
            return plan;
        }, cancellationToken);

    /// <summary>Places the camera bubble in the frame's lower right corner.</summary>
    public Task<RecordPlan> RecordPlanAsync(RecordPlanRequest request, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var shorter = Math.Min(request.Width, request.Height);
            var diameter = shorter * 0.25;
            var margin = shorter * 0.04;
            var bubble = new CameraBubbleValue
            {
                Diameter = diameter,
                CenterX = request.Width - margin - diameter / 2,
                CenterY = request.Height - margin - diameter / 2,
            };
            return new RecordPlan
            {
                Bubble = bubble,
                BubbleDisc = new RectValue { X = bubble.CenterX - diameter / 2, Y = bubble.CenterY - diameter / 2, Width = diameter, Height = diameter },
                DiameterMin = shorter * 0.1,
                DiameterMax = shorter * 0.5,
                FrameAspect = request.Height > 0 ? request.Width / request.Height : 0,
                SafeTitle = FakeText.SafeFileName(_deck.Title),
            };
        }, cancellationToken);

    // -- Clipboard -------------------------------------------------------------

    /// <summary>
    /// The named slides, or the current one when none is named, as base64 of the JSON
    /// <c>{"slides":[…],"theme":{…}}</c> that <see cref="CurrentSlideSnapshotReader"/> reads.
    /// </summary>
    public Task<ClipCopyResult> ClipCopyAsync(ClipCopyRequest request, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            var slides = request.SlideIds.Count == 0 ? [CurrentSlide()] : request.SlideIds.Select(id => SlideOf(id, "clip.copy")).ToList();
            return new ClipCopyResult { Payload = Convert.ToBase64String(Json(writer =>
            {
                writer.WriteStartArray("slides");
                foreach (var slide in slides)
                    WriteSlide(writer, slide, ["id", "title", "script", "isHidden", "background", "points"],
                        FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1).Elements);
                writer.WriteEndArray();
                writer.WriteStartObject("theme");
                writer.WriteString("look", _deck.Look);
                writer.WriteNumber("width", _deck.Width);
                writer.WriteNumber("height", _deck.Height);
                writer.WriteEndObject();
            })) };
        }, cancellationToken);

    public Task<ClipPasteResult> ClipPasteAsync(ClipPasteRequest request, CancellationToken cancellationToken = default) =>
        Mutate("clip.paste", "Paste", () =>
        {
            if (request.Format != "slide.v1")
                throw Failure(SlidesErrorCode.ClipboardInvalid, $"Slides cannot paste {request.Format}.", "clip.paste");
            List<FakeSlide> slides;
            try
            {
                using var clip = JsonDocument.Parse(Convert.FromBase64String(request.Payload));
                slides = ReadSlides(clip.RootElement.GetProperty("slides"), "id", "title", "script", "isHidden", "background", "points")
                    .Select(slide => slide.Clone(newId: true)).ToList();
            }
            catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw Failure(SlidesErrorCode.ClipboardInvalid, "The clipboard holds no slides.", "clip.paste");
            }
            var at = Math.Clamp((request.AfterIndex ?? _deck.SelectedIndex) + 1, 0, _deck.Slides.Count);
            _deck.Slides.InsertRange(at, slides);
            _deck.SelectedIndex = at;
            return new ClipPasteResult { Revision = _revision, NewSlideIds = slides.Select(slide => slide.Id).ToList() };
        }, cancellationToken);

    // -- Assets ----------------------------------------------------------------

    public Task<AssetBytes> AssetBytesAsync(string assetId, CancellationToken cancellationToken = default) =>
        Read(() => _assets.TryGetValue(assetId, out var asset)
            ? asset
            : throw Failure(SlidesErrorCode.NotFound, $"The deck has no asset {assetId}.", "asset.bytes"), cancellationToken);

    /// <summary>Keeps the bytes under an id made from them, so adding the same file twice gives one asset.</summary>
    public Task<AssetAdded> AssetAddAsync(AssetAddRequest request, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            var id = FakeText.Hash(request.Bytes);
            _assets[id] = new AssetBytes { AssetId = id, Name = request.Name, MimeType = request.MimeType, Bytes = request.Bytes };
            return new AssetAdded { AssetId = id };
        }, cancellationToken);

    // -- Saving ----------------------------------------------------------------

    public Task SaveAsync(string path, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            File.WriteAllText(path, WriteSlides(_deck.Title, _deck.Slides));
            _filePath = path;
            _dirty = false;
            Raise("ralvalia_slides_save");
            return true;
        }, cancellationToken);

    public Task ExportPptxAsync(string path, CancellationToken cancellationToken = default) =>
        Task.FromException(Failure(SlidesErrorCode.Unsupported,
            "PowerPoint export needs the RALVALIA slides engine.", "ralvalia_slides_export_pptx"));

    /// <summary>Raw calls for the functions this stand-in answers, in the native wire shapes.</summary>
    public async Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default)
    {
        var context = SlidesJsonContext.Default;
        switch (fn)
        {
            case "deck.summary":
                return JsonSerializer.Serialize(await DeckSummaryAsync(cancellationToken).ConfigureAwait(false), context.DeckSummary);
            case "slide.display_list":
                var display = JsonSerializer.Deserialize(requestJson, context.SlideDisplayRequest) ?? new SlideDisplayRequest();
                return JsonSerializer.Serialize(await SlideDisplayListAsync(display.SlideId, display.Scale, display.BuildStep, cancellationToken)
                    .ConfigureAwait(false), context.DisplayList);
            case "edit.apply":
                var apply = JsonSerializer.Deserialize(requestJson, context.EditApplyRequest)?.Command
                    ?? throw Failure(SlidesErrorCode.InvalidCommand, "edit.apply needs a command.", fn);
                return JsonSerializer.Serialize(await EditApplyAsync(apply, cancellationToken).ConfigureAwait(false), context.EditResult);
            case "edit.undo":
                return JsonSerializer.Serialize(await EditUndoAsync(cancellationToken).ConfigureAwait(false), context.EditResult);
            case "edit.redo":
                return JsonSerializer.Serialize(await EditRedoAsync(cancellationToken).ConfigureAwait(false), context.EditResult);
            case "talk.projection":
                return JsonSerializer.Serialize(await TalkProjectionAsync(cancellationToken).ConfigureAwait(false), context.TalkProjection);
            case "details.facts":
                return JsonSerializer.Serialize(await DetailsFactsAsync(JsonSerializer.Deserialize(requestJson, context.DetailsRequest), cancellationToken)
                    .ConfigureAwait(false), context.DetailsFacts);
            case "present.plan":
                return JsonSerializer.Serialize(await PresentPlanAsync(cancellationToken).ConfigureAwait(false), context.PresentPlan);
            case "import.report":
                return JsonSerializer.Serialize(await ImportReportAsync(cancellationToken).ConfigureAwait(false), context.ImportReport);
            case "slide.frames":
                var frames = JsonSerializer.Deserialize(requestJson, SlideFramesJsonContext.Default.SlideFramesRequest);
                return JsonSerializer.Serialize(await Read(() => FramesOf(frames?.SlideId), cancellationToken).ConfigureAwait(false),
                    SlideFramesJsonContext.Default.SlideFrames);
            case "deck.checkpoint":
                var checkpoint = JsonSerializer.Deserialize(requestJson, CheckpointJsonContext.Default.CheckpointRequest);
                await Run(() =>
                {
                    File.WriteAllText(checkpoint?.Path ?? throw Failure(SlidesErrorCode.BadRequest, "deck.checkpoint needs a path.", fn),
                        WriteSlides(_deck.Title, _deck.Slides));
                    return true;
                }, cancellationToken).ConfigureAwait(false);
                return JsonSerializer.Serialize(new CheckpointResult(), CheckpointJsonContext.Default.CheckpointResult);
            default:
                throw new SlidesException(SlidesErrorCode.UnknownFunction,
                    $"The fake knows no function '{fn}'.", "unknownFunction", -1, fn);
        }
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }

    // -- The deck --------------------------------------------------------------

    /// <summary>Applies one content edit to the deck; returns the slide and elements it made.</summary>
    private (string? NewSlide, List<string> NewElements) Apply(EditCommand command)
    {
        var op = command.Op;
        FakeSlide Target() => SlideOf(command.SlideId ?? CurrentSlide().Id, op);
        switch (op)
        {
            case "slide.add":
            case "slide.insert":
            {
                var slide = new FakeSlide { Title = command.Title ?? command.Text ?? "Untitled slide" };
                var at = op == "slide.insert" ? command.Index ?? _deck.Slides.Count : (command.AfterIndex ?? _deck.SelectedIndex) + 1;
                _deck.Slides.Insert(Math.Clamp(at, 0, _deck.Slides.Count), slide);
                _deck.SelectedIndex = _deck.Slides.IndexOf(slide);
                _selected.Clear();
                return (slide.Id, []);
            }
            case "slide.duplicate":
            {
                var source = Target();
                var copy = source.Clone(newId: true);
                _deck.Slides.Insert(_deck.Slides.IndexOf(source) + 1, copy);
                _deck.SelectedIndex = _deck.Slides.IndexOf(copy);
                return (copy.Id, []);
            }
            case "slide.delete":
            case "slide.delete_many":
            {
                var ids = op == "slide.delete" ? [Target().Id] : command.Ids ?? [];
                if (ids.Select(id => SlideOf(id, op)).Distinct().Count() >= _deck.Slides.Count)
                    throw Failure(SlidesErrorCode.InvalidCommand, "A deck keeps at least one slide.", op);
                _deck.Slides.RemoveAll(slide => ids.Contains(slide.Id, StringComparer.OrdinalIgnoreCase));
                _deck.SelectedIndex = Math.Min(_deck.SelectedIndex, _deck.Slides.Count - 1);
                _selected.Clear();
                return (null, []);
            }
            case "slide.hide":
            {
                var slide = Target();
                slide.Hidden = command.Hidden ?? !slide.Hidden;
                return (null, []);
            }
            case "slide.move":
            {
                var slide = Target();
                _deck.Slides.Remove(slide);
                _deck.Slides.Insert(Math.Clamp(command.To ?? command.Index ?? 0, 0, _deck.Slides.Count), slide);
                _deck.SelectedIndex = _deck.Slides.IndexOf(slide);
                return (null, []);
            }
            case "slide.title":
                Target().Title = command.Title ?? command.Text ?? "";
                return (null, []);
            case "slide.background":
                Target().BackgroundHex = command.Color?.Hex;
                return (null, []);
            case "slide.target":
            case "deck.target":
                _deck.TargetMinutes = command.Minutes;
                return (null, []);
            case "deck.title":
                _deck.Title = command.Title ?? command.Text ?? "";
                return (null, []);
            case "words.link":
            {
                var source = Target();
                var target = SlideOf(command.TargetSlideId ?? "", op);
                var start = Math.Clamp(command.Start ?? 0, 0, source.Script.Length);
                var length = Math.Clamp(command.Length ?? source.Script.Length - start, 0, source.Script.Length - start);
                var moved = source.Script.Substring(start, length).Trim();
                source.Script = (source.Script[..start] + source.Script[(start + length)..]).Trim();
                target.Script = string.Join("\n\n", new[] { target.Script, moved }.Where(text => text.Length > 0));
                return (null, []);
            }
            case "element.insert_text":
            {
                var slide = Target();
                slide.Points.Add(command.Text ?? "");
                var id = $"{slide.Id}#point{slide.Points.Count - 1}";
                _selected = [id];
                return (null, [id]);
            }
            case "element.set_text":
            {
                var (slide, point) = ElementOf(command.Id ?? _selected.FirstOrDefault(), op);
                if (point < 0) slide.Title = command.Text ?? "";
                else slide.Points[point] = command.Text ?? "";
                return (null, []);
            }
            case "element.delete":
            case "element.duplicate":
            {
                var elements = (command.Ids ?? (command.Id is { } one ? [one] : _selected)).Select(id => ElementOf(id, op))
                    .OrderByDescending(item => item.Point).ToList();
                List<string> made = [];
                foreach (var (slide, point) in elements)
                {
                    if (op == "element.delete")
                    {
                        if (point < 0) slide.Title = "";
                        else slide.Points.RemoveAt(point);
                    }
                    else if (point >= 0)
                    {
                        slide.Points.Add(slide.Points[point]);
                        made.Add($"{slide.Id}#point{slide.Points.Count - 1}");
                    }
                }
                _selected = op == "element.delete" ? [] : made;
                return (null, made);
            }
            default:
                throw Failure(SlidesErrorCode.UnsupportedOperation, $"The fake cannot apply '{op}'.", "edit.apply");
        }
    }

    private void Select(EditCommand command)
    {
        switch (command.Op)
        {
            case "slide.select":
                _deck.SelectedIndex = command.SlideId is { } id ? _deck.Slides.IndexOf(SlideOf(id, command.Op))
                    : Math.Clamp(command.Index ?? 0, 0, _deck.Slides.Count - 1);
                _selected.Clear();
                break;
            case "selection.select_all":
                var current = CurrentSlide();
                _selected = [current.Id + "#title", .. current.Points.Select((_, point) => $"{current.Id}#point{point}")];
                break;
            default:
                var ids = command.Ids ?? (command.Id is { } single ? [single] : []);
                foreach (var element in ids) _deck.SelectedIndex = _deck.Slides.IndexOf(ElementOf(element, command.Op).Slide);
                _selected = command.Extending == true ? _selected.Union(ids).ToList() : ids.ToList();
                break;
        }
    }

    private Task<EditResult> Step(Stack<(FakeDeckState Deck, string Name)> from, Stack<(FakeDeckState Deck, string Name)> to,
        string fn, CancellationToken cancellationToken) =>
        Run(() =>
        {
            if (from.Count == 0) return Result(false, null, []);
            var (deck, name) = from.Pop();
            to.Push((_deck.Clone(), name));
            _deck = deck;
            _selected.Clear();
            _dirty = true;
            Bump(fn);
            return Result(true, null, []);
        }, cancellationToken);

    private Task<MatchChangeResult> Choose(MatchChoiceRequest request, bool keep, string fn, CancellationToken cancellationToken) =>
        Run(() =>
        {
            var link = _links?.FirstOrDefault(item => item.Paragraph == request.Paragraph && item.Slide == request.Slide);
            if (link is null) return new MatchChangeResult { Ok = false, Revision = _revision, Match = _links is null ? new() : MatchOf() };
            if (keep)
            {
                link.Kept = true;
                link.Sure = true;
            }
            else _links!.Remove(link);
            Bump(fn);
            return new MatchChangeResult { Ok = true, Revision = _revision, Match = MatchOf() };
        }, cancellationToken);

    private MatchResult MatchOf()
    {
        var links = _links ?? [];
        var linked = links.Select(link => link.Slide).Distinct().Count();
        return new MatchResult
        {
            Meaning = false,
            Headline = FakeText.Invariant($"{linked} of {_deck.Slides.Count} slides have words"),
            Subline = links.Any(link => !link.Sure && !link.Kept) ? "Check the links marked unsure." : "",
            Links = links.Select(link => link with { }).ToList(),
            Unsure = links.Where(link => !link.Sure && !link.Kept).Select(link => link.Paragraph).ToList(),
            Rows = RowsOf(links),
        };
    }

    private List<ReviewRow> RowsOf(List<MatchLink>? links) => _deck.Slides.Select((slide, index) =>
    {
        var mine = links?.Where(link => link.Slide == index).ToList();
        var text = mine is null ? slide.Script : string.Join("\n\n", mine.Select(link => link.ParagraphText));
        return new ReviewRow
        {
            SlideIndex = index,
            SlideId = slide.Id,
            NotesSource = mine is null ? "notes" : "talk",
            State = text.Trim().Length == 0 ? "empty" : mine?.Any(link => !link.Sure && !link.Kept) == true ? "unsure" : "matched",
            Line = FakeText.FirstWords(text, 12),
            Label = slide.Title,
            OpenParagraph = mine?.FirstOrDefault(link => !link.Sure && !link.Kept)?.Paragraph,
            CanReject = mine?.Count > 0,
        };
    }).ToList();

    private SlideFacts SlideFactsOf(FakeSlide slide, List<RehearsalValue> rehearsals)
    {
        var words = FakeText.WordCount(slide.Script);
        var rehearsed = rehearsals.Where(item => item.SlideId == slide.Id).Sum(item => item.Seconds);
        var seconds = rehearsed > 0 ? rehearsed : words * 60 / WordsPerMinute;
        return new SlideFacts
        {
            Words = words,
            Seconds = seconds,
            Heading = slide.Title,
            DurationLine = SlidesDurationText.Spoken(seconds),
            StartsWith = "word",
            StartLine = FakeText.FirstWords(slide.Script, 6),
        };
    }

    private SlideFrames FramesOf(string? slideId)
    {
        var slide = slideId is null or "" or "first" ? _deck.Slides[0] : SlideOf(slideId, "slide.frames");
        var display = FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1);
        return new SlideFrames
        {
            SlideId = slide.Id,
            Revision = _revision,
            Width = _deck.Width,
            Height = _deck.Height,
            Hidden = slide.Hidden,
            Elements = display.Elements.Select(element => new SlideFrameElement
            {
                Id = element.Id,
                Frame = element.Frame,
                Rotation = element.Rotation,
                Kind = element.Kind,
                Locked = element.Locked,
                Editable = element.Editable,
                SupportsInlineText = element.Kind == "text",
            }).ToList(),
        };
    }

    private SelectionState SelectionOf() => new()
    {
        SlideIndex = _deck.SelectedIndex,
        ElementIds = _selected.ToList(),
        PrimaryId = _selected.FirstOrDefault(),
    };

    private EditResult Result(bool changed, string? newSlide, List<string> newElements) => new()
    {
        Revision = _revision,
        UndoName = _undo.TryPeek(out var undo) ? undo.Name : "",
        RedoName = _redo.TryPeek(out var redo) ? redo.Name : "",
        CanUndo = _undo.Count > 0,
        CanRedo = _redo.Count > 0,
        NewSlideId = newSlide,
        NewElementIds = newElements,
        Selection = SelectionOf(),
        Changed = changed,
    };

    private FakeSlide CurrentSlide() => _deck.Slides[Math.Clamp(_deck.SelectedIndex, 0, _deck.Slides.Count - 1)];

    private FakeSlide SlideOf(string slideId, string fn)
    {
        var index = _deck.IndexOf(slideId);
        return index >= 0 ? _deck.Slides[index] : throw Failure(SlidesErrorCode.NotFound, $"The deck has no slide {slideId}.", fn);
    }

    /// <summary>Element ids are the slide id with "#title" or "#point{n}"; the title gives point -1.</summary>
    private (FakeSlide Slide, int Point) ElementOf(string? elementId, string fn)
    {
        var cut = elementId?.LastIndexOf('#') ?? -1;
        if (cut > 0)
        {
            var slide = SlideOf(elementId![..cut], fn);
            var part = elementId[(cut + 1)..];
            if (part == "title") return (slide, -1);
            if (part.StartsWith("point", StringComparison.Ordinal) && int.TryParse(part[5..], out var point)
                && point >= 0 && point < slide.Points.Count)
                return (slide, point);
        }
        throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no element {elementId}.", fn);
    }

    private static HashSet<string> Words(string text) =>
        text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')').ToLowerInvariant())
            .Where(word => word.Length > 3)
            .ToHashSet();

    private static string NameOf(string op) => op switch
    {
        "slide.add" or "slide.insert" => "Add Slide",
        "slide.delete" or "slide.delete_many" => "Delete Slide",
        "element.delete" => "Delete",
        "element.set_text" or "element.insert_text" => "Typing",
        _ => "Edit",
    };

    /// <summary>The deck as the JSON <see cref="FakeSlidesCore.OpenRecoveryCopyAsync"/> reads.</summary>
    private static string WriteSlides(string? title, IEnumerable<FakeSlide> slides) =>
        System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            writer.WriteString("Title", title ?? "");
            writer.WriteStartArray("Slides");
            foreach (var slide in slides) WriteSlide(writer, slide, ["Id", "Title", "Script", "Hidden", "BackgroundHex", "Points"], null);
            writer.WriteEndArray();
        }));

    private static byte[] Json(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// One slide, under the names given in the order id, title, script, hidden, background, points;
    /// with its elements' authored frames when they are given.
    /// </summary>
    private static void WriteSlide(Utf8JsonWriter writer, FakeSlide slide, string[] names, List<DisplayElement>? elements)
    {
        writer.WriteStartObject();
        writer.WriteString(names[0], slide.Id);
        writer.WriteString(names[1], slide.Title);
        writer.WriteString(names[2], slide.Script);
        writer.WriteBoolean(names[3], slide.Hidden);
        if (slide.BackgroundHex is { } background) writer.WriteString(names[4], background);
        writer.WriteStartArray(names[5]);
        foreach (var point in slide.Points) writer.WriteStringValue(point);
        writer.WriteEndArray();
        if (elements is not null)
        {
            writer.WriteStartArray("elements");
            foreach (var element in elements)
            {
                writer.WriteStartObject();
                writer.WriteString("id", element.Id);
                writer.WriteString("kind", element.Kind);
                writer.WriteStartObject("frame");
                writer.WriteNumber("x", element.Frame.X);
                writer.WriteNumber("y", element.Frame.Y);
                writer.WriteNumber("width", element.Frame.Width);
                writer.WriteNumber("height", element.Frame.Height);
                writer.WriteEndObject();
                writer.WriteNumber("rotation", element.Rotation);
                writer.WriteStartObject("editing");
                writer.WriteBoolean("isLocked", element.Locked);
                if (!element.Editable) writer.WriteString("placeholderRole", "decoration");
                writer.WriteEndObject();
                if (element.Text is { } text)
                {
                    writer.WriteStartObject("text");
                    writer.WriteString("value", string.Concat(text.Paragraphs.SelectMany(paragraph => paragraph.Runs).Select(run => run.Text)));
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    private static List<FakeSlide> ReadSlides(JsonElement slides, params string[] names) =>
        slides.EnumerateArray().Select(item =>
        {
            var slide = new FakeSlide
            {
                Id = item.GetProperty(names[0]).GetString() ?? "",
                Title = item.GetProperty(names[1]).GetString() ?? "",
                Script = item.GetProperty(names[2]).GetString() ?? "",
                Hidden = item.TryGetProperty(names[3], out var hidden) && hidden.GetBoolean(),
                BackgroundHex = item.TryGetProperty(names[4], out var background) ? background.GetString() : null,
            };
            if (item.TryGetProperty(names[5], out var points))
                slide.Points.AddRange(points.EnumerateArray().Select(point => point.GetString() ?? ""));
            return slide;
        }).ToList();

    private static SlidesException Failure(SlidesErrorCode code, string message, string fn) =>
        new(code, message, null, SlidesStatus.Rejected, fn);

    // -- Calls -----------------------------------------------------------------

    private Task<T> Read<T>(Func<T> read, CancellationToken cancellationToken) => Run(read, cancellationToken);

    /// <summary>Runs a content change: the deck before it goes on the undo stack, and a failed change leaves no trace.</summary>
    private Task<T> Mutate<T>(string fn, string name, Func<T> change, CancellationToken cancellationToken) =>
        Run(() =>
        {
            var before = _deck.Clone();
            var selected = _selected.ToList();
            var redo = _redo.ToArray();
            try
            {
                _undo.Push((before, name));
                _redo.Clear();
                _revision++;
                var result = change();
                _dirty = true;
                Raise(fn);
                return result;
            }
            catch
            {
                _undo.Pop();
                foreach (var entry in redo.Reverse()) _redo.Push(entry);
                _revision--;
                _deck = before;
                _selected = selected;
                throw;
            }
        }, cancellationToken);

    private Task<T> Run<T>(Func<T> call, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return Task.FromResult(call());
            }
        }
        catch (Exception e)
        {
            return Task.FromException<T>(e);
        }
    }

    private void Bump(string fn)
    {
        _revision++;
        Raise(fn);
    }

    private void Raise(string fn) => Changed?.Invoke(this, new SlidesChangedEventArgs(fn, _revision));
}
