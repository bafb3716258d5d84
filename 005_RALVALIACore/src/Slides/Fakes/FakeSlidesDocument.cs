/*
 * Holds a slide deck in memory and answers the native slides document's calls from it. Reads turn
 * the deck into summaries, display lists, plans and facts. Content changes run through Mutate,
 * which puts a copy of the deck on the undo stack, raises the revision, applies the change and
 * raises Changed, or puts everything back if the change throws. Calls reach the deck through Run,
 * which takes one lock, refuses work after Dispose and returns an already finished task, so errors
 * arrive as faulted tasks. CallAsync decodes raw JSON requests by function name and routes them to
 * the typed methods or to helpers such as Apply, which holds the per-operation edit rules. Undo
 * and redo swap whole deck snapshots, so the element selection is cleared, while match links and
 * assets stay as they are.
 */
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// An in-memory stand-in for the native slides document (<see cref="NativeSlidesDocument"/>), for
/// consumers' tests and for running without <c>ralvalia_engine</c>. It keeps a deck — slides, their
/// title and point elements and the objects placed on them, the talk, the selection and a revision —
/// and answers every function <see cref="FakeSlidesCore.InfoAsync"/> lists from that state. It lays
/// nothing out and parses no file; a save writes the deck as the JSON
/// <see cref="FakeSlidesCore.OpenRecoveryCopyAsync"/> reads, an export a plain PowerPoint copy.
/// </summary>
public sealed partial class FakeSlidesDocument : ISlidesDocument
{
    /// <summary>
    /// Speaking pace used wherever there is no rehearsal timing: a slide's seconds are its words
    /// times 60 divided by this, so 260 words give 120 seconds, and the pace shown then comes back
    /// out as 130.
    /// </summary>
    private const double WordsPerMinute = 130;

    /// <summary>
    /// Lock taken by Run and Dispose; every read and change holds it, so the deck, the stacks and
    /// the selection are never touched by two calls at once.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Each entry is the deck as it was before a change, with the name shown for undoing it; Mutate
    /// pushes entries and Step moves them into _redo.
    /// </summary>
    private readonly Stack<(FakeDeckState Deck, string Name)> _undo = new();
    /// <summary>
    /// Filled only by undoing; any new change through Mutate clears it, and Mutate restores it if
    /// that change fails.
    /// </summary>
    private readonly Stack<(FakeDeckState Deck, string Name)> _redo = new();
    /// <summary>
    /// Assets by id, compared ordinally; AssetAddAsync writes them, and pictures, clips and pasted
    /// slides look up their mime type here. They sit outside the deck, so undo never removes one.
    /// </summary>
    private readonly Dictionary<string, AssetBytes> _assets = new(StringComparer.Ordinal);
    /// <summary>
    /// Returned unchanged by ImportReportAsync and quoted as the fidelity line of the import
    /// review.
    /// </summary>
    private readonly ImportReport _report;
    /// <summary>
    /// The current deck; Step replaces the whole object with a snapshot and Mutate's failure path
    /// puts the earlier one back, so code must not hold on to an old reference and expect it to
    /// stay current.
    /// </summary>
    private FakeDeckState _deck;
    /// <summary>
    /// Ids of the selected titles, points and placed objects; it is a list rather than a set, so
    /// its first id is the primary one that SelectionOf and id-less edits use.
    /// </summary>
    private List<string> _selected = new();
    /// <summary>
    /// Set by the constructor when the deck came from its own file, and by SaveAsync; a checkpoint
    /// write leaves it alone.
    /// </summary>
    private string? _filePath;
    /// <summary>
    /// Raised by Mutate and Bump and reported in every result; writes happen under _gate, and the
    /// Revision property reads it with Interlocked so it can be read without the lock.
    /// </summary>
    private long _revision;
    /// <summary>
    /// True after any change, undo or redo; only SaveAsync clears it.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Paragraphs of the last match run, either taken from its request or cut from the slides'
    /// joined words.
    /// </summary>
    private List<string> _matchParagraphs = new();
    /// <summary>
    /// Null until MatchRunAsync runs; MatchApplyAsync refuses while it is null, and keep and reject
    /// then answer Ok false.
    /// </summary>
    private List<MatchLink>? _links;
    /// <summary>
    /// Set once by Dispose; Run checks it under the lock before every call.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Internal, so only this assembly builds one around a deck; a missing report becomes an empty
    /// one, so readers never meet null.
    /// </summary>
    internal FakeSlidesDocument(FakeDeckState deck, string? filePath = null, ImportReport? report = null)
    {
        _deck = deck;
        _filePath = filePath;
        _report = report ?? new ImportReport();
    }

    /// <summary>Null until the deck is saved or opened from its own file, as the native document answers.</summary>
    public string? FilePath => _filePath;

    /// <summary>
    /// Interlocked.Read returns a whole 64-bit value even while another thread holds _gate and is
    /// incrementing it.
    /// </summary>
    public long Revision => Interlocked.Read(ref _revision);

    public bool IsDisposed => _disposed;

