/*
 * Implements ISlidesCore in memory. Text calls split the talk with FakeText, look and set queries
 * build their results from the FakeLooks and FakeTemplateSets tables, and previews are drawn by
 * FakeDisplay. Each call that yields a deck wraps its FakeSlidesDocument in Track, which appends
 * it to a list that Documents exposes and Dispose walks. The .pdf branch of OpenAsync reads pages
 * through the optional IPdfImport and then reuses OpenPdfAsync. CallAsync answers a handful of
 * function names by a JSON round-trip and fails every other name with UnknownFunction.
 */
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// An in-memory stand-in for the engine, for consumers' tests.
///
/// It does not ask a model to write and does not parse a PowerPoint part;
/// what it composes is a fixed stand-in, and <see cref="InfoAsync"/>
/// reports <c>Meaning=false</c>.
/// </summary>
public sealed class FakeSlidesCore : ISlidesCore, IDisposable
{
    /// <summary>
    /// Optional page reader; while it is null, opening a .pdf path throws PdfNeedsHost instead of
    /// building a deck.
    /// </summary>
    private readonly IPdfImport? _pdfImport;
    /// <summary>
    /// Shared by every deck-producing call through Track; entries are only ever appended, and
    /// Dispose disposes each of them.
    /// </summary>
    private readonly List<FakeSlidesDocument> _documents = new();

    public FakeSlidesCore(IPdfImport? pdfImport = null)
    {
        _pdfImport = pdfImport;
    }

    /// <summary>Deterministic, so tests can assert on it.</summary>
    public bool IsAvailable => true;

    /// <summary>Documents this core has handed out, in order — a test's view.</summary>
    public IReadOnlyList<FakeSlidesDocument> Documents => _documents;

    /// <summary>
    /// Returns the same fixed record on each call. Listing a name in Functions does not make
    /// CallAsync answer it: CallAsync handles only the two set names, writer.draft_preview,
    /// quickdeck.designs and rules.decide.
    /// </summary>
    public Task<SlidesInfo> InfoAsync(CancellationToken cancellationToken = default)
    {
        var info = new SlidesInfo
        {
            ApiVersion = 1,
            MacSource = "fake",
            Functions =
            [
                "slides.info",
                "talk.ideas",
                "talk.paragraphs",
                "writer.draft",
                "writer.draft_preview",
                "composer.titlePreview",
                "sets.list",
                "sets.previews",
                "deck.from_drafts",
                "deck.summary",
                "slide.display_list",
                "talk.projection",
                "talk.edit",
                "talk.flush",
                "edit.apply",
                "edit.undo",
                "edit.redo",
                "looks.list",
                "looks.previews",
                "looks.apply",
                "match.run",
                "match.keep",
                "match.reject",
                "match.apply",
                "import.review",
                "import.report",
                "cue.anchor",
                "details.facts",
                "present.plan",
                "record.plan",
                "clip.copy",
                "clip.paste",
                "clip.export",
                "clip.import",
                "asset.bytes",
                "asset.add",
                "slide.frames",
                "slide.cues",
                "selection.movable",
                "element.text_model",
                "element.set_text_model",
                "deck.checkpoint",
                "live.story",
                "live.anchor.set",
                "live.anchor.remove",
                "live.effect.add",
                "live.effect.set",
                "live.effect.remove",
                "live.auto_anchor",
                "live.settings.set",
                "live.preview",
                "live.session.begin",
                "live.session.command",
                "live.session.end",
                "annotation.enter",
                "annotation.scene",
                "annotation.commit",
                "annotation.undo",
                "annotation.erase",
                "annotation.clear",
                "annotation.snapshot",
                "annotation.save_to_slide",
                "annotation.playful",
                "annotation.set_underlays",
                "annotation.update_anchors",
                "annotation.audience_display_list",
                "annotation.preview_display_list",
                "annotation.underlay_display_list",
                "table.apply",
                "table.preview",
                "table.copy",
                "quickdeck.designs",
                "quickdeck.source",
                "quickdeck.plan",
                "quickdeck.apply",
                "quickdeck.accept_suggestion",
                "rules.decide"
            ],
            Writer = "quick",
            Meaning = false
        };
        return Task.FromResult(info);
    }

