/*
 * Tests for the slides core: the JSON shape of its contracts, editing and undo in the fake core
 * with the readers built on it, error codes, and smart slides over a fake Worker. The edit tests
 * go through one open document: edits return results, DeckSummaryAsync and the display lists show
 * their effect, and Changed reports each new revision. The smart slides test runs the service
 * against an HTTP handler that echoes the request's prompt field, so the reply's provenance shows
 * what was sent.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Tests.CoreSlides;

public sealed class SlidesCoreTests
{
    [Fact]
    public void Contracts_travel_in_the_wire_shape_the_native_document_sends_and_reads()
    {
        // Serialized through the source-generated context, the names come out in camel case and
        // unset properties are left out, so only op, slideId and hidden appear.
        var sent = JsonSerializer.Serialize(
            new EditApplyRequest { Command = new EditCommand { Op = "slide.hide", SlideId = "S1", Hidden = true } },
            SlidesJsonContext.Default.EditApplyRequest);
        Assert.Equal("""{"command":{"op":"slide.hide","slideId":"S1","hidden":true}}""", sent);

        var summary = JsonSerializer.Deserialize("""
            {"revision":7,"title":"Talk","width":1920,"height":1080,"look":"minimal","dirty":true,"canUndo":true,
             "slides":[{"id":"S1","index":0,"number":1,"title":"Hi","hidden":true,"thumbKey":"k1","words":3}],
             "selection":{"slideIndex":0,"elementIds":["S1#title"],"primaryId":"S1#title"}}
            """, SlidesJsonContext.Default.DeckSummary)!;
        Assert.Equal((7L, 1920d, 1080d, "minimal"), (summary.Revision, summary.Width, summary.Height, summary.Look));
        Assert.Equal(("S1", 1, true, "k1", 3), (summary.Slides[0].Id, summary.Slides[0].Number, summary.Slides[0].Hidden,
            summary.Slides[0].ThumbKey, summary.Slides[0].Words));
        Assert.Equal("S1#title", summary.Selection.PrimaryId);

        // Display elements name the source id in snake case (source_id), unlike the camel-case
        // summary, and it still fills SourceId.
        var display = JsonSerializer.Deserialize("""{"revision":7,"slideId":"S1","elements":[{"id":"e","source_id":"S1#title","kind":"text"}]}""",
            SlidesJsonContext.Default.DisplayList)!;
        Assert.Equal("S1#title", display.Elements[0].SourceId);
        // A colour given only as hex counts as fully opaque.
        Assert.Equal(1d, new ColorValue { Hex = "FFFFFF" }.Opacity);
    }

    [Fact]
    public async Task A_new_deck_takes_an_edit_undoes_it_and_redraws_through_the_fake_core()
    {
        using var core = new FakeSlidesCore();
        // A new deck starts with one slide titled "Welcome", as the summary below shows.
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var changes = new List<long>();
        document.Changed += (_, change) => changes.Add(change.Revision);

        // Adding a slide appends it after the first, moves the selection to index 1, marks the
        // deck dirty and allows an undo.
        var added = await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        var summary = await document.DeckSummaryAsync();
        Assert.Equal(["Welcome", "Results"], summary.Slides.Select(slide => slide.Title));
        Assert.Equal((1, true, true), (summary.Selection.SlideIndex, summary.Dirty, added.CanUndo));
        var display = await document.SlideDisplayListAsync(added.NewSlideId!);
        Assert.Contains(display.Elements, element => element.Text?.Paragraphs.Any(p => p.Runs.Any(run => run.Text == "Results")) == true);

        // The first commit's own readers take the current slide's authored data and frames from the document.
        var snapshot = await CurrentSlideSnapshotReader.ReadAsync(document);
        Assert.Equal(added.NewSlideId, snapshot.SlideId);
        var frames = await AuthoredSlideFramesReader.ReadAsync(document, added.NewSlideId!);
        var title = display.Elements.Single(element => element.Text?.Paragraphs.Any(p => p.Runs.Any(run => run.Text == "Results")) == true).Id;
        // The element that holds the title text in the display list is the same one the frames
        // offer for inline text editing.
        Assert.Contains(frames.Elements, element => element.Id == title && element.SupportsInlineText);

        var undone = await document.EditUndoAsync();
        Assert.True(undone.CanRedo);
        Assert.Single((await document.DeckSummaryAsync()).Slides);
        // After the undo, the slide is gone, so asking for its display list fails with NotFound
        // instead of returning stale data.
        var gone = await Assert.ThrowsAsync<SlidesException>(() => document.SlideDisplayListAsync(added.NewSlideId!));
        Assert.Equal(SlidesErrorCode.NotFound, gone.Code);
        await document.EditRedoAsync();
        Assert.Equal(2, (await document.DeckSummaryAsync()).Slides.Count);
        Assert.Equal(document.Revision, changes[^1]);
        // Add, undo and redo each raised Changed once, and the last one carries the document's
        // current revision.
        Assert.Equal(3, changes.Count);
    }

    [Fact]
    public async Task Failures_carry_the_codes_their_callers_branch_on_and_a_refused_edit_changes_nothing()
    {
        using var core = new FakeSlidesCore();
        // A Keynote file is refused with a code that asks for the guide, and an unknown function
        // name with UnknownFunction.
        var keynote = await Assert.ThrowsAsync<SlidesException>(() => core.OpenAsync("talk.key"));
        Assert.True(keynote.Code is SlidesErrorCode.KeynoteGuideRequired);
        var unknown = await Assert.ThrowsAsync<SlidesException>(() => core.CallAsync("no.such.function", "{}"));
        Assert.Equal(SlidesErrorCode.UnknownFunction, unknown.Code);

        using var document = await core.NewAsync();
        var only = (await document.DeckSummaryAsync()).Slides[0].Id;
        var revision = document.Revision;
        // Deleting the only slide is refused: the revision stays the same and there is nothing to
        // undo.
        var refused = await Assert.ThrowsAsync<SlidesException>(() =>
            document.EditApplyAsync(new EditCommand { Op = "slide.delete", SlideId = only }));
        Assert.Equal(SlidesErrorCode.InvalidCommand, refused.Code);
        Assert.Equal(revision, document.Revision);
        Assert.False((await document.EditUndoAsync()).Changed);
        // Frames can only be read for the current slide, so any other id throws
        // SlidesStateException.
        await Assert.ThrowsAsync<SlidesStateException>(() => AuthoredSlideFramesReader.ReadAsync(document, "another-slide"));
    }

    [Fact]
    public async Task Smart_slides_turn_a_reply_to_the_requested_prompt_into_a_slide()
    {
        using var policy = new SmartSlidesAccessPolicy();
        // Both the feature switch and consent are turned on before the service is used.
        policy.SetFeatureEnabled(true);
        policy.SetConsent(true);
        using var http = new HttpClient(new EchoingWorker());
        var service = new SmartSlidesService(policy, new SmartSlidesClient(http, "1.0"), () => "token");

        var written = await service.WriteWithProvenanceAsync("Solar panels cut the energy bills of the whole school.");

        Assert.NotNull(written);
        Assert.Equal("Solar panels cut energy bills", written.Draft.Title);
        // The worker copies the request's prompt field into its reply, so B1 is the prompt version
        // the service sent.
        Assert.Equal("B1", written.Provenance.PromptVersion);
    }

    /// <summary>A Worker that answers every request with one slide carrying the prompt it was asked for.</summary>
    sealed class EchoingWorker : HttpMessageHandler
    {
        /// <summary>
        /// Reads the request's prompt field (GetProperty throws if there is none) and returns one
        /// fixed slide that carries it.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            using var asked = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancel));
            var reply = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["v"] = 1, ["title"] = "Solar panels cut energy bills", ["bullets"] = new[] { "Solar panels cover the school", "Energy bills are cut" },
                ["layout"] = "title-bullets", ["icon"] = "", ["model"] = "model-1", ["prompt"] = asked.RootElement.GetProperty("prompt").GetString()!, ["rid"] = "r1",
            });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }
}