    /// <summary>
    /// Raised from inside Mutate, Step, Choose and SaveAsync while _gate is held, so handlers run
    /// on the calling thread before that call's task is returned.
    /// </summary>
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
                // The slide as drawn, so any change to what its thumbnail shows changes the key.
                ThumbKey = FakeText.Hash(JsonSerializer.Serialize(FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", 0, 1),
                    SlidesJsonContext.Default.DisplayList)),
                Words = FakeText.WordCount(slide.Script),
                Kind = slide.Points.Count > 0 ? "points" : "title",
            }).ToList(),
            Selection = SelectionOf(),
        }, cancellationToken);

    /// <summary>
    /// Draws the named slide through FakeDisplay with the deck's size, look and current revision;
    /// an unknown id faults with NotFound.
    /// </summary>
    public Task<DisplayList> SlideDisplayListAsync(
        string slideId, double scale = 1, int? buildStep = null, CancellationToken cancellationToken = default) =>
        Read(() => FakeDisplay.Slide(SlideOf(slideId, "slide.display_list"), _deck.Width, _deck.Height,
            _deck.Look ?? "", _revision, scale, buildStep), cancellationToken);

    /// <summary>
    /// Each slide's words become one paragraph, in slide order, with hidden slides included; Text
    /// joins them with blank lines, the separator that story and effect offsets count as two
    /// characters. A deck whose scripts are all blank reports IsEmpty.
    /// </summary>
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

    /// <summary>Replaces a slide's words, its one projected paragraph; the paragraph after it appends.</summary>
    public Task<RevisionResult> TalkEditAsync(TalkEditRequest request, CancellationToken cancellationToken = default) =>
        Mutate("talk.edit", "Edit talk", () =>
        {
            // Only slide words change here, yet it goes through Mutate, so each edit is its own
            // undo step named Edit talk and raises the revision.
            var slide = SlideOf(request.SlideId, "talk.edit");
            // A slide's words are one paragraph of the projection, as TalkProjectionAsync gives them.
            var paragraphs = slide.Script.Length == 0 ? new List<string>() : [slide.Script];
            // Paragraph may be 0 or the current count: with words already there, 0 replaces them
            // and 1 appends; with an empty script only 0 is valid, and it appends. Anything else
            // faults with OutOfRange and Mutate restores the snapshot.
            if (request.Paragraph < 0 || request.Paragraph > paragraphs.Count)
                throw Failure(SlidesErrorCode.OutOfRange, $"Slide has no paragraph {request.Paragraph}.", "talk.edit");
            if (request.Paragraph == paragraphs.Count) paragraphs.Add(request.Text);
            else paragraphs[request.Paragraph] = request.Text;
            // Example: script Hello, Paragraph 1, Text Next gives Hello and Next separated by a
            // blank line; the next edit sees that whole string as one paragraph again.
            slide.Script = string.Join("\n\n", paragraphs);
            // The revision is already the raised one, since Mutate increments it before running
            // the change.
            return new RevisionResult { Revision = _revision };
        }, cancellationToken);

    /// <summary>
    /// Talk edits apply at once, so flushing only reports the current revision; it changes nothing
    /// and raises no event.
    /// </summary>
    public Task<RevisionResult> TalkFlushAsync(CancellationToken cancellationToken = default) =>
        Read(() => new RevisionResult { Revision = _revision }, cancellationToken);

    // -- Edits, links, undo ----------------------------------------------------

    public Task<EditResult> EditApplyAsync(EditCommand command, CancellationToken cancellationToken = default)
    {
        // A null command throws synchronously here, before Run, so this is the only failure of the
        // method not returned as a faulted task.
        ArgumentNullException.ThrowIfNull(command);
        // Any op ending in .select, and select all, only moves the selection: it runs under Run,
        // takes no undo snapshot and raises no Changed.
        if (command.Op.EndsWith(".select", StringComparison.Ordinal) || command.Op == "selection.select_all")
        {
            return Run(() =>
            {
                // Selecting leaves the revision where it is, as the native document does.
                Select(command);
                // Changed is true although the revision stays the same, telling the caller the
                // selection moved.
                return Result(true, null, []);
            }, cancellationToken);
        }
        if (command.Op == "element.copy")
        {
            // The stand-in has no pasteboard of its own: copying checks the selection is there and
            // leaves the deck as it is; the App puts objects on the clipboard through clip.export.
            return Run(() =>
            {
                // With no ids the current selection is checked; each id must name a title, point
                // or placed object, or the call faults with TargetMissing. Nothing is stored.
                foreach (var id in command.Ids ?? _selected) SlideOfElement(id, command.Op);
                // Changed is false and there is no undo entry: revision, stacks and selection stay
                // as they were.
                return Result(false, null, []);
            }, cancellationToken);
        }
        string? newSlide = null;
        List<string> newElements = [];
        // Every other op is a content change: Mutate takes the snapshot, Apply does the work by op
        // name, and the result reports any slide or elements made. The undo name comes from
        // NameOf, so most ops show as Edit.
        return Mutate("edit.apply", NameOf(command.Op), () =>
        {
            (newSlide, newElements) = Apply(command);
            return Result(true, newSlide, newElements);
        }, cancellationToken);
    }

    /// <summary>
    /// Undo and redo share Step with the stacks swapped; the deck being left goes onto the other
    /// stack under the popped entry's name.
    /// </summary>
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
            // Mutate has already pushed this call's snapshot, so an undo count of one means no
            // earlier change. Only then is a lone slide with no words and no points dropped; its
            // title is not checked.
            if (_undo.Count == 1 && _deck.Slides.Count == 1 && _deck.Slides[0].Script.Length == 0 && _deck.Slides[0].Points.Count == 0)
                _deck.Slides.Clear();
            // Each draft adds a slide at the end, in draft order, with its title, words and the
            // text of its points.
            foreach (var draft in request.Drafts)
            {
                var slide = new FakeSlide { Title = draft.Title, Script = draft.Script };
                slide.Points.AddRange(draft.Points.Select(point => point.Text));
                _deck.Slides.Add(slide);
            }
            // An empty title or look in the request keeps the deck's current one; a given look is
            // passed through FakeLooks.Resolve before it is stored.
            if (request.Title.Length > 0) _deck.Title = request.Title;
            if (request.Look.Length > 0) _deck.Look = FakeLooks.Resolve(request.Look);
            // With no drafts and the welcome slide removed the deck would be empty, so a new
            // Welcome slide keeps at least one slide.
            if (_deck.Slides.Count == 0) _deck.Slides.Add(new FakeSlide { Title = "Welcome" });
            return new RevisionResult { Revision = _revision };
        }, cancellationToken);

    // -- Looks -----------------------------------------------------------------

    public Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default) =>
        Read(() => new LooksList { Looks = FakeLooks.All.Select(FakeSlidesCore.LookInfoOf).ToList() }, cancellationToken);

    /// <summary>
    /// Previews are drawn on the selected slide; the index is clamped into range, so a stale
    /// selection still picks a slide.
    /// </summary>
    public Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default) =>
        Read(() => FakeSlidesCore.PreviewsOf(_deck.Slides[Math.Clamp(_deck.SelectedIndex, 0, _deck.Slides.Count - 1)],
            _deck.Width, _deck.Height, _deck.Look), cancellationToken);

    /// <summary>
    /// A look change is an undoable content change named Change look; the requested name goes
    /// through FakeLooks.Resolve.
    /// </summary>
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
            // Given paragraphs win; otherwise the slides' words are joined with blank lines and
            // cut back into paragraphs by FakeText.Paragraphs. This runs under Run, not Mutate:
            // matching stores links but changes neither the deck nor the revision.
            _matchParagraphs = request?.Paragraphs ?? FakeText.Paragraphs(string.Join("\n\n", _deck.Slides.Select(slide => slide.Script)))
                .Select(item => item.Text).ToList();
            // Each slide's vocabulary pools its title, points and words, so a paragraph can match
            // a slide through its headings even when the slide has no words yet.
            var slideWords = _deck.Slides.Select(slide => Words(string.Join(' ', [slide.Title, .. slide.Points, slide.Script]))).ToList();
            _links = new List<MatchLink>();
            for (var paragraph = 0; paragraph < _matchParagraphs.Count; paragraph++)
            {
                var words = Words(_matchParagraphs[paragraph]);
                // A score is the share of the paragraph's long words found in the slide. Example:
                // a paragraph with 5 such words, 4 of them in slide A and 2 in slide B, scores 0.8
                // and 0.4.
                var scores = slideWords.Select(set => words.Count == 0 ? 0 : (double)words.Count(set.Contains) / words.Count).ToList();
                // IndexOf on the maximum takes the first slide on a tie; with no slides there is
                // no best.
                var best = scores.Count == 0 ? -1 : scores.IndexOf(scores.Max());
                // Only reached when the deck has no slides, which holds for every paragraph, so
                // the loop stops.
                if (best < 0) break;
                // The runner-up score, 0 when there is only one slide. With 0.8 and 0.4 the margin
                // is 0.4, at least 0.2, so that link is sure; 0.5 against 0.4 would be unsure.
                var second = scores.Where((_, index) => index != best).DefaultIfEmpty(0).Max();
                // When no slide shares a word the best score is 0, and the paragraph falls back to
                // the slide at the same position, or to the last slide when paragraphs outnumber
                // slides.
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
            // The headline counts slides with at least one link; rows and unsure paragraphs come
            // from the links just made.
            return MatchOf();
        }, cancellationToken);

    /// <summary>
    /// Keep and reject share Choose; neither takes an undo step, but each raises the revision when
    /// it finds its link.
    /// </summary>
    public Task<MatchChangeResult> MatchKeepAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Choose(request, keep: true, "match.keep", cancellationToken);

    public Task<MatchChangeResult> MatchRejectAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default) =>
        Choose(request, keep: false, "match.reject", cancellationToken);

    /// <summary>Writes each slide's linked paragraphs in as its words, after the given choices.</summary>
    public Task<MatchApplyResult> MatchApplyAsync(MatchApplyRequest? request = null, CancellationToken cancellationToken = default) =>
        Mutate("match.apply", "Match talk", () =>
        {
            // Faults with InvalidCommand until a match has run, and Mutate then restores the
            // snapshot.
            var links = _links ?? throw Failure(SlidesErrorCode.InvalidCommand, "Match the talk to the slides first.", "match.apply");
            // Each choice names a paragraph: reject drops every link of it, and any other choice
            // marks its links kept.
            foreach (var choice in request?.Choices ?? [])
            {
                if (choice.Choice == "reject") links.RemoveAll(link => link.Paragraph == choice.Paragraph);
                else links.Where(link => link.Paragraph == choice.Paragraph).ToList().ForEach(link => link.Kept = true);
            }
            // Every slide's words are rewritten, so a slide with no links ends up empty; its
            // linked paragraphs keep their order and are joined by blank lines.
            for (var index = 0; index < _deck.Slides.Count; index++)
                _deck.Slides[index].Script = string.Join("\n\n", links.Where(link => link.Slide == index).Select(link => link.ParagraphText));
            return new MatchApplyResult { Revision = _revision, Match = MatchOf() };
        }, cancellationToken);

    // -- Import details --------------------------------------------------------

    public Task<ImportReview> ImportReviewAsync(CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            // A slide counts as matched when its words hold any non-blank character; with none
            // matched the review points to the talk stage.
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
            // An unknown slide faults with NotFound; a missing, negative or past-the-end caret, or
            // a blank script, gets a message and no anchor instead of an error.
            var script = SlideOf(request.SlideId, "cue.anchor").Script;
            if (request.Caret is not int caret || caret < 0 || caret > script.Length || script.Trim().Length == 0)
                return new CueAnchor { Message = "Put the cursor in this slide's words to place the cue." };
            // A null separator array splits on any whitespace, and empty entries are dropped.
            var before = script[..caret].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // A caret after whitespace, or at 0, stands before the next word, so the offset is the
            // count of words before it; inside or at the end of a word it counts back to that
            // word. Example: in one two three, caret 4 and caret 5 both give offset 1.
            var offset = char.IsWhiteSpace(script.ElementAtOrDefault(caret - 1)) || caret == 0 ? before.Length : Math.Max(0, before.Length - 1);
            var words = script.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // Trailing whitespace can push the offset one past the last word; this pulls it back,
            // so a caret after the final space anchors at the last word.
            offset = Math.Min(offset, words.Length - 1);
            // The phrase is up to three words from the anchor, fewer near the end of the script.
            var phrase = string.Join(' ', words.Skip(offset).Take(3));
            return new CueAnchor { HasAnchor = true, Offset = offset, Phrase = phrase, Message = $"The cue comes at “{phrase}”." };
        }, cancellationToken);

    /// <summary>
    /// Returns the same report object each time, so every caller shares it.
    /// </summary>
    public Task<ImportReport> ImportReportAsync(CancellationToken cancellationToken = default) =>
        Read(() => _report, cancellationToken);

    /// <summary>Length, pace and per-slide facts, timed at a speaking pace or from rehearsals.</summary>
    public Task<DetailsFacts> DetailsFactsAsync(DetailsRequest? request = null, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            // Missing rehearsals count as none, so timing falls back to WordsPerMinute.
            var rehearsals = request?.Rehearsals ?? [];
            // Hidden slides are left out of words, time and counts, but their cues still appear in
            // Prompts and they are still listed in the per-slide facts.
            var visible = _deck.Slides.Where(slide => !slide.Hidden).ToList();
            var words = visible.Sum(slide => FakeText.WordCount(slide.Script));
            var rehearsed = rehearsals.Sum(item => item.Seconds);
            // Any positive rehearsal total replaces the estimate for the whole deck, even if it
            // covers only some slides. Example: 260 words and no rehearsals give 120 seconds.
            var seconds = rehearsed > 0 ? rehearsed : words * 60 / WordsPerMinute;
            // Without a deck target the talk is measured against 50 minutes, 3000 seconds.
            var target = (_deck.TargetMinutes ?? 50.0) * 60;
            // A rehearsed pace is words per spoken minute, so 260 words over 300 seconds is 52; an
            // estimate always gives 130, and a zero-length talk reports 130 instead of dividing by
            // zero.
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
            // Visible slides without words are the ones a presenter must advance by hand; each
            // keeps its deck index, which counts hidden slides too.
            facts.SlidesNeedingClick.AddRange(_deck.Slides
                .Select((slide, index) => (slide, index))
                .Where(item => !item.slide.Hidden && FakeText.WordCount(item.slide.Script) == 0)
                .Select(item => new SlideNeedingClick { Id = item.slide.Id, SlideIndex = item.index, Title = item.slide.Title }));
            // Cues of every slide, hidden ones included, in slide order.
            facts.Prompts.AddRange(_deck.Slides.SelectMany(slide => slide.Cues));
            // Facts for one slide when one is named; an unknown id faults the whole call with
            // NotFound.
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
            // A running word index across visible slides: A with 10 words takes 0 to 10, a hidden
            // B is skipped, C with 5 takes 10 to 15, and WordCount ends at 15.
            var wordStart = 0;
            // SlideIndex keeps the deck position with hidden slides counted, so builds and cues
            // name the same slide index as the rest of the calls.
            foreach (var (slide, index) in _deck.Slides.Select((slide, index) => (slide, index)).Where(item => !item.slide.Hidden))
            {
                var count = FakeText.WordCount(slide.Script);
                // A slide without words needs a click to advance, and its click steps are one per
                // point.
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
                    AdvanceAfterSeconds = slide.AdvanceAfter,
                });
                // A build without an id is sent with an empty one, and a missing beat phrase
                // becomes empty too.
                plan.Builds.AddRange(slide.Builds.Select(build => new PresentBuild
                {
                    SlideIndex = index, BuildId = build.Id ?? "", ElementId = build.ElementID, Effect = build.Effect, Trigger = build.Trigger,
                    Duration = build.Duration, Delay = build.Delay, BeatWordOffset = build.BeatWordOffset, BeatPhrase = build.BeatPhrase ?? "",
                }));
                plan.Cues.AddRange(slide.Cues.Select(cue => new PresentCue { SlideIndex = index, Cue = cue }));
                wordStart += count;
            }
            // Talk joins only visible slides that have words, while RawTalk keeps every slide,
            // hidden and empty ones included, so offsets into the two differ.
            plan.Talk = string.Join("\n\n", plan.Slides.Select(slide => slide.Spoken).Where(text => text.Length > 0));
            plan.RawTalk = string.Join("\n\n", _deck.Slides.Select(slide => slide.Script));
            plan.WordCount = wordStart;
            // The live plan is built from the finished plan, after all slides, builds and cues are
            // in it.
            plan.Live = LivePlanOf(plan);
            return plan;
        }, cancellationToken);

    /// <summary>Places the camera bubble in the frame's lower right corner.</summary>
    public Task<RecordPlan> RecordPlanAsync(RecordPlanRequest request, CancellationToken cancellationToken = default) =>
        Read(() =>
        {
            // Sizes follow the shorter side. Example: 1920 by 1080 gives a 270 diameter and a 43.2
            // margin, so the centre lands at 1741.8, 901.8 and the disc's box starts at 1606.8,
            // 766.8.
            var shorter = Math.Min(request.Width, request.Height);
            var diameter = shorter * 0.25;
            var margin = shorter * 0.04;
            var bubble = new CameraBubbleValue
            {
                Diameter = diameter,
                CenterX = request.Width - margin - diameter / 2,
                CenterY = request.Height - margin - diameter / 2,
            };
            // The bubble may be resized between a tenth and half of the shorter side, 108 to 540
            // in the example; the aspect is 0 when the height is not positive instead of dividing
            // by it.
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
            // When element ids are given, only their words are copied as an elements.v1 fragment;
            // a shape or clip gives an empty string, and an unknown id faults with TargetMissing.
            if (request.ElementIds is { Count: > 0 } elementIds)
                return new ClipCopyResult { Format = "elements.v1", Payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                    ElementsFragment(elementIds.Select(id => TextOf(id, "clip.copy"))))) };
            // No slide ids means the selected slide; an unknown id faults with NotFound.
            var slides = request.SlideIds.Count == 0 ? [CurrentSlide()] : request.SlideIds.Select(id => SlideOf(id, "clip.copy")).ToList();
            return new ClipCopyResult { Payload = Convert.ToBase64String(Json(writer =>
            {
                writer.WriteStartArray("slides");
                // Each slide is written under camelCase names together with its drawn elements, so
                // transition, builds, frames and formats travel with it.
                foreach (var slide in slides)
                    WriteSlide(writer, slide, ["id", "title", "script", "isHidden", "background", "points"],
                        FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1).Elements);
                writer.WriteEndArray();
                writer.WriteStartObject("theme");
                writer.WriteString("look", _deck.Look);
                var look = FakeLooks.Find(_deck.Look);
                // The font family is a fixed name, and text and foreground carry the same colour.
                writer.WriteString("fontFamily", "Helvetica Neue");
                foreach (var (name, hex) in new[] { ("background", look.Background), ("foreground", look.Foreground), ("text", look.Foreground), ("accent", look.Accent) })
                    WriteColor(writer, name, new ColorValue { Hex = hex });
                writer.WriteNumber("width", _deck.Width);
                writer.WriteNumber("height", _deck.Height);
                writer.WriteEndObject();
            })) };
        }, cancellationToken);

    /// <summary>
    /// Both paste forms are one undoable Paste; a bad payload throws inside Mutate, which restores
    /// the snapshot.
    /// </summary>
    public Task<ClipPasteResult> ClipPasteAsync(ClipPasteRequest request, CancellationToken cancellationToken = default) =>
        Mutate("clip.paste", "Paste", () =>
        {
            if (request.Format == "elements.v1") return PasteElements(request.Payload);
            // Only elements.v1 and slide.v1 are understood; any other format faults with
            // ClipboardInvalid.
            if (request.Format != "slide.v1")
                throw Failure(SlidesErrorCode.ClipboardInvalid, $"Slides cannot paste {request.Format}.", "clip.paste");
            List<FakeSlide> slides;
            try
            {
                using var clip = JsonDocument.Parse(Convert.FromBase64String(request.Payload));
                // Pasted slides are cloned with fresh ids, so pasting twice, or into the deck they
                // came from, never repeats an id.
                slides = ReadSlides(clip.RootElement.GetProperty("slides"), "id", "title", "script", "isHidden", "background", "points")
                    .Select(slide => slide.Clone(newId: true)).ToList();
            }
            catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // Bad base64, bad JSON, a missing property or a value of the wrong kind all become
                // one ClipboardInvalid error.
                throw Failure(SlidesErrorCode.ClipboardInvalid, "The clipboard holds no slides.", "clip.paste");
            }
            // A picture pasted within its own deck finds its asset again.
            foreach (var placed in slides.SelectMany(slide => slide.Elements).Where(placed => placed.AssetId is not null))
                placed.MimeType = _assets.GetValueOrDefault(placed.AssetId!)?.MimeType ?? "";
            // Slides go after AfterIndex, or after the selected slide, clamped to the deck: with 3
            // slides and slide 1 selected they land at 2, and an AfterIndex of 7 appends them.
            var at = Math.Clamp((request.AfterIndex ?? _deck.SelectedIndex) + 1, 0, _deck.Slides.Count);
            _deck.Slides.InsertRange(at, slides);
            // The first pasted slide becomes the selected one.
            _deck.SelectedIndex = at;
            return new ClipPasteResult { Revision = _revision, NewSlideIds = slides.Select(slide => slide.Id).ToList() };
        }, cancellationToken);

    /// <summary>The text elements of an <c>elements.v1</c> fragment, added as points of the current slide.</summary>
    private ClipPasteResult PasteElements(string payload)
    {
        List<string> texts;
        try
        {
            using var clip = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Each element must hold text.value, or the whole paste fails; kinds are not checked,
            // so every listed element is read as text.
            texts = clip.RootElement.GetProperty("elements").EnumerateArray()
                .Select(element => element.GetProperty("text").GetProperty("value").GetString() ?? "").ToList();
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw Failure(SlidesErrorCode.ClipboardInvalid, "The clipboard holds no slide objects.", "clip.paste");
        }
        // Fragments always land on the selected slide, as new points at the end.
        var slide = CurrentSlide();
        slide.Points.AddRange(texts);
        // The new points are exactly the last ones, so the selection becomes them, in paste order.
        _selected = slide.Points.Ids.TakeLast(texts.Count).ToList();
        return new ClipPasteResult { Revision = _revision, NewElementIds = _selected.ToList() };
    }

    // -- Assets ----------------------------------------------------------------

    public Task<AssetBytes> AssetBytesAsync(string assetId, CancellationToken cancellationToken = default) =>
        Read(() => _assets.TryGetValue(assetId, out var asset)
            ? asset
            : throw Failure(SlidesErrorCode.NotFound, $"The deck has no asset {assetId}.", "asset.bytes"), cancellationToken);

    /// <summary>Keeps the bytes under a GUID made from them, so adding the same file twice gives one asset.</summary>
    public Task<AssetAdded> AssetAddAsync(AssetAddRequest request, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            // The id is the first 16 bytes of the SHA-256 of the bytes string's UTF-8, read as a
            // GUID: the same bytes always give the same id, and adding them again overwrites the
            // name and mime type. This runs under Run, so adding an asset takes no undo step and
            // leaves the revision alone.
            var id = new Guid(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(request.Bytes)).AsSpan(0, 16)).ToString("D");
            _assets[id] = new AssetBytes { AssetId = id, Name = request.Name, MimeType = request.MimeType, Bytes = request.Bytes };
            return new AssetAdded { AssetId = id };
        }, cancellationToken);

    // -- Saving ----------------------------------------------------------------

    public Task SaveAsync(string path, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            // Writes the PascalCase recovery JSON with titles, words, hidden flags, backgrounds
            // and points only; placed objects, formats, cues, transitions and builds are not in
            // it.
            File.WriteAllText(path, WriteSlides(_deck.Title, _deck.Slides));
            _filePath = path;
            // Saving clears dirty and raises Changed under the save function's name, but leaves
            // the revision where it is and adds no undo entry.
            _dirty = false;
            Raise("ralvalia_slides_save");
            return true;
        }, cancellationToken);

    /// <summary>Writes a plain PowerPoint copy: one slide per slide, its title and points as text.</summary>
    public Task ExportPptxAsync(string path, CancellationToken cancellationToken = default) =>
        Run(() =>
        {
            // The export neither changes the deck nor clears dirty.
            FakePptx.Write(path, _deck);
            return true;
        }, cancellationToken);

    /// <summary>Raw calls for the functions this stand-in answers, in the native wire shapes.</summary>
    public async Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default)
    {
        // Results are serialised with source-generated contexts, and most requests are parsed with
        // them; a body that parses to null falls back to a default request.
        var context = SlidesJsonContext.Default;
        switch (fn)
        {
            case "deck.summary":
                return JsonSerializer.Serialize(await DeckSummaryAsync(cancellationToken).ConfigureAwait(false), context.DeckSummary);
            case "slide.display_list":
                // A null body gives a default request, and its slide id then decides whether
                // SlideOf finds a slide.
                var display = JsonSerializer.Deserialize(requestJson, context.SlideDisplayRequest) ?? new SlideDisplayRequest();
                return JsonSerializer.Serialize(await SlideDisplayListAsync(display.SlideId, display.Scale, display.BuildStep, cancellationToken)
                    .ConfigureAwait(false), context.DisplayList);
            case "edit.apply":
                // A missing command throws inside this async method, so it still reaches the
                // caller as a faulted task.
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
                // A null request is passed through, and DetailsFactsAsync treats it as no
                // rehearsals and no per-slide facts.
                return JsonSerializer.Serialize(await DetailsFactsAsync(JsonSerializer.Deserialize(requestJson, context.DetailsRequest), cancellationToken)
                    .ConfigureAwait(false), context.DetailsFacts);
            case "present.plan":
                return JsonSerializer.Serialize(await PresentPlanAsync(cancellationToken).ConfigureAwait(false), context.PresentPlan);
            case "import.report":
                return JsonSerializer.Serialize(await ImportReportAsync(cancellationToken).ConfigureAwait(false), context.ImportReport);
            case "slide.frames":
                // An absent body or slide id draws the first slide.
                var frames = JsonSerializer.Deserialize(requestJson, SlideFramesJsonContext.Default.SlideFramesRequest);
                return JsonSerializer.Serialize(await Read(() => FramesOf(frames?.SlideId), cancellationToken).ConfigureAwait(false),
                    SlideFramesJsonContext.Default.SlideFrames);
            case "deck.checkpoint":
                var checkpoint = JsonSerializer.Deserialize(requestJson, CheckpointJsonContext.Default.CheckpointRequest);
                // Writes the same recovery JSON as SaveAsync but keeps FilePath and dirty as they
                // are and raises nothing.
                await Run(() =>
                {
                    File.WriteAllText(checkpoint?.Path ?? throw Failure(SlidesErrorCode.BadRequest, "deck.checkpoint needs a path.", fn),
                        WriteSlides(_deck.Title, _deck.Slides));
                    return true;
                }, cancellationToken).ConfigureAwait(false);
                return JsonSerializer.Serialize(new CheckpointResult(), CheckpointJsonContext.Default.CheckpointResult);
            case "selection.movable":
                var movable = JsonSerializer.Deserialize(requestJson, context.SelectionMovableRequest) ?? new SelectionMovableRequest();
                // Without a slide id the selected slide is used, and without ids the current
                // selection; any id on another slide faults with TargetMissing.
                return JsonSerializer.Serialize(await Read(() => MovableOf(movable.SlideId ?? CurrentSlide().Id, movable.Ids ?? _selected, fn),
                    cancellationToken).ConfigureAwait(false), context.SelectionMovable);
            case "slide.cues":
                var cues = JsonSerializer.Deserialize(requestJson, context.SlideCuesRequest);
                // An absent slide id reads the selected slide's cues.
                return JsonSerializer.Serialize(await Read(() => CuesOf(cues?.SlideId ?? CurrentSlide().Id), cancellationToken)
                    .ConfigureAwait(false), context.SlideCues);
            case "element.text_model":
                var model = JsonSerializer.Deserialize(requestJson, context.TextModelRequest) ?? new TextModelRequest();
                return JsonSerializer.Serialize(await Read(() => TextModelOf(model.Id, fn), cancellationToken).ConfigureAwait(false), context.TextModel);
            case "element.set_text_model":
                var set = JsonSerializer.Deserialize(requestJson, context.SetTextModelRequest) ?? new SetTextModelRequest();
                // The words and the paragraph settings are one change, undone together.
                var saved = await Mutate("edit.apply", set.ActionName ?? NameOf("element.set_text"), () =>
                {
                    // Apply is called directly so both steps share the one Mutate: the text is set
                    // first, then the paragraph settings, and a refused setting rolls the text
                    // back too.
                    Apply(new EditCommand { Op = "element.set_text", Id = set.Id, Text = set.Text, Runs = set.Runs });
                    SetTextFormat(set.Id, new ElementPatch { Alignment = set.Alignment, VerticalAlignment = set.VerticalAlignment, ListStyle = set.ListStyle }, fn);
                    return Result(true, null, []);
                }, cancellationToken).ConfigureAwait(false);
                // The reply pairs the edit result with the text model as read after the change.
                return JsonSerializer.Serialize(new SetTextModelResult { Edit = saved, Model = await Read(() => TextModelOf(set.Id, fn),
                    cancellationToken).ConfigureAwait(false) }, context.SetTextModelResult);
            case "clip.export":
                var export = JsonSerializer.Deserialize(requestJson, context.ClipExportRequest) ?? new ClipExportRequest();
                return JsonSerializer.Serialize(await Read(() =>
                {
                    // Without ids the current selection is exported, and the plain text puts each
                    // element's words on its own line.
                    var texts = (export.ElementIds ?? _selected).Select(id => TextOf(id, fn)).ToList();
                    return new ClipExportResult { Fragment = ElementsFragment(texts), Text = string.Join("\n", texts) };
                }, cancellationToken).ConfigureAwait(false), context.ClipExportResult);
            case "clip.import":
                var import = JsonSerializer.Deserialize(requestJson, context.ClipImportRequest) ?? new ClipImportRequest();
                // Only text can be imported; it is wrapped as an elements.v1 fragment and pasted
                // through ClipPasteAsync, so it becomes a new point on the selected slide in one
                // undoable Paste.
                if (import.Kind != "text")
                    throw Failure(SlidesErrorCode.ClipboardInvalid, $"Slides here hold only text; {import.Kind} cannot be pasted.", fn);
                // Text wins over Payload, and an empty string is used when both are absent.
                var pasted = await ClipPasteAsync(new ClipPasteRequest { Format = "elements.v1",
                    Payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ElementsFragment([import.Text ?? import.Payload ?? ""]))) },
                    cancellationToken).ConfigureAwait(false);
                return JsonSerializer.Serialize(pasted, context.ClipPasteResult);
            case "live.story":
                return JsonSerializer.Serialize(await Read(StoryOf, cancellationToken).ConfigureAwait(false), LiveStoryJsonContext.Default.LiveStoryProjection);
            case "live.anchor.set":
            case "live.anchor.remove":
            case "live.effect.set":
            case "live.effect.remove":
                var item = JsonSerializer.Deserialize(requestJson, LiveStoryJsonContext.Default.LiveStoryItemRequest) ?? new LiveStoryItemRequest();
                // Setting and removing anchors and effects share SetLive, which tells them apart
                // by the ending of the function name.
                return await Story(fn, item.ExpectedRevision, () => SetLive(item, fn), cancellationToken).ConfigureAwait(false);
            case "live.effect.add":
                var effect = JsonSerializer.Deserialize(requestJson, LiveStoryJsonContext.Default.LiveStoryEffectRequest) ?? new LiveStoryEffectRequest();
                return await Story(fn, effect.ExpectedRevision, () => AddEffect(effect, fn), cancellationToken).ConfigureAwait(false);
            case "live.auto_anchor":
                var auto = JsonSerializer.Deserialize(requestJson, LiveStoryJsonContext.Default.LiveStoryAutoAnchorRequest) ?? new LiveStoryAutoAnchorRequest();
                // A null slide id anchors every slide.
                return await Story(fn, auto.ExpectedRevision, () => AutoAnchor(auto.SlideId), cancellationToken).ConfigureAwait(false);
            case "live.settings.set":
                var settings = JsonSerializer.Deserialize(requestJson, LiveStoryJsonContext.Default.LiveStorySettingsRequest) ?? new LiveStorySettingsRequest();
                // All three settings are replaced together from the request, as one Story undo
                // step.
                return await Story(fn, settings.ExpectedRevision, () => _deck.LiveSettings = new LiveStorySettings
                    { Enabled = settings.Enabled, FocusEnabled = settings.FocusEnabled, LeadSeconds = settings.LeadSeconds }, cancellationToken).ConfigureAwait(false);
            case "quickdeck.source":
                // The deck counts as linked when it has a script id.
                return JsonSerializer.Serialize(await Read(() => new QuickDeck.QuickDeckSourceInfo
                    { IsLinked = _deck.ScriptId is not null, Revision = _revision, ScriptId = _deck.ScriptId, Look = _deck.Look },
                    cancellationToken).ConfigureAwait(false), QuickDeck.QuickDeckJsonContext.Default.QuickDeckSourceInfo);
            case "quickdeck.plan":
                var plan = JsonSerializer.Deserialize(requestJson, QuickDeck.QuickDeckJsonContext.Default.QuickDeckRequest) ?? new QuickDeck.QuickDeckRequest();
                return JsonSerializer.Serialize(await Read(() => PlanOf(plan), cancellationToken).ConfigureAwait(false),
                    QuickDeck.QuickDeckJsonContext.Default.QuickDeckPlan);
            case "quickdeck.apply":
                var quick = JsonSerializer.Deserialize(requestJson, QuickDeck.QuickDeckJsonContext.Default.QuickDeckApplyRequest) ?? new QuickDeck.QuickDeckApplyRequest();
                // The apply is one undo step named Make Presentation; a stale plan or a paragraph
                // without a slide faults and is rolled back.
                return JsonSerializer.Serialize(await Mutate(fn, "Make Presentation", () => ApplyQuickDeck(quick, fn), cancellationToken).ConfigureAwait(false),
                    QuickDeck.QuickDeckJsonContext.Default.QuickDeckResult);
            case "quickdeck.accept_suggestion":
                // The fake's plans offer no chart or table suggestions, so none can be accepted.
                var suggestion = JsonSerializer.Deserialize(requestJson, QuickDeck.QuickDeckJsonContext.Default.QuickDeckAcceptSuggestionRequest);
                // The request is read only to name the suggestion in the error.
                throw Failure(SlidesErrorCode.TargetMissing, $"The presentation has no suggestion {suggestion?.SuggestionId}.", fn);
            case "table.apply":
                var edit = JsonSerializer.Deserialize(requestJson, TableJsonContext.Default.TableApplyRequest) ?? new TableApplyRequest();
                return JsonSerializer.Serialize(await Mutate(fn, "Table", () =>
                {
                    // The id must name a placed table: an unknown id faults with TargetMissing,
                    // and any other element with TargetKindConflict.
                    var (slide, placed) = TableOf(edit.Id, fn);
                    // The rows and columns are measured in the frame as it stands; the frame follows them after the change.
                    var frame = slide.Frames.GetValueOrDefault(placed.Id) ?? placed.Frame;
                    placed.Table!.Fit(frame.Width, frame.Height);
                    placed.Table.Apply(edit, fn);
                    // Example: columns of 200 and 300 and three rows of 40 leave a 500 by 120
                    // frame, stored in the slide's frames over the one the table was placed with.
                    slide.Frames[placed.Id] = frame with { Width = placed.Table.ColumnWidths.Sum(), Height = placed.Table.RowHeights.Sum() };
                    return Result(true, null, []);
                }, cancellationToken).ConfigureAwait(false), context.EditResult);
            case "table.preview":
                // The table drawn in the style given over its own, which it does not keep.
                var preview = JsonSerializer.Deserialize(requestJson, TableJsonContext.Default.TablePreviewRequest) ?? new TablePreviewRequest();
                // Read-only: the table is drawn with the previewed style laid over its own, and
                // nothing is stored.
                return JsonSerializer.Serialize(await Read(() =>
                {
                    var (slide, placed) = TableOf(preview.Id, fn);
                    var look = FakeLooks.Find(_deck.Look);
                    return FakeDisplay.Table(placed.Table!, slide.Frames.GetValueOrDefault(placed.Id) ?? placed.Frame, placed.Table!.Over(preview.Style),
                        look.Accent, look.Foreground);
                }, cancellationToken).ConfigureAwait(false), context.DisplayTable);
            case "table.copy":
                var copy = JsonSerializer.Deserialize(requestJson, TableJsonContext.Default.TableCopyRequest) ?? new TableCopyRequest();
                // Copying only reads the table, so it takes no undo step and leaves the revision
                // alone.
                return JsonSerializer.Serialize(await Read(() => TableOf(copy.Id, fn).Element.Table!.Copy(copy.Range, fn), cancellationToken)
                    .ConfigureAwait(false), TableJsonContext.Default.TableClipboardValue);
            default:
                // Functions not listed are offered to the live handler, then to the annotation
                // handler; a null answer from one passes to the next, and when both answer null
                // the call faults with UnknownFunction.
                if ((await TryCallLiveAsync(fn, requestJson, cancellationToken).ConfigureAwait(false)
                    ?? await TryCallAnnotationAsync(fn, requestJson, cancellationToken).ConfigureAwait(false)) is { } answer)
                    return answer;
                throw new SlidesException(SlidesErrorCode.UnknownFunction,
                    $"The fake knows no function '{fn}'.", "unknownFunction", -1, fn);
        }
    }

    public void Dispose()
    {
        // Taking the lock waits for a running call to finish; every call after this faults with
        // ObjectDisposedException. Nothing else is released.
        lock (_gate) _disposed = true;
    }

    // -- The deck --------------------------------------------------------------

    /// <summary>Applies one content edit to the deck; returns the slide and elements it made.</summary>
    private (string? NewSlide, List<string> NewElements) Apply(EditCommand command)
    {
        var op = command.Op;
        // Target is the command's slide or, without one, the selected slide; an unknown id faults
        // with NotFound.
        FakeSlide Target() => SlideOf(command.SlideId ?? CurrentSlide().Id, op);
        switch (op)
        {
            case "slide.add":
            case "slide.insert":
            {
                // The title comes from Title, then Text, then a default; the new slide has no
                // words and no points.
                var slide = new FakeSlide { Title = command.Title ?? command.Text ?? "Untitled slide" };
                // slide.insert with an Index puts the slide there; otherwise it goes after
                // AfterIndex or the selected slide. Example: 4 slides with slide 1 selected insert
                // at 2, and a position past the end appends.
                var at = op == "slide.insert" && command.Index is { } index ? index : (command.AfterIndex ?? _deck.SelectedIndex) + 1;
                _deck.Slides.Insert(Math.Clamp(at, 0, _deck.Slides.Count), slide);
                _deck.SelectedIndex = _deck.Slides.IndexOf(slide);
                // The element selection empties because its ids belong to the slide being left.
                _selected.Clear();
                return (slide.Id, []);
            }
            case "slide.duplicate":
            {
                var source = Target();
                // The copy takes new ids, goes right after its source and becomes the selected
                // slide.
                var copy = source.Clone(newId: true);
                _deck.Slides.Insert(_deck.Slides.IndexOf(source) + 1, copy);
                _deck.SelectedIndex = _deck.Slides.IndexOf(copy);
                return (copy.Id, []);
            }
            case "slide.delete":
            case "slide.delete_many":
            {
                // slide.delete takes the target slide; slide.delete_many takes its ids, or none.
                var ids = op == "slide.delete" ? [Target().Id] : command.Ids ?? [];
                // Every id must name a slide or the change faults with NotFound, and duplicates
                // count once; deleting as many distinct slides as the deck holds is refused, so at
                // least one slide stays.
                if (ids.Select(id => SlideOf(id, op)).Distinct().Count() >= _deck.Slides.Count)
                    throw Failure(SlidesErrorCode.InvalidCommand, "A deck keeps at least one slide.", op);
                // Ids are matched ignoring case when removing.
                _deck.Slides.RemoveAll(slide => ids.Contains(slide.Id, StringComparer.OrdinalIgnoreCase));
                // The selected index only moves when it falls past the new end: with slides 0 to
                // 4, slide 4 selected and slide 1 deleted, index 4 becomes 3, the old last slide.
                _deck.SelectedIndex = Math.Min(_deck.SelectedIndex, _deck.Slides.Count - 1);
                _selected.Clear();
                return (null, []);
            }
            case "slide.hide":
            {
                var slide = Target();
                // Without an explicit Hidden the flag toggles.
                slide.Hidden = command.Hidden ?? !slide.Hidden;
                return (null, []);
            }
            case "slide.move":
            {
                var slide = Target();
                // The destination is clamped after removal: with 4 slides, moving one to 10 puts
                // it last at 3, and a missing To and Index means the front.
                _deck.Slides.Remove(slide);
                _deck.Slides.Insert(Math.Clamp(command.To ?? command.Index ?? 0, 0, _deck.Slides.Count), slide);
                _deck.SelectedIndex = _deck.Slides.IndexOf(slide);
                return (null, []);
            }
            case "slide.title":
                // Title, then Text; with neither the title is emptied.
                Target().Title = command.Title ?? command.Text ?? "";
                return (null, []);
            case "slide.background":
                // A missing colour clears the slide's own background, and readers such as
                // TextModelOf then use the look's background.
                Target().BackgroundHex = command.Color?.Hex;
                return (null, []);
            case "slide.target":
                // A null value clears the slide's own target, so SlideFactsOf gives it a share of
                // the deck's again.
                Target().TargetSeconds = command.Seconds;
                return (null, []);
            case "deck.target":
                // A null value clears the deck target, and the facts fall back to 50 minutes.
                _deck.TargetMinutes = command.Minutes;
                return (null, []);
            case "deck.title":
                _deck.Title = command.Title ?? command.Text ?? "";
                return (null, []);
            case "words.link":
            {
                var source = Target();
                var target = SlideOf(command.TargetSlideId ?? "", op);
                // Start and length are clamped into the script. Example: with a 6-character
                // script, start 2 and no length moves the last 4, and a length of 10 is cut to
                // those same 4.
                var start = Math.Clamp(command.Start ?? 0, 0, source.Script.Length);
                var length = Math.Clamp(command.Length ?? source.Script.Length - start, 0, source.Script.Length - start);
                var moved = source.Script.Substring(start, length).Trim();
                // The source keeps what lies around the moved words, trimmed at both ends; the
                // join between them is not re-spaced.
                source.Script = (source.Script[..start] + source.Script[(start + length)..]).Trim();
                // The moved words are added to the target as a new paragraph, and empty parts are
                // skipped, so no stray blank lines appear.
                target.Script = string.Join("\n\n", new[] { target.Script, moved }.Where(text => text.Length > 0));
                return (null, []);
            }
            case "element.insert_text":
            {
                var slide = Target();
                // The new point goes at the end and becomes the only selected element; its id is
                // the last point id.
                slide.Points.Add(command.Text ?? "");
                var id = slide.Points.Ids[^1];
                _selected = [id];
                return (null, [id]);
            }
            case "element.set_text":
            case "element.set_text_model":
            {
                // Without an id the first selected element is edited; it must be a title or point,
                // so a placed object's id faults with TargetMissing.
                var (slide, point) = ElementOf(command.Id ?? _selected.FirstOrDefault(), op);
                // A request that leaves both the text and its runs out keeps the words.
                var text = command.Runs is { } runs ? string.Concat(runs.Select(run => run.Text)) : command.Text ?? TextOf((slide, point));
                // Point -1 stands for the title.
                if (point < 0) slide.Title = text;
                else slide.Points[point] = text;
                return (null, []);
            }
            case "cue.add":
            case "cue.set":
            {
                var slide = Target();
                // cue.set finds the cue by id on the target slide and faults with TargetMissing
                // when it is missing; cue.add appends.
                var at = op == "cue.set" ? slide.Cues.FindIndex(cue => cue.Id == command.Id) : slide.Cues.Count;
                if (at < 0) throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no cue {command.Id}.", op);
                // The anchor is the word count before the caret, which defaults to the end and is
                // clamped into the script. Example: caret 8 in Say this now counts Say this, so
                // the cue anchors at word 2, now.
                var caret = Math.Clamp(command.Caret ?? slide.Script.Length, 0, slide.Script.Length);
                // A set cue keeps its id and, without a new caret, its anchor; every other field
                // comes from the command, so a field left out resets to its default instead of
                // keeping the old value.
                var cue = new CueValue
                {
                    Id = op == "cue.set" ? slide.Cues[at].Id : Guid.NewGuid().ToString("D").ToUpperInvariant(),
                    Kind = command.Kind ?? "poll",
                    AnchorWordOffset = op == "cue.set" && command.Caret is null ? slide.Cues[at].AnchorWordOffset : FakeText.WordCount(slide.Script[..caret]),
                    Title = command.Title ?? "",
                    Approved = command.Approved ?? false,
                    ImageAssetId = command.ImageAssetId,
                    Choices = command.Choices ?? [],
                };
                if (op == "cue.set") slide.Cues[at] = cue;
                else slide.Cues.Add(cue);
                return (null, []);
            }
            case "element.set_frames":
                // Each frame is copied with a record with-expression so the command's value is not
                // shared; a locked object faults and the whole change is rolled back.
                foreach (var (id, frame) in command.Frames ?? [])
                    Movable(id, op).Frames[id] = frame with { };
                return (null, []);
            case "element.set":
            {
                var id = command.Id ?? _selected.FirstOrDefault();
                var slide = SlideOfElement(id, op);
                // The lock is applied before the frame, so one patch can unlock and move an
                // object; a patch that locks and moves it at once is refused by Movable and rolled
                // back.
                if (command.Patch?.Locked is { } locked)
                {
                    if (locked) slide.Locked.Add(id!);
                    else slide.Locked.Remove(id!);
                }
                if (command.Patch?.Frame is { } frame) Movable(id, op).Frames[id!] = frame with { };
                // SetFormat then checks and stores the rest of the patch; an invalid setting also
                // undoes the lock and frame already set, through Mutate.
                if (command.Patch is { } patch) SetFormat(slide, id!, patch, op);
                return (null, []);
            }
            case "element.insert_shape":
            case "element.insert_image":
            case "element.insert_media":
            case "element.insert_table":
            case "element.insert_chart":
            case "element.insert_equation":
                // Every insert goes through Insert, which takes the kind from the op name.
                return Insert(Target(), command);
            case "element.replace_asset":
            {
                // A picture takes the new asset; a clip takes it as its media, or as its poster.
                var (_, placed) = PlacedOf(command.Id) ?? throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no element {command.Id}.", op);
                // The asset must already have been added; an unknown id faults with NotFound.
                var asset = AssetOf(command.AssetId, op);
                // Only pictures and clips take a new asset, and only a clip takes a poster.
                if (placed.Kind is not ("image" or "media") || command.Poster == true && placed.Kind != "media")
                    throw Failure(SlidesErrorCode.TargetKindConflict, $"{command.Id} is not a picture or clip.", op);
                // A poster keeps the clip's other media settings, creating them when absent; a
                // replaced asset brings its mime type along.
                if (command.Poster == true) placed.Media = (placed.Media ?? new MediaEditingValue()) with { PosterAssetID = asset.AssetId };
                else (placed.AssetId, placed.MimeType) = (asset.AssetId, asset.MimeType);
                return (null, []);
            }
            case "element.group":
            case "element.ungroup":
            {
                // Without ids the selection is used; an empty one faults as a missing element,
                // since its first id is null.
                var ids = command.Ids ?? _selected;
                var slide = SlideOfElement(ids.FirstOrDefault(), op);
                // Every id must be on the slide of the first one, or the change is refused.
                if (ids.Any(id => SlideOfElement(id, op) != slide))
                    throw Failure(SlidesErrorCode.InvalidSelection, "Select objects on one slide.", op);
                if (op == "element.group")
                {
                    if (ids.Count < 2) throw Failure(SlidesErrorCode.InvalidSelection, "Select two or more objects to group them.", op);
                    var group = Guid.NewGuid().ToString("D").ToUpperInvariant();
                    // A group is a fresh id shared by the members' formats; objects already in
                    // another group move to the new one.
                    foreach (var id in ids) slide.FormatOf(id).GroupId = group;
                    return (null, []);
                }
                // Ungrouping frees every member of the groups the selection touches.
                var groups = ids.Select(id => slide.Formats.GetValueOrDefault(id)?.GroupId).OfType<string>().ToHashSet();
                // Ungrouping needs at least one grouped member in the selection; then every
                // element on the slide in those groups is freed, selected or not.
                if (groups.Count == 0) throw Failure(SlidesErrorCode.InvalidSelection, "The selection is not grouped.", op);
                foreach (var format in slide.Formats.Values.Where(format => format.GroupId is { } group && groups.Contains(group)))
                    format.GroupId = null;
                return (null, []);
            }
            case "element.order":
            {
                // The placed objects stack over the title and points; order moves them among themselves.
                var placed = (command.Ids ?? _selected).Select(PlacedOf).OfType<(FakeSlide Slide, FakeElement Element)>().ToList();
                // Titles and points among the ids are ignored and only placed objects are
                // reordered; with none the change is refused, and objects on another slide than
                // the first one's are left where they are.
                if (placed.Count == 0)
                    throw Failure(SlidesErrorCode.InvalidSelection, "The title and points stay under the slide's objects; select an object to move it.", op);
                var slide = placed[0].Slide;
                var moving = placed.Select(item => item.Element).ToHashSet();
                var stack = slide.Elements;
                switch (command.Order)
                {
                    case "front":
                    case "back":
                        var kept = stack.Where(element => !moving.Contains(element)).ToList();
                        var moved = stack.Where(moving.Contains).ToList();
                        stack.Clear();
                        // Front and back keep the relative order of both groups; front puts the
                        // moving objects at the end of the list, which is the top.
                        stack.AddRange(command.Order == "front" ? [.. kept, .. moved] : [.. moved, .. kept]);
                        break;
                    case "forward":
                        // Forward scans from the top down and swaps each moving object with a
                        // non-moving one above it, so each rises one place. Example: A, B, C with
                        // A moving becomes B, A, C, and a block of moving objects rises together.
                        for (var index = stack.Count - 2; index >= 0; index--)
                            if (moving.Contains(stack[index]) && !moving.Contains(stack[index + 1]))
                                (stack[index], stack[index + 1]) = (stack[index + 1], stack[index]);
                        break;
                    case "backward":
                        // Backward mirrors this from the bottom up, each moving object sinking one
                        // place.
                        for (var index = 1; index < stack.Count; index++)
                            if (moving.Contains(stack[index]) && !moving.Contains(stack[index - 1]))
                                (stack[index], stack[index - 1]) = (stack[index - 1], stack[index]);
                        break;
                    default:
                        throw Failure(SlidesErrorCode.InvalidCommand, $"There is no order '{command.Order}'.", op);
                }
                return (null, []);
            }
            case "table.set_cell":
            {
                var table = TableOf(command.Id, op).Element.Table!;
                // Row and column must be non-negative and inside the table, with the column count
                // taken from the first row; anything else faults with OutOfRange.
                var cell = command.Row is int row && command.Column is int column && row >= 0 && column >= 0 && row < table.Rows.Count && column < table.Rows[0].Count
                    ? table.Rows[row][column] : throw Failure(SlidesErrorCode.OutOfRange, "The table has no such cell.", op);
                // Runs win over Text, and with neither the cell gets one empty run; the cell's
                // other settings are kept.
                table.Rows[row][column] = cell with { Text = cell.Text with { Runs = command.Runs ?? [new EditTextRun { Text = command.Text ?? "" }] } };
                return (null, []);
            }
            case "slide.transition":
            {
                var slide = Target();
                // Only the listed transition kinds are accepted and an unknown one faults; a
                // missing kind keeps the current one.
                if (command.TransitionKind is { } kind)
                    slide.TransitionKind = kind is "none" or "fade" or "push" or "wipe" or "dissolve" or "morph"
                        ? kind : throw Failure(SlidesErrorCode.InvalidCommand, $"There is no transition '{kind}'.", op);
                if (command.TransitionDuration is { } duration) slide.TransitionDuration = duration;
                // Advance false clears automatic advance whatever AdvanceAfter says; otherwise a
                // given AdvanceAfter sets it.
                if (command.Advance == false) slide.AdvanceAfter = null;
                else if (command.AdvanceAfter is { } after) slide.AdvanceAfter = after;
                return (null, []);
            }
            case "slide.builds":
            {
                // The slide's builds are replaced in the order given; each targets an object of this slide.
                var slide = Target();
                var builds = command.Builds ?? [];
                // Each build's element must exist and be on this slide; an unknown element faults
                // with TargetMissing before the slide is compared.
                if (builds.Any(build => SlideOfElement(build.ElementID, op) != slide))
                    throw Failure(SlidesErrorCode.TargetMissing, "A build targets an object on another slide.", op);
                slide.Builds.Clear();
                // A build without an id gets a new GUID; given ids are kept.
                slide.Builds.AddRange(builds.Select(build => build with { Id = build.Id ?? Guid.NewGuid().ToString("D") }));
                return (null, []);
            }
            case "element.align":
            case "element.distribute":
            {
                // The selection lines up on its shared bounds, or spreads evenly between its first and last.
                var frames = MovableOf(CurrentSlide().Id, _selected, op).Elements.Select(element => (element.Id, Frame: element.Frame with { })).ToList();
                // Frames come from the selected slide's drawing, and every selected id must be on
                // that slide; aligning needs one object and distributing three, and with fewer
                // nothing moves.
                if (frames.Count < (op == "element.align" ? 1 : 3)) return (null, []);
                // Align works horizontally for left, center and right, and vertically for top,
                // bottom or anything else; distribute works horizontally only for the horizontal
                // axis.
                var horizontal = op == "element.align" ? command.Alignment is "left" or "center" or "right" : command.Axis == "horizontal";
                double Start(RectValue frame) => horizontal ? frame.X : frame.Y;
                double Size(RectValue frame) => horizontal ? frame.Width : frame.Height;
                var low = frames.Min(item => Start(item.Frame));
                var high = frames.Max(item => Start(item.Frame) + Size(item.Frame));
                var ordered = frames.OrderBy(item => Start(item.Frame)).ToList();
                // The gap is the free space shared between neighbours. Example: widths of 100 at X
                // 0, 150 and 500 span 0 to 600 with 300 free over 2 gaps, so the objects land at
                // 0, 250 and 500.
                var gap = (high - low - frames.Sum(item => Size(item.Frame))) / Math.Max(1, frames.Count - 1);
                var next = low;
                foreach (var (id, frame) in ordered)
                {
                    // Align puts each object at the low edge, flush against the high edge, or
                    // centred between them: a 100-wide object in 0 to 600 centres at 250.
                    var at = op == "element.distribute" ? next : command.Alignment switch
                    {
                        "left" or "top" => low,
                        "right" or "bottom" => high - Size(frame),
                        _ => (low + high - Size(frame)) / 2,
                    };
                    next += Size(frame) + gap;
                    // Only one axis of each frame changes; a locked object faults and the whole
                    // change is rolled back.
                    Movable(id, op).Frames[id] = horizontal ? frame with { X = at } : frame with { Y = at };
                }
                return (null, []);
            }
            case "select.add":
            {
                var slide = Target();
                // Start and length are clamped into the script, and the length defaults to 0, so a
                // request without one takes nothing.
                var start = Math.Clamp(command.Start ?? 0, 0, slide.Script.Length);
                var text = slide.Script.Substring(start, Math.Clamp(command.Length ?? 0, 0, slide.Script.Length - start)).Trim();
                // asTitle retitles the slide and asPoint adds a point; anything else makes a new
                // slide after it with that text as its title, reported as the new slide.
                if (command.As == "asTitle") slide.Title = text;
                else if (command.As == "asPoint") slide.Points.Add(text);
                else
                {
                    var added = new FakeSlide { Title = text };
                    _deck.Slides.Insert(_deck.Slides.IndexOf(slide) + 1, added);
                    return (added.Id, []);
                }
                return (null, []);
            }
            case "outline.append":
            {
                // Each non-blank line, trimmed, becomes a slide at the end of the deck titled with
                // it; the last one is reported as new.
                var lines = (command.Text ?? "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
                _deck.Slides.AddRange(lines.Select(line => new FakeSlide { Title = line }));
                return (lines.Count > 0 ? _deck.Slides[^1].Id : null, []);
            }
            case "slide.split":
            case "turn.move_here":
            {
                // The words from the offset on go to a new slide after this one, or to the start of the next slide.
                var slide = Target();
                var index = _deck.Slides.IndexOf(slide);
                // The offset defaults to the end of the script and is clamped into it, so a split
                // at the end makes an empty new slide.
                var offset = Math.Clamp(command.Offset ?? slide.Script.Length, 0, slide.Script.Length);
                if (op == "turn.move_here" && index + 1 >= _deck.Slides.Count)
                    throw Failure(SlidesErrorCode.InvalidCommand, "There is no next slide to move the words to.", op);
                var next = op == "slide.split" ? new FakeSlide() : _deck.Slides[index + 1];
                if (op == "slide.split") _deck.Slides.Insert(index + 1, next);
                // Example: Hello there. Next part. split at 13 leaves Hello there. and puts Next
                // part. on the new slide; words moved ahead of an existing script are separated
                // from it by a blank line.
                next.Script = string.Join("\n\n", new[] { slide.Script[offset..].Trim(), next.Script }.Where(text => text.Length > 0));
                slide.Script = slide.Script[..offset].Trim();
                return (op == "slide.split" ? next.Id : null, []);
            }
            case "sentence.to_previous":
            case "sentence.from_previous":
            {
                var slide = Target();
                var index = _deck.Slides.IndexOf(slide);
                // Both directions work on this slide and the one before it, so the first slide is
                // refused.
                if (index == 0) throw Failure(SlidesErrorCode.InvalidCommand, "The first slide has no slide before it.", op);
                var previous = _deck.Slides[index - 1];
                var (from, to) = op == "sentence.to_previous" ? (slide, previous) : (previous, slide);
                var sentences = FakeText.Sentences(from.Script);
                if (sentences.Count == 0) throw Failure(SlidesErrorCode.InvalidCommand, "There is no sentence to move.", op);
                // To previous moves this slide's first sentence to the end of the previous slide;
                // from previous moves the previous slide's last sentence to the front of this one.
                var moved = op == "sentence.to_previous" ? sentences[0] : sentences[^1];
                // The cut removes as many characters as the sentence has, from the start or end of
                // the trimmed script.
                from.Script = op == "sentence.to_previous" ? from.Script.Trim()[moved.Length..].Trim() : from.Script.Trim()[..^moved.Length].Trim();
                to.Script = op == "sentence.to_previous" ? (to.Script + " " + moved).Trim() : (moved + " " + to.Script).Trim();
                return (null, []);
            }
            case "cue.delete":
                // Every cue with the id is removed; when none is, the change faults with
                // TargetMissing.
                if (Target().Cues.RemoveAll(cue => cue.Id == command.Id) == 0)
                    throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no cue {command.Id}.", op);
                return (null, []);
            case "element.delete":
            case "element.duplicate":
            {
                // Ids come from Ids, then a single Id, then the selection.
                var ids = command.Ids ?? (command.Id is { } one ? [one] : _selected);
                List<string> made = [];
                // Titles and points are resolved first, so an unknown id faults before anything is
                // removed; they are sorted by descending point so a removal never shifts an index
                // still to be handled, and the title, at -1, comes last.
                var elements = ids.Where(id => PlacedOf(id) is null).Select(id => ElementOf(id, op))
                    .OrderByDescending(item => item.Point).ToList();
                foreach (var (slide, placed) in ids.Select(PlacedOf).OfType<(FakeSlide Slide, FakeElement Element)>().ToList())
                {
                    if (op == "element.delete")
                    {
                        // What kept the object goes with it: its frame, lock, format and builds.
                        slide.Elements.Remove(placed);
                        slide.Frames.Remove(placed.Id);
                        slide.Locked.Remove(placed.Id);
                        slide.Formats.Remove(placed.Id);
                        slide.Builds.RemoveAll(build => build.ElementID == placed.Id);
                        continue;
                    }
                    // A duplicate gets a new id, sits 24 units right and down from its source's
                    // current frame, and keeps its format without the group.
                    var copy = placed.Clone(Guid.NewGuid().ToString("D").ToUpperInvariant());
                    var frame = slide.Frames.GetValueOrDefault(placed.Id) ?? placed.Frame;
                    copy.Frame = frame with { X = frame.X + 24, Y = frame.Y + 24 };
                    if (slide.Formats.TryGetValue(placed.Id, out var format)) slide.Formats[copy.Id] = format with { GroupId = null };
                    // The copy goes on top of the stack.
                    slide.Elements.Add(copy);
                    made.Add(copy.Id);
                }
                foreach (var (slide, point) in elements)
                {
                    if (op == "element.delete")
                    {
                        // Deleting the title only empties its text; the slide keeps a title
                        // element.
                        if (point < 0) slide.Title = "";
                        else slide.Points.RemoveAt(point);
                    }
                    else if (point >= 0)
                    {
                        // Duplicating a point appends its text as a new last point; a title is not
                        // duplicated and is skipped.
                        slide.Points.Add(slide.Points[point]);
                        made.Add(slide.Points.Ids[^1]);
                    }
                }
                // Deleting empties the selection; duplicating selects the copies, placed objects
                // before points.
                _selected = op == "element.delete" ? [] : made;
                return (null, made);
            }
            default:
                // An unknown op faults with UnsupportedOperation, and Mutate restores the
                // snapshot.
                throw Failure(SlidesErrorCode.UnsupportedOperation, $"The fake cannot apply '{op}'.", "edit.apply");
        }
    }

    /// <summary>Places a new object in the middle of the slide and selects it.</summary>
    private (string? NewSlide, List<string> NewElements) Insert(FakeSlide slide, EditCommand command)
    {
        var op = command.Op;
        var look = FakeLooks.Find(_deck.Look);
        // The kind is the op name after element.insert_, so element.insert_chart makes a chart.
        var placed = new FakeElement { Kind = op["element.insert_".Length..] };
        // Default sizes by kind: a line is 240 wide and 0 high, and images and clips take 480 by
        // 320.
        var (width, height) = placed.Kind switch
        {
            "shape" => (240.0, command.Preset == "line" ? 0.0 : 160.0),
            "table" => (640, 240),
            "chart" => (640, 360),
            "equation" => (480, 120),
            _ => (480, 320),
        };
        // Centred on the slide: on a 1920 by 1080 deck a 640 by 360 chart is placed at 640, 360.
        placed.Frame = new RectValue { X = (_deck.Width - width) / 2, Y = (_deck.Height - height) / 2, Width = width, Height = height };
        switch (placed.Kind)
        {
            case "shape":
                // An unknown preset faults before the object is added, and Mutate rolls the change
                // back.
                if (command.Preset is not ("rect" or "roundRect" or "ellipse" or "triangle" or "rightArrow" or "line"))
                    throw Failure(SlidesErrorCode.InvalidCommand, $"There is no shape '{command.Preset}'.", op);
                // A shape is filled with the look's accent; a line is drawn in its text colour.
                var format = slide.FormatOf(placed.Id);
                format.Preset = command.Preset;
                if (command.Preset == "line") (format.Stroke, format.StrokeWidth) = (new ColorValue { Hex = look.Foreground }, 3);
                else format.Fill = new ColorValue { Hex = look.Accent };
                break;
            case "image":
            case "media":
                // Images and clips need an asset already added, and a clip also starts with empty
                // media settings.
                var asset = AssetOf(command.AssetId, op);
                (placed.AssetId, placed.MimeType) = (asset.AssetId, asset.MimeType);
                if (placed.Kind == "media") placed.Media = new MediaEditingValue();
                break;
            case "table":
                // A table is 3 by 3 by default, with rows clamped to 1 through 1000 and columns to
                // 1 through 256.
                placed.Table = FakeTable.Empty(Math.Clamp(command.Rows ?? 3, 1, 1000), Math.Clamp(command.Columns ?? 3, 1, 256), width, height);
                break;
            case "chart":
                // A new chart starts with four quarters and one series in the look's accent
                // colour.
                placed.Chart = new ChartDataValue
                {
                    Categories = ["Q1", "Q2", "Q3", "Q4"],
                    Series = [new ChartSeriesValue { Id = Guid.NewGuid().ToString("D"), Values = [3, 5, 8, 6], Color = new ColorValue { Hex = look.Accent } }],
                };
                break;
            case "equation":
                placed.Equation = command.Text ?? "E = mc^2";
                break;
        }
        // New objects go on top of the stack, and their slide becomes the selected one.
        slide.Elements.Add(placed);
        _deck.SelectedIndex = _deck.Slides.IndexOf(slide);
        _selected = [placed.Id];
        return (null, [placed.Id]);
    }

    private AssetBytes AssetOf(string? assetId, string fn) =>
        _assets.GetValueOrDefault(assetId ?? "") ?? throw Failure(SlidesErrorCode.NotFound, $"The deck has no asset {assetId}.", fn);

    /// <summary>
    /// Keeps what a patch sets on an element's format and its kind's data; a setting its kind has
    /// no place for is refused.
    /// </summary>
    private void SetFormat(FakeSlide slide, string id, ElementPatch patch, string fn)
    {
        // Null when the id names a title or point, which the checks below treat differently from
        // placed objects.
        var placed = PlacedOf(id)?.Element;
        // Of returns the placed object only when it is of the kind the setting needs, so a chart
        // patch on a table faults with TargetKindConflict.
        FakeElement Of(string kind) => placed?.Kind == kind
            ? placed : throw Failure(SlidesErrorCode.TargetKindConflict, $"{id} has no such setting.", fn);
        // A preset outside the shape list faults with InvalidPatch, whatever the element is.
        if (patch.ShapePreset is not (null or "rect" or "roundRect" or "ellipse" or "triangle" or "rightArrow" or "line"))
            throw Failure(SlidesErrorCode.InvalidPatch, $"There is no shape '{patch.ShapePreset}'.", fn);
        // Titles and points are text boxes: they take a fill, a line and a shape as placed shapes do.
        if (placed is not null && (patch.ShapePreset is not null || patch.Fill is not null || patch.Stroke is not null || patch.StrokeWidth is not null))
            Of("shape");
        // Categories and values are copied into new lists, so the deck does not share them with
        // the patch.
        if (patch.Chart is { } chart) Of("chart").Chart = chart with
        {
            Categories = chart.Categories.ToList(),
            Series = chart.Series.Select(series => series with { Values = series.Values.ToList() }).ToList(),
        };
        if (patch.EquationSource is { } source) Of("equation").Equation = source;
        if (patch.EquationFontSize is { } size) Of("equation").EquationSize = size;
        if (patch.EquationColor is { } color) Of("equation").EquationColor = color;
        if (patch.Media is { } media) Of("media").Media = media with { };
        // Paragraph settings are checked and stored before the common fields, and they refuse
        // placed objects.
        SetTextFormat(id, patch, fn);
        // Each remaining field keeps its old value when the patch leaves it null, so a patch
        // cannot clear one back to null.
        var format = slide.FormatOf(id);
        format.Name = patch.Name ?? format.Name;
        format.AltText = patch.AltText ?? format.AltText;
        format.Hyperlink = patch.Hyperlink ?? format.Hyperlink;
        format.Rotation = patch.Rotation ?? format.Rotation;
        format.Preset = patch.ShapePreset ?? format.Preset;
        format.Fill = patch.Fill ?? format.Fill;
        format.Stroke = patch.Stroke ?? format.Stroke;
        format.StrokeWidth = patch.StrokeWidth ?? format.StrokeWidth;
    }

    /// <summary>Keeps the paragraph settings of a title or point; a placed object has no words to set.</summary>
    private void SetTextFormat(string id, ElementPatch patch, string fn)
    {
        // A patch without any paragraph setting skips all the checks, so frame or lock patches on
        // placed objects pass.
        if ((patch.Alignment ?? patch.VerticalAlignment ?? patch.ListStyle) is null) return;
        // Values outside these lists fault with InvalidPatch before any of them is stored.
        if (patch.Alignment is not (null or "left" or "center" or "right" or "justify") || patch.VerticalAlignment is not (null or "top" or "center" or "bottom")
            || patch.ListStyle is not (null or "none" or "bullet" or "numbered"))
            throw Failure(SlidesErrorCode.InvalidPatch, "Choose an available text setting.", fn);
        // Placed objects have no paragraph settings; a title or point id takes them, and an
        // unknown id faults with TargetMissing.
        if (PlacedOf(id) is not null) throw Failure(SlidesErrorCode.TargetKindConflict, $"{id} has no words to set.", fn);
        var format = ElementOf(id, fn).Slide.FormatOf(id);
        format.Alignment = patch.Alignment ?? format.Alignment;
        format.VerticalAlignment = patch.VerticalAlignment ?? format.VerticalAlignment;
        format.ListStyle = patch.ListStyle ?? format.ListStyle;
    }

    private void Select(EditCommand command)
    {
        switch (command.Op)
        {
            case "slide.select":
                // A slide id selects that slide and faults when unknown; otherwise the index is
                // clamped, so a missing one selects the first slide.
                _deck.SelectedIndex = command.SlideId is { } id ? _deck.Slides.IndexOf(SlideOf(id, command.Op))
                    : Math.Clamp(command.Index ?? 0, 0, _deck.Slides.Count - 1);
                // Moving to a slide empties the element selection.
                _selected.Clear();
                break;
            case "selection.select_all":
                var current = CurrentSlide();
                // Select all takes the current slide's title, points and placed objects, in that
                // order.
                _selected = [current.TitleId, .. current.Points.Ids, .. current.Elements.Select(element => element.Id)];
                break;
            default:
                var ids = command.Ids ?? (command.Id is { } single ? [single] : []);
                // Each id must name an element, and the slide selection follows it; with ids on
                // several slides, the last one's slide wins.
                foreach (var element in ids) _deck.SelectedIndex = _deck.Slides.IndexOf(SlideOfElement(element, command.Op));
                // Extending adds the new ids after the old ones without duplicates; otherwise the
                // ids replace the selection.
                _selected = command.Extending == true ? _selected.Union(ids).ToList() : ids.ToList();
                break;
        }
    }

    private Task<EditResult> Step(Stack<(FakeDeckState Deck, string Name)> from, Stack<(FakeDeckState Deck, string Name)> to,
        string fn, CancellationToken cancellationToken) =>
        Run(() =>
        {
            // An empty stack does nothing and reports Changed false, with no revision change.
            if (from.Count == 0) return Result(false, null, []);
            var (deck, name) = from.Pop();
            // The deck being left goes onto the other stack under the same name, so undoing Typing
            // offers Typing to redo.
            to.Push((_deck.Clone(), name));
            _deck = deck;
            // The element selection empties because the restored deck may lack its ids; the slide
            // selection comes with the restored deck.
            _selected.Clear();
            // Undo and redo mark the deck dirty, and Bump raises the revision and Changed.
            _dirty = true;
            Bump(fn);
            return Result(true, null, []);
        }, cancellationToken);

    private Task<MatchChangeResult> Choose(MatchChoiceRequest request, bool keep, string fn, CancellationToken cancellationToken) =>
        Run(() =>
        {
            // A link is found by both paragraph and slide, so a choice naming a different slide
            // finds nothing.
            var link = _links?.FirstOrDefault(item => item.Paragraph == request.Paragraph && item.Slide == request.Slide);
            // No such link, or no match run yet, answers Ok false with the revision unchanged.
            if (link is null) return new MatchChangeResult { Ok = false, Revision = _revision, Match = _links is null ? new() : MatchOf() };
            if (keep)
            {
                link.Kept = true;
                // Keeping also marks the link sure, so it leaves the unsure list.
                link.Sure = true;
            }
            else _links!.Remove(link);
            // Choices raise the revision and Changed but take no undo step.
            Bump(fn);
            return new MatchChangeResult { Ok = true, Revision = _revision, Match = MatchOf() };
        }, cancellationToken);

    private MatchResult MatchOf()
    {
        var links = _links ?? [];
        // The headline counts distinct linked slides. Example: links to slides 0, 0, 1, 3 and 3
        // read as 3 of the deck's slides having words.
        var linked = links.Select(link => link.Slide).Distinct().Count();
        // Each link is handed out as a record copy, and a link that is neither sure nor kept
        // counts as unsure.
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
        // Null links mean no match: each row then shows the slide's own words as notes; with
        // links, a row shows the paragraphs linked to it.
        var mine = links?.Where(link => link.Slide == index).ToList();
        var text = mine is null ? slide.Script : string.Join("\n\n", mine.Select(link => link.ParagraphText));
        // A row is empty when its text is blank, check when any link is unsure, and words
        // otherwise; it can be rejected only when it has links, and it opens at its first unsure
        // paragraph.
        return new ReviewRow
        {
            SlideIndex = index,
            SlideId = slide.Id,
            NotesSource = mine is null ? "notes" : "talk",
            State = text.Trim().Length == 0 ? "empty" : mine?.Any(link => !link.Sure && !link.Kept) == true ? "check" : "words",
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
        // Example: a slide of 65 words with no rehearsal of its own speaks for 30 seconds.
        var seconds = rehearsed > 0 ? rehearsed : words * 60 / WordsPerMinute;
        // A slide without its own target gets its share of the deck's.
        var target = slide.TargetSeconds ?? (_deck.TargetMinutes ?? 50.0) * 60 / Math.Max(1, _deck.Slides.Count(item => !item.Hidden));
        // Example: a 50-minute deck with 10 visible slides gives each slide without its own target
        // 300 seconds; a slide is over target only when strictly longer.
        return new SlideFacts
        {
            Words = words,
            Seconds = seconds,
            TargetSeconds = target,
            OverTarget = seconds > target,
            Heading = slide.Title,
            DurationLine = SlidesDurationText.Spoken(seconds),
            StartsWith = "word",
            StartLine = FakeText.FirstWords(slide.Script, 6),
        };
    }

    private SlideFrames FramesOf(string? slideId)
    {
        // A null, empty or first slide id draws the deck's first slide; any other id must name a
        // slide.
        var slide = slideId is null or "" or "first" ? _deck.Slides[0] : SlideOf(slideId, "slide.frames");
        var display = FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1);
        return new SlideFrames
        {
            SlideId = slide.Id,
            Revision = _revision,
            Width = _deck.Width,
            Height = _deck.Height,
            Hidden = slide.Hidden,
            // A box drawn under a title's words belongs to the title, not an element of its own.
            Elements = display.Elements.Where(element => element.Id == element.SourceId).Select(element => new SlideFrameElement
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

    // -- Quick Deck ----------------------------------------------------------------

    /// <summary>One paragraph per slide; on a deck linked to the same script, a paragraph a slide already speaks is kept.</summary>
    private QuickDeck.QuickDeckPlan PlanOf(QuickDeck.QuickDeckRequest request)
    {
        // A plan is an update only when the request names the same script the deck was made from.
        var update = request.ScriptId is not null && _deck.ScriptId == request.ScriptId;
        // On an update, a paragraph whose text equals some slide's whole words needs no writing;
        // otherwise every paragraph does.
        var spoken = update ? _deck.Slides.Select(slide => slide.Script).ToHashSet(StringComparer.Ordinal) : [];
        return new QuickDeck.QuickDeckPlan
        {
            Version = 1,
            ExpectedRevision = _revision,
            IsUpdate = update,
            Paragraphs = FakeText.Paragraphs(request.Script).Select((paragraph, index) => new QuickDeck.QuickDeckParagraph
            {
                Id = ParagraphId(index, paragraph.Text), Index = index, Text = paragraph.Text,
                NeedsWriting = !spoken.Contains(paragraph.Text), Kind = index == 0 ? "title" : "paragraph",
            }).ToList(),
        };
    }

    private QuickDeck.QuickDeckResult ApplyQuickDeck(QuickDeck.QuickDeckApplyRequest request, string fn)
    {
        // Mutate has already raised the revision, so the plan's expected revision must be one less
        // than the current one; any change since planning faults with Conflict and is rolled back.
        if (request.ExpectedRevision != _revision - 1)
            throw Failure(SlidesErrorCode.Conflict, "The presentation changed since it was planned.", fn);
        var update = request.ScriptId is not null && _deck.ScriptId == request.ScriptId;
        // Drafts are looked up by paragraph id; two drafts for one id make ToDictionary throw,
        // which rolls the change back.
        var drafts = request.Drafts.ToDictionary(written => written.ParagraphId, written => written.Draft, StringComparer.Ordinal);
        // The old slides are set aside for reuse while the deck is rebuilt in paragraph order.
        var old = _deck.Slides.ToList();
        _deck.Slides.Clear();
        foreach (var (paragraph, index) in FakeText.Paragraphs(request.Script).Select((paragraph, index) => (paragraph.Text, index)))
        {
            // A paragraph with a draft gets a new slide built from it.
            if (drafts.TryGetValue(ParagraphId(index, paragraph), out var draft))
            {
                var slide = new FakeSlide { Title = draft.Title, Script = draft.Script };
                slide.Points.AddRange(draft.Points.Select(point => point.Text));
                _deck.Slides.Add(slide);
                continue;
            }
            // A paragraph without a draft reuses the first old slide whose words equal it exactly,
            // with that slide's ids, points and objects; each old slide is reused at most once,
            // with none left the apply faults, and old slides not reused are dropped.
            var kept = old.FirstOrDefault(slide => slide.Script == paragraph)
                ?? throw Failure(SlidesErrorCode.InvalidCommand, $"Paragraph {index + 1} has no slide.", fn);
            old.Remove(kept);
            _deck.Slides.Add(kept);
        }
        // An empty script still leaves one Welcome slide.
        if (_deck.Slides.Count == 0) _deck.Slides.Add(new FakeSlide { Title = "Welcome" });
        if (request.Title.Length > 0) _deck.Title = request.Title;
        // A given template set wins over the look.
        _deck.Look = FakeLooks.Resolve(request.TemplateSetId ?? request.Look);
        _deck.ScriptId = request.ScriptId;
        // The selection resets to the first slide with no elements selected.
        _deck.SelectedIndex = 0;
        _selected.Clear();
        return new QuickDeck.QuickDeckResult { Revision = _revision, IsUpdate = update, SlideCount = _deck.Slides.Count };
    }

    /// <summary>
    /// The id ties a paragraph to both its place and its text, so moving or editing a paragraph
    /// gives it a new id and its old draft no longer matches.
    /// </summary>
    private static string ParagraphId(int index, string text) => FakeText.Invariant($"p{index}-{FakeText.Hash(text)}");

    // -- Live story --------------------------------------------------------------

    /// <summary>Each slide's sentences, word-counted, with the slide's items on the sentence their anchor starts in.</summary>
    private LiveStoryProjection StoryOf()
    {
        // The settings are copied, so the projection does not share them with the deck.
        var projection = new LiveStoryProjection { Revision = _revision, Settings = _deck.LiveSettings with { } };
        var talkStart = 0;
        foreach (var (slide, index) in _deck.Slides.Select((slide, index) => (slide, index)))
        {
            // A sentence's Start is its offset in the whole talk; each slide adds its script
            // length plus 2 for the blank line joining slides, so if the first script has 20
            // characters the second slide starts at 22.
            var sentences = SentencesOf(slide).Select((sentence, number) => new LiveStorySentence
            {
                Id = $"{slide.Id}#sentence{number}", SlideId = slide.Id, SlideIndex = index, StartToken = sentence.StartToken,
                EndToken = sentence.EndToken, Start = talkStart + sentence.At, Length = sentence.Text.Length, Text = sentence.Text, Hidden = slide.Hidden,
            }).DefaultIfEmpty(new LiveStorySentence { Id = slide.Id + "#sentence0", SlideId = slide.Id, SlideIndex = index, Start = talkStart, Hidden = slide.Hidden })
                .ToList();
            // Each chip goes to the last sentence starting at or before its first token, or to the
            // first sentence when none does; a slide without sentences has one empty sentence to
            // hold them.
            foreach (var chip in ChipsOf(slide))
                (sentences.LastOrDefault(sentence => chip.StartToken >= sentence.StartToken) ?? sentences[0]).Chips.Add(chip);
            projection.Sentences.AddRange(sentences);
            // The offset grows by the full script length for every slide, hidden ones included,
            // matching the join that AddEffect subtracts.
            talkStart += slide.Script.Length + 2;
        }
        return projection;
    }

    private static List<(string Text, int At, int StartToken, int EndToken)> SentencesOf(FakeSlide slide)
    {
        var result = new List<(string Text, int At, int StartToken, int EndToken)>();
        var (from, token) = (0, 0);
        foreach (var text in FakeText.Sentences(slide.Script))
        {
            // Each sentence is searched from the end of the one before, so a repeated sentence
            // maps to its own place.
            var at = slide.Script.IndexOf(text, from, StringComparison.Ordinal);
            var words = FakeText.WordCount(text);
            // Tokens are inclusive word indexes. Example: Hi there. Go now. gives Hi there. at 0
            // with tokens 0 to 1, and Go now. at 10 with tokens 2 to 3.
            result.Add((text, at, token, token + words - 1));
            (from, token) = (at + text.Length, token + words);
        }
        return result;
    }

    /// <summary>The title and points enter at slide entry unless an anchor is kept for them; effects follow.</summary>
    private static IEnumerable<LiveStoryChip> ChipsOf(FakeSlide slide) =>
        new[] { (Id: slide.TitleId, Text: slide.Title) }.Concat(slide.Points.Select((point, index) => (Id: slide.Points.Ids[index], Text: point)))
            .Select((element, order) => slide.Live.FirstOrDefault(item => item.EffectId is null && item.ElementId == element.Id) is { } kept
                ? kept with { Label = element.Text }
                : new LiveStoryChip { Id = element.Id, ElementId = element.Id, Label = element.Text, Order = order })
            .Concat(slide.Live.Where(item => item.EffectId is not null));

    /// <summary>A story change: refused when the view it was made from is no longer the deck's.</summary>
    private async Task<string> Story(string fn, long? expected, Action change, CancellationToken cancellationToken)
    {
        // Each story change is its own undo step named Story.
        var result = await Mutate(fn, "Story", () =>
        {
            // Mutate has already raised the revision, so the view's revision must be one less;
            // without an expected revision the change is not checked.
            if (expected is { } revision && revision != _revision - 1)
                throw Failure(SlidesErrorCode.Conflict, "The talk changed since the story was read.", fn);
            change();
            return new RevisionResult { Revision = _revision };
        }, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Serialize(result, SlidesJsonContext.Default.RevisionResult);
    }

    private void SetLive(LiveStoryItemRequest request, string fn)
    {
        var slide = SlideOf(request.SlideId, fn);
        // The item must be the slide's title, a point or a kept effect, or the call faults with
        // TargetMissing.
        var chip = ChipsOf(slide).FirstOrDefault(item => item.Id == request.ItemId)
            ?? throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no story item {request.ItemId}.", fn);
        // Any kept entry is dropped first, so a remove returns a title or point to entering at
        // slide entry and deletes an effect outright.
        slide.Live.RemoveAll(item => item.Id == chip.Id);
        // Set adds the item back with the given tokens; order and manual-only keep their old
        // values when left out.
        if (fn.EndsWith(".set", StringComparison.Ordinal))
            slide.Live.Add(chip with
            {
                StartToken = request.StartToken, EndToken = request.EndToken,
                ManualOnly = request.ManualOnly ?? chip.ManualOnly, Order = request.Order ?? chip.Order,
            });
    }

    /// <summary>An effect on the phrase the request names by its place in the whole talk.</summary>
    private void AddEffect(LiveStoryEffectRequest request, string fn)
    {
        var slide = SlideOf(request.SlideId, fn);
        // Only checks that the element is a title or point, faulting otherwise.
        ElementOf(request.ElementId, fn);
        // The request's start counts in the whole talk; subtracting every earlier slide's script
        // plus 2 for the join makes it local. Example: after a 20-character first slide, start 30
        // is character 8 of the second.
        var start = request.Start - _deck.Slides.TakeWhile(item => item != slide).Sum(item => item.Script.Length + 2);
        // The phrase must have a positive length and lie wholly inside this slide's words.
        if (start < 0 || request.Length <= 0 || start + request.Length > slide.Script.Length)
            throw Failure(SlidesErrorCode.OutOfRange, "The phrase is not in this slide's words.", fn);
        var phrase = slide.Script.Substring(start, request.Length);
        // The first token is the word count before the phrase, and the last token covers at least
        // one word.
        var token = FakeText.WordCount(slide.Script[..start]);
        var id = Guid.NewGuid().ToString("D").ToUpperInvariant();
        // The effect's id is also its effect id, which marks it as an effect in ChipsOf.
        slide.Live.Add(new LiveStoryChip
        {
            Id = id, EffectId = id, ElementId = request.ElementId, ParagraphIndex = request.ParagraphIndex, Kind = request.Kind,
            Label = $"{request.Kind}: {phrase}", StartToken = token, EndToken = token + Math.Max(1, FakeText.WordCount(phrase)) - 1,
            Order = slide.Live.Count,
        });
    }

    /// <summary>The slide's title and points each enter with one sentence in turn, the last ones with the last sentence.</summary>
    private void AutoAnchor(string? slideId)
    {
        // A null slide id anchors every slide; otherwise the named slide must exist.
        foreach (var slide in slideId is null ? _deck.Slides : [SlideOf(slideId, "live.auto_anchor")])
        {
            var sentences = SentencesOf(slide);
            // A slide without sentences keeps whatever anchors it had.
            if (sentences.Count == 0) continue;
            var chips = ChipsOf(slide).Where(chip => chip.EffectId is null).ToList();
            // Earlier anchors of the title and points are replaced, while effects stay.
            slide.Live.RemoveAll(item => item.EffectId is null);
            // Chip i takes sentence i, and the surplus shares the last one. Example: a title and
            // two points over two sentences put the title on the first and both points on the
            // second.
            slide.Live.AddRange(chips.Select((chip, index) => chip with
            {
                StartToken = sentences[Math.Min(index, sentences.Count - 1)].StartToken,
                EndToken = sentences[Math.Min(index, sentences.Count - 1)].EndToken,
            }));
        }
    }

    /// <summary>The named elements of one slide with their frames; an element elsewhere is missing.</summary>
    private SelectionMovable MovableOf(string slideId, List<string> ids, string fn)
    {
        var slide = SlideOf(slideId, fn);
        // Frames come from the drawn slide, so an element without a stored frame reports where it
        // is drawn.
        var frames = FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1).Elements
            .ToDictionary(element => element.Id, element => element.Frame);
        // Every id must be on this slide; an unknown id or one on another slide faults with
        // TargetMissing.
        var elements = ids.Select(id => SlideOfElement(id, fn) == slide
            ? new MovableElement { Id = id, Frame = frames[id] }
            : throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no element {id}.", fn)).ToList();
        // Bounds is the union of the frames, an empty rectangle when there are no ids. Example:
        // 0,0 100x50 and 200,100 50x50 give 0,0 250x150.
        var bounds = elements.Count == 0 ? new RectValue() : new RectValue
        {
            X = elements.Min(element => element.Frame.X),
            Y = elements.Min(element => element.Frame.Y),
            Width = elements.Max(element => element.Frame.X + element.Frame.Width) - elements.Min(element => element.Frame.X),
            Height = elements.Max(element => element.Frame.Y + element.Frame.Height) - elements.Min(element => element.Frame.Y),
        };
        return new SelectionMovable { SlideId = slide.Id, Ids = ids.ToList(), Elements = elements, Bounds = bounds };
    }

    private SlideCues CuesOf(string slideId)
    {
        var slide = SlideOf(slideId, "slide.cues");
        var words = slide.Script.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Each cue's help quotes up to three words from its anchor, none when the anchor is past
        // the end; the kind title is Question for a poll and Definition for any other kind, and
        // the cue's choices are copied.
        return new SlideCues
        {
            SlideId = slide.Id,
            SlideIndex = _deck.Slides.IndexOf(slide),
            Hidden = slide.Hidden,
            Cues = slide.Cues.Select(cue => new CueChip
            {
                Cue = cue with { Choices = cue.Choices.ToList() },
                KindTitle = cue.Kind == "poll" ? "Question" : "Definition",
                ChipLabel = cue.Title,
                Help = $"Shown at “{string.Join(' ', words.Skip(cue.AnchorWordOffset).Take(3))}”.",
            }).ToList(),
        };
    }

    /// <summary>The text of a title or point as its editor reads it, drawn as the display list draws it.</summary>
    private TextModel TextModelOf(string id, string fn)
    {
        // Only titles and points have a text model; an unknown id or a placed object faults with
        // TargetMissing.
        var (slide, _) = ElementOf(id, fn);
        var element = FakeDisplay.Slide(slide, _deck.Width, _deck.Height, _deck.Look ?? "", _revision, 1).Elements.Single(item => item.Id == id);
        // Only the first drawn paragraph is read, and the model reports the text as one paragraph.
        var paragraph = element.Text!.Paragraphs[0];
        var runs = paragraph.Runs.Select(run => new EditTextRun
        {
            Text = run.Text, FontFamily = run.FontFamily, FontSize = run.FontSize, Bold = run.Bold, Italic = run.Italic, Color = run.Color,
        }).ToList();
        var text = string.Concat(runs.Select(run => run.Text));
        var look = FakeLooks.Find(_deck.Look);
        // Numbering wins over a bullet when deriving the list style; the typing run takes the
        // first run's formatting with no text, and the theme background prefers the slide's own
        // colour.
        return new TextModel
        {
            Id = id,
            SlideIndex = _deck.Slides.IndexOf(slide),
            Revision = _revision,
            Frame = element.Frame,
            Text = text,
            Alignment = paragraph.Alignment,
            VerticalAlignment = element.Text.VerticalAlignment,
            Runs = runs,
            Paragraphs = [new TextParagraphModel { Length = text.Length, Text = text, Bullet = paragraph.Bullet, MarginLeft = paragraph.MarginLeft, Indent = paragraph.Indent }],
            ListStyle = paragraph.Numbering is not null ? "numbered" : paragraph.Bullet is null ? "none" : "bullet",
            TypingRun = runs[0] with { Text = "" },
            Theme = new ThemeDefaults
            {
                FontFamily = runs[0].FontFamily ?? "",
                Foreground = new ColorValue { Hex = look.Foreground },
                Background = new ColorValue { Hex = slide.BackgroundHex ?? look.Background },
                Accent = new ColorValue { Hex = look.Accent },
                Look = look.Id,
            },
        };
    }

    /// <summary>The slide of an element that may be moved; a locked one refuses.</summary>
    private FakeSlide Movable(string? id, string fn)
    {
        var slide = SlideOfElement(id, fn);
        // A locked object faults with InvalidSelection; callers store frames on the returned
        // slide.
        return slide.Locked.Contains(id!) ? throw Failure(SlidesErrorCode.InvalidSelection, $"{id} is locked.", fn) : slide;
    }

    /// <summary>
    /// Point -1 reads the title.
    /// </summary>
    private string TextOf((FakeSlide Slide, int Point) element) => element.Point < 0 ? element.Slide.Title : element.Slide.Points[element.Point];

    /// <summary>Text elements as the native <c>elements.v1</c> clipboard fragment.</summary>
    private static string ElementsFragment(IEnumerable<string> texts) =>
        System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            // The fragment names its own format next to the element list, and each text is written
            // as a text element holding its value.
            writer.WriteString("ralvaliaNativeFormat", "elements.v1");
            writer.WriteStartArray("elements");
            foreach (var text in texts)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", "text");
                writer.WriteStartObject("text");
                writer.WriteString("value", text);
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }));

    /// <summary>
    /// The snapshot copies the list; its primary is the first id, or null when nothing is selected.
    /// </summary>
    private SelectionState SelectionOf() => new()
    {
        SlideIndex = _deck.SelectedIndex,
        ElementIds = _selected.ToList(),
        PrimaryId = _selected.FirstOrDefault(),
    };

    /// <summary>
    /// Undo and redo names come from the tops of the stacks, empty when a stack is empty.
    /// </summary>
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
        // Lookup goes through the deck's IndexOf, and a miss faults with NotFound.
        var index = _deck.IndexOf(slideId);
        return index >= 0 ? _deck.Slides[index] : throw Failure(SlidesErrorCode.NotFound, $"The deck has no slide {slideId}.", fn);
    }

    /// <summary>The placed object an id names, with its slide; null when no slide holds it.</summary>
    private (FakeSlide Slide, FakeElement Element)? PlacedOf(string? id)
    {
        // A linear scan over every slide's placed objects, ignoring case.
        foreach (var slide in _deck.Slides)
            if (slide.Elements.Find(element => string.Equals(element.Id, id, StringComparison.OrdinalIgnoreCase)) is { } placed)
                return (slide, placed);
        return null;
    }

    /// <summary>The table an id names, with its slide; an id that names no element is missing, one that names another element is no table.</summary>
    private (FakeSlide Slide, FakeElement Element) TableOf(string? id, string fn)
    {
        // A placed element that holds a table is returned with its slide.
        if (PlacedOf(id) is { Element.Table: not null } table) return table;
        // Faults with TargetMissing for an unknown id; a known element that is not a table reaches
        // the next line.
        SlideOfElement(id, fn);
        throw Failure(SlidesErrorCode.TargetKindConflict, $"{id} is not a table.", fn);
    }

    /// <summary>The slide of any element: a placed object, a title or a point.</summary>
    private FakeSlide SlideOfElement(string? id, string fn) => PlacedOf(id)?.Slide ?? ElementOf(id, fn).Slide;

    /// <summary>The words of any element: a table's cells, an equation's source, a chart's title; a shape or clip has none.</summary>
    private string TextOf(string id, string fn) => PlacedOf(id)?.Element is { } placed
        ? placed.Kind switch
        {
            "table" => placed.Table!.Text,
            "equation" => placed.Equation ?? "",
            "chart" => placed.Chart!.Title,
            _ => "",
        }
        : TextOf(ElementOf(id, fn));

    /// <summary>The title or point an id names, with its slide; the title gives point -1.</summary>
    private (FakeSlide Slide, int Point) ElementOf(string? elementId, string fn)
    {
        // On each slide the title is checked before the points, slides in order, and the first
        // match wins; case is ignored.
        foreach (var slide in _deck.Slides)
        {
            if (string.Equals(slide.TitleId, elementId, StringComparison.OrdinalIgnoreCase)) return (slide, -1);
            var point = slide.Points.Ids.ToList().FindIndex(id => string.Equals(id, elementId, StringComparison.OrdinalIgnoreCase));
            if (point >= 0) return (slide, point);
        }
        throw Failure(SlidesErrorCode.TargetMissing, $"The slide has no element {elementId}.", fn);
    }

    /// <summary>
    /// Word sets for matching: split on whitespace, surrounding punctuation trimmed, lowercased,
    /// and only words longer than three characters kept. Example: The quick, brown fox! gives quick
    /// and brown.
    /// </summary>
    private static HashSet<string> Words(string text) =>
        text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim('.', ',', ';', ':', '!', '?', '"', '\'', '(', ')').ToLowerInvariant())
            .Where(word => word.Length > 3)
            .ToHashSet();

    /// <summary>
    /// Undo names for edit ops; any op not listed is named Edit.
    /// </summary>
    private static string NameOf(string op) => op switch
    {
        "slide.add" or "slide.insert" => "Add Slide",
        "slide.delete" or "slide.delete_many" => "Delete Slide",
        "element.delete" => "Delete",
        "element.set_text" or "element.set_text_model" or "element.insert_text" => "Typing",
        _ => "Edit",
    };

    /// <summary>The deck as the JSON <see cref="FakeSlidesCore.OpenRecoveryCopyAsync"/> reads.</summary>
    private static string WriteSlides(string? title, IEnumerable<FakeSlide> slides) =>
        System.Text.Encoding.UTF8.GetString(Json(writer =>
        {
            // Recovery names are PascalCase, while the clipboard uses camelCase through the same
            // WriteSlide.
            writer.WriteString("Title", title ?? "");
            writer.WriteStartArray("Slides");
            // No elements are passed, so transitions, builds, formats and placed objects are left
            // out.
            foreach (var slide in slides) WriteSlide(writer, slide, ["Id", "Title", "Script", "Hidden", "BackgroundHex", "Points"], null);
            writer.WriteEndArray();
        }));

    private static byte[] Json(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray, which flushes its buffered bytes into the stream,
        // so the array holds the whole document.
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Every document is one object, and callers write only its members.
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
        // names gives the six property names by position, so one writer serves both the recovery
        // and the clipboard form.
        writer.WriteString(names[0], slide.Id);
        writer.WriteString(names[1], slide.Title);
        writer.WriteString(names[2], slide.Script);
        writer.WriteBoolean(names[3], slide.Hidden);
        // A slide without a background of its own writes no background member.
        if (slide.BackgroundHex is { } background)
        {
            // A colour as the slide's authored background reads it: {"hex": …}.
            writer.WriteStartObject(names[4]);
            writer.WriteString("hex", background);
            writer.WriteEndObject();
        }
        writer.WriteStartArray(names[5]);
        foreach (var point in slide.Points) writer.WriteStringValue(point);
        writer.WriteEndArray();
        // Only the clipboard form passes elements, so everything below is absent from recovery
        // files.
        if (elements is not null)
        {
            // The transition and the builds, as the slide settings read them.
            writer.WriteStartObject("transition");
            writer.WriteString("kind", slide.TransitionKind);
            writer.WriteNumber("duration", slide.TransitionDuration);
            if (slide.AdvanceAfter is { } advanceAfter) writer.WriteNumber("advanceAfter", advanceAfter);
            writer.WriteEndObject();
            writer.WriteStartObject("editing");
            writer.WritePropertyName("builds");
            JsonSerializer.Serialize(writer, slide.Builds, SlidesJsonContext.Default.ListBuildValue);
            writer.WriteEndObject();
            writer.WriteStartArray("elements");
            // Drawn pieces whose id differs from their source, such as a box under a title, are
            // skipped.
            foreach (var element in elements.Where(element => element.Id == element.SourceId))
            {
                var placed = slide.Elements.Find(item => item.Id == element.Id);
                var format = slide.Formats.GetValueOrDefault(element.Id);
                writer.WriteStartObject();
                writer.WriteString("id", element.Id);
                writer.WriteString("kind", placed?.Kind ?? element.Kind);
                if (format?.Name is { } name) writer.WriteString("name", name);
                if (placed?.AssetId is { } assetId) writer.WriteString("assetID", assetId);
                // Text elements and shapes get a shape block: a rectangle with stroke width 0
                // unless a format sets them.
                if (element.Kind == "text" || placed?.Kind == "shape")
                {
                    // A title or point is a text box: a rectangle with no fill until one is given.
                    writer.WriteStartObject("shape");
                    writer.WriteString("preset", format?.Preset ?? "rect");
                    if (format?.Fill is { } fill) WriteColor(writer, "fill", fill);
                    if (format?.Stroke is { } stroke) WriteColor(writer, "stroke", stroke);
                    writer.WriteNumber("strokeWidth", format?.StrokeWidth ?? 0);
                    writer.WriteEndObject();
                }
                if (placed?.Table is { } table)
                {
                    // A table's authored form is its whole range as a copy holds it: words, sizes, formats, merges and style.
                    writer.WritePropertyName("table");
                    JsonSerializer.Serialize(writer, table.Copy(null, "clip.copy"), TableJsonContext.Default.TableClipboardValue);
                }
                writer.WriteStartObject("frame");
                writer.WriteNumber("x", element.Frame.X);
                writer.WriteNumber("y", element.Frame.Y);
                writer.WriteNumber("width", element.Frame.Width);
                writer.WriteNumber("height", element.Frame.Height);
                writer.WriteEndObject();
                writer.WriteNumber("rotation", element.Rotation);
                writer.WriteStartObject("editing");
                writer.WriteBoolean("isLocked", element.Locked);
                // A drawn element that is not editable is marked as decoration.
                if (!element.Editable) writer.WriteString("placeholderRole", "decoration");
                if (placed?.Media is { } media)
                {
                    writer.WritePropertyName("media");
                    JsonSerializer.Serialize(writer, media, SlidesJsonContext.Default.MediaEditingValue);
                }
                if (placed?.Chart is { } chart)
                {
                    writer.WritePropertyName("chart");
                    JsonSerializer.Serialize(writer, chart, SlidesJsonContext.Default.ChartDataValue);
                }
                if (placed?.Equation is { } equation)
                {
                    writer.WriteStartObject("equation");
                    writer.WriteString("source", equation);
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
                // Text is flattened into one value and one plain run, so run formatting is not
                // written.
                if (element.Text is { } text)
                {
                    var value = string.Concat(text.Paragraphs.SelectMany(paragraph => paragraph.Runs).Select(run => run.Text));
                    writer.WriteStartObject("text");
                    writer.WriteString("value", value);
                    writer.WriteStartArray("runs");
                    writer.WriteStartObject();
                    writer.WriteString("text", value);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                if (element.Math is { } math)
                {
                    // An equation's one run carries its size and colour.
                    writer.WriteStartObject("text");
                    writer.WriteStartArray("runs");
                    writer.WriteStartObject();
                    writer.WriteString("text", math.Latex);
                    writer.WriteNumber("fontSize", math.FontSize);
                    WriteColor(writer, "color", math.Color);
                    writer.WriteEndObject();
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    /// <summary>A colour as the authored data holds it: {"hex": …, "opacity": …}.</summary>
    private static void WriteColor(Utf8JsonWriter writer, string name, ColorValue color)
    {
        writer.WriteStartObject(name);
        writer.WriteString("hex", color.Hex);
        writer.WriteNumber("opacity", color.Opacity);
        writer.WriteEndObject();
    }

    private static List<FakeSlide> ReadSlides(JsonElement slides, params string[] names) =>
        slides.EnumerateArray().Select(item =>
        {
            // Id, title and script are required, and a missing one throws KeyNotFoundException,
            // which the paste turns into ClipboardInvalid; hidden and background are optional.
            var slide = new FakeSlide
            {
                Id = item.GetProperty(names[0]).GetString() ?? "",
                Title = item.GetProperty(names[1]).GetString() ?? "",
                Script = item.GetProperty(names[2]).GetString() ?? "",
                Hidden = item.TryGetProperty(names[3], out var hidden) && hidden.GetBoolean(),
                BackgroundHex = item.TryGetProperty(names[4], out var background) ? background.GetProperty("hex").GetString() : null,
            };
            if (item.TryGetProperty(names[5], out var points))
                slide.Points.AddRange(points.EnumerateArray().Select(point => point.GetString() ?? ""));
            // Slides written without elements keep only these fields.
            if (item.TryGetProperty("elements", out var elements)) ReadElements(item, elements, slide);
            return slide;
        }).ToList();

    /// <summary>
    /// The transition, builds, placed objects and formats of a slide as the clipboard writes them;
    /// the title and points themselves come from the slide's own fields.
    /// </summary>
    private static void ReadElements(JsonElement item, JsonElement elements, FakeSlide slide)
    {
        var context = SlidesJsonContext.Default;
        if (item.TryGetProperty("transition", out var transition))
        {
            // A transition block needs a kind and a duration; automatic advance is optional.
            slide.TransitionKind = transition.GetProperty("kind").GetString() ?? "none";
            slide.TransitionDuration = transition.GetProperty("duration").GetDouble();
            slide.AdvanceAfter = transition.TryGetProperty("advanceAfter", out var after) ? after.GetDouble() : null;
        }
        if (item.TryGetProperty("editing", out var authored) && authored.TryGetProperty("builds", out var builds))
            slide.Builds.AddRange(builds.Deserialize(context.ListBuildValue) ?? []);
        // The title and points are the slide's text elements, in order, and keep their ids.
        var texts = elements.EnumerateArray().Where(element => element.GetProperty("kind").GetString() == "text")
            .Select(element => element.GetProperty("id").GetString() ?? "").ToList();
        // Title and point ids are restored only when the text elements number one title plus every
        // point; otherwise the ids are left as the new slide made them.
        if (texts.Count == slide.Points.Count + 1)
        {
            slide.TitleId = texts[0];
            slide.Points.KeepIds(texts.Skip(1));
        }
        foreach (var element in elements.EnumerateArray())
        {
            var id = element.GetProperty("id").GetString() ?? "";
            var kind = element.GetProperty("kind").GetString();
            var editing = element.GetProperty("editing");
            // Every element needs an editing block with isLocked; lock and name are kept by id,
            // for text elements too.
            if (editing.GetProperty("isLocked").GetBoolean()) slide.Locked.Add(id);
            if (element.TryGetProperty("name", out var name)) slide.FormatOf(id).Name = name.GetString();
            if (element.TryGetProperty("shape", out var shape))
            {
                var format = slide.FormatOf(id);
                format.Preset = shape.GetProperty("preset").GetString();
                format.Fill = shape.TryGetProperty("fill", out var fill) ? fill.Deserialize(context.ColorValue) : null;
                format.Stroke = shape.TryGetProperty("stroke", out var stroke) ? stroke.Deserialize(context.ColorValue) : null;
                format.StrokeWidth = shape.GetProperty("strokeWidth").GetDouble();
            }
            // Only these kinds become placed objects; text elements stop after their lock, name
            // and shape format.
            if (kind is not ("shape" or "image" or "media" or "table" or "chart" or "equation")) continue;
            // A frame that reads as null becomes an empty rectangle.
            var frame = element.GetProperty("frame").Deserialize(context.RectValue) ?? new RectValue();
            // A table is rebuilt from its copied range and fitted to the frame's size.
            var placed = new FakeElement
            {
                Id = id, Kind = kind, Frame = frame,
                AssetId = element.TryGetProperty("assetID", out var asset) ? asset.GetString() : null,
                Media = editing.TryGetProperty("media", out var media) ? media.Deserialize(context.MediaEditingValue) : null,
                Chart = editing.TryGetProperty("chart", out var chart) ? chart.Deserialize(context.ChartDataValue) : null,
                Equation = editing.TryGetProperty("equation", out var equation) ? equation.GetProperty("source").GetString() : null,
                Table = element.TryGetProperty("table", out var table)
                    ? FakeTable.From(table.Deserialize(TableJsonContext.Default.TableClipboardValue)!, frame.Width, frame.Height) : null,
            };
            if (kind == "equation")
            {
                // An equation's one run carries its size and colour.
                var run = element.GetProperty("text").GetProperty("runs")[0];
                placed.EquationSize = run.GetProperty("fontSize").GetDouble();
                placed.EquationColor = run.GetProperty("color").Deserialize(context.ColorValue);
            }
            slide.Elements.Add(placed);
        }
    }

    /// <summary>
    /// Every refusal from this class carries the Rejected status and the function name.
    /// </summary>
    internal static SlidesException Failure(SlidesErrorCode code, string message, string fn) =>
        new(code, message, null, SlidesStatus.Rejected, fn);

    // -- Calls -----------------------------------------------------------------

    private Task<T> Read<T>(Func<T> read, CancellationToken cancellationToken) => Run(read, cancellationToken);

    /// <summary>Runs a content change: the deck before it goes on the undo stack, and a failed change leaves no trace.</summary>
    private Task<T> Mutate<T>(string fn, string name, Func<T> change, CancellationToken cancellationToken) =>
        Run(() =>
        {
            // The deck, the selection and the redo entries are captured before anything changes,
            // so a failure can put them back.
            var before = _deck.Clone();
            var selected = _selected.ToList();
            // ToArray lists the redo stack top first; pushing it back in reverse restores the
            // original order.
            var redo = _redo.ToArray();
            try
            {
                _undo.Push((before, name));
                _redo.Clear();
                // The revision rises before the change runs, so results built inside the change
                // report the new value, and Story and ApplyQuickDeck compare expected revisions
                // against one less.
                _revision++;
                var result = change();
                // Dirty is set and Changed raised only after the change succeeds.
                _dirty = true;
                Raise(fn);
                return result;
            }
            catch
            {
                // Undoes the push, the cleared redo stack, the revision and the deck, then
                // rethrows for Run to turn into a faulted task; no Changed is raised for a
                // failure.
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
        // Cancellation is checked only before the call starts; once inside, the call runs to the
        // end.
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // The work runs synchronously under the lock, and the returned task is already
                // complete.
                return Task.FromResult(call());
            }
        }
        catch (Exception e)
        {
            // Any exception, disposal included, becomes a faulted task, so callers see errors when
            // they await.
            return Task.FromException<T>(e);
        }
    }

    private void Bump(string fn)
    {
        // Raises the revision outside Mutate, for undo, redo and match choices.
        _revision++;
        Raise(fn);
    }

    /// <summary>
    /// The event carries the function name and the revision after the change.
    /// </summary>
    private void Raise(string fn) => Changed?.Invoke(this, new SlidesChangedEventArgs(fn, _revision));
}