    /// <summary>
    /// Count and Starts come from the same paragraph split, so Starts always has Count entries,
    /// each the offset where that paragraph begins in text.
    /// </summary>
    public Task<TalkIdeasResult> TalkIdeasAsync(string text, CancellationToken cancellationToken = default)
    {
        var paragraphs = FakeText.Paragraphs(text);
        return Task.FromResult(new TalkIdeasResult
        {
            Count = paragraphs.Count,
            Starts = paragraphs.Select(item => item.Start).ToList()
        });
    }

    /// <summary>
    /// The layout depends only on position: index 0 gives "title", any other index gives "points".
    /// The title is the paragraph's first seven words. The first sentence is skipped and up to the
    /// next four sentences become points, each cut to ten words; for example, a six-sentence
    /// paragraph yields points from sentences two to five.
    /// </summary>
    public Task<WriterDraftResult> WriterDraftAsync(string paragraph, int index,
        string? look = null, CancellationToken cancellationToken = default)
    {
        var sentences = FakeText.Sentences(paragraph);
        var draft = new SlideDraft
        {
            Layout = index == 0 ? "title" : "points",
            Title = FakeText.FirstWords(paragraph, 7),
            Script = paragraph
        };
        foreach (var sentence in sentences.Skip(1).Take(4))
        {
            draft.Points.Add(new DraftPoint { Text = FakeText.FirstWords(sentence, 10) });
        }
        return Task.FromResult(new WriterDraftResult { Draft = draft });
    }

    /// <summary>
    /// One entry per FakeLooks.All tuple, in table order, each converted by LookInfoOf.
    /// </summary>
    public Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default)
    {
        var result = new LooksList();
        foreach (var look in FakeLooks.All)
        {
            result.Looks.Add(LookInfoOf(look));
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Builds the same split as TalkIdeasAsync, so Count, IdeaCount and the number of ranges all
    /// agree.
    /// </summary>
    public Task<TalkParagraphs> TalkParagraphsAsync(string text, CancellationToken cancellationToken = default)
    {
        var paragraphs = FakeText.Paragraphs(text);
        var result = new TalkParagraphs { Count = paragraphs.Count };

        for (var index = 0; index < paragraphs.Count; index++)
        {
            result.Paragraphs.Add(new TalkParagraphRange
            {
                Index = index,
                Text = paragraphs[index].Text,
                Start = paragraphs[index].Start,
                Length = paragraphs[index].Text.Length
            });
        }

        result.IdeaCount = paragraphs.Count;
        return Task.FromResult(result);
    }

    /// <summary>
    /// Every look is previewed on a one-off title slide at 1280 by 720, with null as the current
    /// look, so no set is marked current by a matching id.
    /// </summary>
    public Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(PreviewsOf(
            new FakeSlide { Title = "Your title", Script = "" }, 1280, 720, null));
    }

    /// <summary>
    /// Uncomposed catalog: the sets without their drawn previews, unlike the composed overload
    /// below.
    /// </summary>
    public Task<TemplateSetCatalog> TemplateSetsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(FakeTemplateSets.Catalog(composed: false));

    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(
        CancellationToken cancellationToken = default)
        => Task.FromResult(FakeTemplateSets.Catalog(composed: true));

    /// <summary>
    /// Keeps only the set whose Id equals request.SetId, so an id matching no set returns an empty
    /// Sets list. CallAsync, by contrast, filters only when SetId is non-empty.
    /// </summary>
    public Task<TemplateSetCatalog> TemplateSetsPreviewsAsync(
        TemplateSetPreviewRequest request,
        CancellationToken cancellationToken = default)
    {
        var catalog = FakeTemplateSets.Catalog(composed: true);
        catalog.Sets.RemoveAll(set => set.Id != request.SetId);
        return Task.FromResult(catalog);
    }

    public Task<ComposerTitlePreview> ComposerTitlePreviewAsync(
        string talk, CancellationToken cancellationToken = default)
    {
        // Only the first 1500 characters are split, so in a 2000-character talk the last 500 are
        // never examined. A blank first paragraph makes the preview a sample with placeholder
        // title and subtitle; otherwise the title is its first seven words and Subtitle stays
        // null.
        var first = FakeText.Paragraphs(talk.Length > 1500 ? talk[..1500] : talk).FirstOrDefault().Text;
        var sample = string.IsNullOrWhiteSpace(first);
        var preview = new ComposerTitlePreview
        {
            IsSample = sample,
            Title = sample ? "Your title" : FakeText.FirstWords(first, 7),
            Subtitle = sample ? "A line that sets the scene" : null
        };
        // Each look gets a title-slide preview drawn with the same title, kicker and subtitle,
        // differing only by look id.
        foreach (var look in FakeLooks.All)
        {
            preview.Looks.Add(new LookTitlePreview
            {
                Id = look.Id,
                Name = look.Name,
                Background = new ColorValue { Hex = look.Background },
                Preview = FakeDisplay.TitleSlide(
                    preview.Title, preview.Kicker, preview.Subtitle, 1280, 720, look.Id)
            });
        }

        return Task.FromResult(preview);
    }

    public Task<ISlidesDocument> NewAsync(NewDeckOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Without a SetId the options, possibly null, go to FakeDeckState.Welcome unchanged.
        var setId = options?.SetId;
        if (setId is not null)
        {
            // Looks the set up in the uncomposed catalog; Single throws InvalidOperationException
            // if no set, or more than one, has that id.
            var set = FakeTemplateSets.Catalog(composed: false).Sets.Single(item => item.Id == setId);
            // options cannot be null here because setId was read from it. The set id becomes the
            // look, and an explicit Title is kept; otherwise academic sets use the set's name and
            // other collections use "Untitled presentation".
            options = options! with
            {
                Look = setId,
                Title = options.Title ?? (set.Collection == "academic" ? set.Name : "Untitled presentation")
            };
        }
        return Task.FromResult<ISlidesDocument>(
            Track(new FakeSlidesDocument(FakeDeckState.Welcome(options))));
    }

    public async Task<SlidesOpened> OpenAsync(string path, CancellationToken cancellationToken = default)
    {
        // Lower-casing lets ".PPTX" match the cases below; a path with no extension yields an
        // empty string and falls to the default branch, whose message then says "this file".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            case ".key":
                // Keynote files are always rejected with guidance, whether or not a PDF reader was
                // supplied.
                throw new SlidesException(SlidesErrorCode.KeynoteExportRequired,
                    "Open this deck in Keynote, then choose File → Export To → PowerPoint. Import the exported .pptx to keep supported objects editable. PDF export preserves page appearance, but its contents cannot be edited individually. Direct .key import is not available.",
                    "keynoteExportRequired", SlidesStatus.Rejected, "ralvalia_slides_open");

            case ".pdf":
                // A real PDF goes through the host's reader; without one,
                // the host is asked to read it.
                if (_pdfImport is not null)
                {
                    // The pages read by the host are passed to OpenPdfAsync, so a PDF opened here
                    // becomes the same deck as one built from a page request directly.
                    var pages = await _pdfImport.ReadAsync(path, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    return await OpenPdfAsync(pages, cancellationToken).ConfigureAwait(false);
                }
                throw new SlidesException(SlidesErrorCode.PdfNeedsHost,
                    "A PDF is read by the host.", "pdfNeedsHost",
                    SlidesStatus.Rejected, "ralvalia_slides_open");

            case ".sayaslides":
            case ".pptx":
            case ".ppsx":
            case ".potx":
            case ".pptm":
            case ".ppsm":
            case ".potm":
                // Stand-ins: the file itself is not parsed.
                var title = Path.GetFileNameWithoutExtension(path);
                // Every supported file opens as the same three slides; only the deck title
                // changes, taken from the file name, so "Talk.pptx" gives a deck titled "Talk".
                var deck = FakeDeckState.FromTitles(title, new[]
                {
                    ("Welcome", "Hello and welcome."),
                    ("Why this matters", "Here is why this matters. It is short."),
                    ("Thank you", "Thank you for listening.")
                });
                // Native files report no simplification line; the PowerPoint formats always report
                // one.
                var report = new ImportReport
                {
                    SourceFormat = ext == ".sayaslides" ? "RALVALIA" : "PowerPoint OOXML",
                    Line = ext == ".sayaslides" ? null : "A few styles were simplified."
                };
                // The path is handed to the document only for .sayaslides; imported PowerPoint
                // files get null.
                return new SlidesOpened(
                    Track(new FakeSlidesDocument(deck, ext == ".sayaslides" ? path : null, report)),
                    report);

            default:
                throw new SlidesException(SlidesErrorCode.UnsupportedFormat,
                    $"Cannot import {(ext.Length > 0 ? ext : "this file")}. Choose a PowerPoint (.pptx), PDF, or RALVALIA Slides (.sayaslides) file.",
                    "unsupportedFormat", SlidesStatus.Rejected, "ralvalia_slides_open");
        }
    }

    /// <summary>
    /// Expects JSON with a Title string and a Slides array whose items each have Id, Title and
    /// Script; a JSON null string becomes "". A missing property raises KeyNotFoundException and a
    /// value of the wrong kind raises InvalidOperationException, and both are turned into
    /// InvalidDocument below.
    /// </summary>
    public Task<SlidesOpened> OpenRecoveryCopyAsync(string path, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before reading, and throws directly rather than returning
        // a faulted task.
        cancellationToken.ThrowIfCancellationRequested();

        FakeDeckState deck;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var slides = new List<FakeSlide>();
            foreach (var slide in root.GetProperty("Slides").EnumerateArray())
            {
                slides.Add(new FakeSlide
                {
                    Id = slide.GetProperty("Id").GetString() ?? "",
                    Title = slide.GetProperty("Title").GetString() ?? "",
                    Script = slide.GetProperty("Script").GetString() ?? ""
                });
            }
            // The deck is built only after every slide has parsed, so a failure partway through
            // leaves nothing half-built.
            deck = new FakeDeckState { Title = root.GetProperty("Title").GetString() ?? "" };
            deck.Slides.AddRange(slides);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            // The listed failures come back as a faulted task, surfacing on await; exception types
            // outside the filter escape the method directly.
            return Task.FromException<SlidesOpened>(new SlidesException(
                SlidesErrorCode.InvalidDocument,
                $"This is not a RALVALIA Slides deck: {e.Message}",
                "invalidDocument", SlidesStatus.Rejected, "ralvalia_slides_open"));
        }

        // A recovered deck reports its format with no Line.
        var report = new ImportReport { SourceFormat = "RALVALIA" };
        return Task.FromResult(new SlidesOpened(
            Track(new FakeSlidesDocument(deck, null, report)),
            report));
    }

    public Task<SlidesOpened> OpenPdfAsync(PdfPagesRequest pages, CancellationToken cancellationToken = default)
    {
        // One slide per page, in page order; the deck title is pages.Title.
        var deck = FakeDeckState.FromTitles(pages.Title, pages.Pages.Select((page, index) =>
        {
            // The lead words as the title; the notes, or else the page
            // text, as the script.
            var head = FakeText.FirstWords(page.Text, 8);
            // The pattern also rejects a null head, so a page with no usable text is titled by its
            // one-based position; a blank third page becomes "Page 3".
            var title = head is { Length: > 0 } ? head : $"Page {index + 1}";
            // Speaker notes win over page text whenever they are not null, even if they are empty.
            return (title, page.Notes ?? page.Text);
        }));

        var report = new ImportReport
        {
            SourceFormat = "PDF",
            Line = "Each page stays a picture; your words come from the page text."
        };
        return Task.FromResult(new SlidesOpened(
            Track(new FakeSlidesDocument(deck, null, report)),
            report));
    }

    public Task<string> CallAsync(string fn, string requestJson,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The seam a real binding takes an unknown function across, so the
        // tests can exercise it: honour a name this fake knows, and throw
        // the same error a binding would.
        if (fn == "sets.list" || fn == "sets.previews")
        {
            // The catalog is composed only for "sets.previews"; "sets.list" gets the plain
            // catalog.
            var catalog = FakeTemplateSets.Catalog(fn == "sets.previews");
            var request = JsonSerializer.Deserialize(
                requestJson, SlidesJsonContext.Default.TemplateSetPreviewRequest);
            // A JSON null request, a null SetId or an empty one returns the whole catalog; any
            // other id keeps only the matching set, possibly none.
            if (request?.SetId is { Length: > 0 } id)
            {
                catalog.Sets.RemoveAll(set => set.Id != id);
            }
            return Task.FromResult(JsonSerializer.Serialize(
                catalog, SlidesJsonContext.Default.TemplateSetCatalog));
        }

        // A draft is drawn as the slide it becomes: its title over its points, in the look.
        if (fn == "writer.draft_preview")
        {
            // A request body of JSON null falls back to a default request; the draft is drawn at
            // 1280 by 720 with revision 0 and the request's own look and scale.
            var request = JsonSerializer.Deserialize(requestJson, SlidesJsonContext.Default.DraftPreviewRequest)
                ?? new DraftPreviewRequest();
            var slide = new FakeSlide { Id = "draft", Title = request.Draft.Title, Script = request.Draft.Script };
            slide.Points.AddRange(request.Draft.Points.Select(point => point.Text));
            return Task.FromResult(JsonSerializer.Serialize(
                FakeDisplay.Slide(slide, 1280, 720, request.Look, revision: 0, request.Scale), SlidesJsonContext.Default.DisplayList));
        }

        // The Quick Deck designs are the looks, each previewed on a title slide.
        if (fn == "quickdeck.designs")
        {
            // The same look previews as LooksPreviewsAsync, drawn on a title slide that has no
            // script set.
            return Task.FromResult(JsonSerializer.Serialize(
                PreviewsOf(new FakeSlide { Title = "Your title" }, 1280, 720, null), SlidesJsonContext.Default.LooksPreviews));
        }

        // "Design this for me": the rules decide from the element and its neighbours the request
        // carries.
        if (fn == "rules.decide")
        {
            // Uses the auto-style JSON context rather than SlidesJsonContext for both the request
            // and the result.
            var request = JsonSerializer.Deserialize(requestJson, AutoStyleJsonContext.Default.AutoStyleRequest)
                ?? new AutoStyleRequest();
            return Task.FromResult(JsonSerializer.Serialize(
                FakeAutoStyle.Decide(request), AutoStyleJsonContext.Default.AutoStyleResult));
        }

        // Any other name gives a faulted task; the error repeats the requested name in its message
        // and passes it as the last argument.
        return Task.FromException<string>(new SlidesException(
            SlidesErrorCode.UnknownFunction,
            $"The fake knows no function '{fn}'.",
            "unknownFunction", -1, fn));
    }

    /// <summary>
    /// Disposes every document ever handed out; the list is not cleared, so Documents still lists
    /// them afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var document in _documents)
        {
            document.Dispose();
        }
    }

    /// <summary>
    /// For each look, in table order, draws the selected slide's tiles and copies the look's
    /// colours; IsCurrent ignores case, so a current look of "DARK" marks the look with id "dark".
    /// </summary>
    internal static LooksPreviews PreviewsOf(FakeSlide selected, double width, double height,
        string? currentLook)
    {
        var result = new LooksPreviews { CurrentLook = currentLook };
        foreach (var look in FakeLooks.All)
        {
            var set = new LookPreviewSet
            {
                Id = look.Id,
                Name = look.Name,
                Fields = look.Fields,
                Background = new ColorValue { Hex = look.Background },
                Foreground = new ColorValue { Hex = look.Foreground },
                Accent = new ColorValue { Hex = look.Accent },
                IsCurrent = string.Equals(look.Id, currentLook, StringComparison.OrdinalIgnoreCase)
            };
            set.Previews.AddRange(FakeDisplay.Tiles(selected, width, height, look.Id));
            // Adds one slot background per preview tile so SlotBackgrounds and Previews line up
            // index by index; every slot gets the look's single background colour.
            for (var n = 0; n < set.Previews.Count; n++)
            {
                set.SlotBackgrounds.Add(new ColorValue { Hex = look.Background });
            }

            result.Looks.Add(set);
        }
        return result;
    }

    /// <summary>
    /// One entry of the display palette: its id, its name, its colours
    /// and its fields.
    /// </summary>
    internal static LookInfo LookInfoOf((string Id, string Name,
        string Background, string Foreground, string Accent, int Fields) look) =>
        new()
        {
            Id = look.Id,
            Name = look.Name,
            Fields = look.Fields,
            Background = new ColorValue { Hex = look.Background },
            Foreground = new ColorValue { Hex = look.Foreground },
            Accent = new ColorValue { Hex = look.Accent }
        };

    /// <summary>
    /// Returns its argument so callers can record and hand out a document in one expression.
    /// </summary>
    private FakeSlidesDocument Track(FakeSlidesDocument document)
    {
        _documents.Add(document);
        return document;
    }
}
