/*
 * Runs the main slides workflows end to end over FakeSlidesCore and SlidesTestHost: creating a
 * deck from the home page, canvas and filmstrip edits with undo, typing commits, formatting,
 * import review, details targets, saving, audience prompts, recovery checkpoints and the
 * presenter. Most tests build the editor through OpenEditorAsync, which asserts a clean start and
 * returns the core for disposal. Editor operations report failure through HasRecoveryError rather
 * than exceptions, so RecoveryError is passed as the assertion message. The nested SyncHost
 * records the JSON commands the presenter sends and lets a test raise engine events to drive voice
 * follow.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Presentation.Slides.Recovery;

namespace RALVALIA.Tests.PresentationSlides;

public sealed class SlidesJobsTests
{
    /// <summary>
    /// Only the save test passes recents; every other caller leaves it null, and the value goes
    /// straight to the editor constructor.
    /// </summary>
    private static async Task<(FakeSlidesCore Core, ISlidesDocument Document, SlidesEditorViewModel Editor, SlidesTestHost Host)> OpenEditorAsync(
        IRecentDecks? recents = null)
    {
        var core = new FakeSlidesCore();
        var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var host = new SlidesTestHost();
        var editor = new SlidesEditorViewModel(document, core, host, host, host, host, recents);
        await editor.InitializeAsync();
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        return (core, document, editor, host);
    }

    [Fact]
    public async Task New_deck_from_the_home_page_opens_in_the_editor()
    {
        using var core = new FakeSlidesCore();
        var host = new SlidesTestHost();
        using var home = new SlidesHomeViewModel(core, new InMemoryRecentDecks(), host, host, host);

        // The created deck is read back from host.Editors, where exactly one document must appear.
        // An empty ErrorMessage shows no failure was reported.
        await home.BlankCommand.ExecuteAsync(null);

        var document = Assert.Single(host.Editors);
        Assert.Equal("", home.ErrorMessage);
        Assert.NotEmpty((await document.DeckSummaryAsync()).Slides);
    }

    [Fact]
    public async Task A_text_box_inserted_on_the_canvas_is_undone()
    {
        var (core, _, editor, _) = await OpenEditorAsync();
        using var _core = core;
        // The revision is recorded first so the test can show the insert advanced it.
        var before = editor.Summary.Revision;

        await editor.InsertTextCommand.ExecuteAsync(null);
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        // The inserted text box is identified through TextEditRequest.ElementId and then located
        // in the display list by SourceId.
        var inserted = editor.TextEditRequest!.ElementId;
        Assert.True(editor.Summary.Revision > before);
        Assert.Contains(editor.DisplayList!.Elements, element => element.SourceId == inserted);

        await editor.UndoCommand.ExecuteAsync(null);
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        Assert.DoesNotContain(editor.DisplayList!.Elements, element => element.SourceId == inserted);
        // After undo the element is gone from the display list, and CanRedoEditorEdit confirms the
        // undone edit can be redone.
        Assert.True(editor.CanRedoEditorEdit);
    }

    [Fact]
    public async Task Present_follows_the_plan_forward_and_back()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        // Adding a "Results" slide makes the plan two slides long, so the presenter starts at
        // VisibleNumber 1 of VisibleCount 2.
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        var host = new SlidesTestHost();
        using var present = new PresentViewModel(host);

        Assert.True(await present.StartAsync(new PresentRequest { Plan = await document.PresentPlanAsync(), ShowAudienceWindow = false }));
        Assert.Equal((1, 2), (present.State.VisibleNumber, present.State.VisibleCount));
        present.Next();
        Assert.Equal(2, present.State.VisibleNumber);
        // host.LastUpdate holds the most recent update the presenter pushed, which after Next
        // belongs to slide 2.
        Assert.Equal("Results", host.LastUpdate!.SlideTitle);
        present.Previous();
        Assert.Equal(1, present.State.VisibleNumber);
    }

    [Fact]
    public async Task Filmstrip_adds_moves_hides_and_deletes_slides()
    {
        var (core, _, editor, _) = await OpenEditorAsync();
        using var _core = core;

        await editor.Filmstrip.AddSlideCommand.ExecuteAsync(null);
        Assert.Equal(2, editor.Filmstrip.Slides.Count);
        var added = editor.Filmstrip.Slides[1].Id;
        // Moving the added slide to index 0 puts it at the head of the filmstrip.
        await editor.Filmstrip.ReorderAsync(added, 0);
        Assert.Equal(added, editor.Filmstrip.Slides[0].Id);
        Assert.True(await editor.Filmstrip.ApplyContextAsync(added, SlideContextAction.ToggleHidden));
        Assert.True(editor.Summary.Slides.Single(slide => slide.Id == added).Hidden);
        // With the added slide at index 0, the New action leaves three slides and the selection at
        // index 1, the slot right after it.
        Assert.True(await editor.Filmstrip.ApplyContextAsync(added, SlideContextAction.New));
        Assert.Equal((3, 1), (editor.Filmstrip.Slides.Count, editor.Summary.Selection.SlideIndex));
        // Unlike the single-slide case, this delete succeeds because other slides remain.
        Assert.True(await editor.Filmstrip.ApplyContextAsync(added, SlideContextAction.Delete));
        Assert.DoesNotContain(editor.Filmstrip.Slides, slide => slide.Id == added);
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
    }

    [Fact]
    public async Task Typing_on_the_canvas_and_in_the_talk_pane_is_written_once()
    {
        var (core, document, editor, _) = await OpenEditorAsync();
        using var _core = core;
        var slide = editor.Summary.Slides[0].Id;
        // The new deck's first slide draws a text element named "Welcome", and its id is used as
        // the canvas text target.
        var title = (await document.SlideDisplayListAsync(slide)).Elements.Single(element => element.Kind == "text" && element.Name == "Welcome").Id;
        await document.EditApplyAsync(new EditCommand { Op = "element.select", Id = title });
        await editor.RefreshAsync();
        // Canvas text follows a session. BeginCanvasTextAsync opens it, StageCanvasText holds the
        // runs, and FinishCanvasTextAsync writes them, after which the slide's title reads
        // "Typed".
        var session = await editor.BeginCanvasTextAsync(slide, title);
        Assert.True(editor.StageCanvasText(session!, new SetTextModelRequest { Id = title, Runs = [new EditTextRun { Text = "Typed" }] }));
        Assert.True(await editor.FinishCanvasTextAsync(session!), editor.RecoveryError);
        Assert.Equal("Typed", editor.Summary.Slides[0].Title);

        var block = editor.TalkPane.Paragraphs[0];
        // AttachEditor supplies the paragraph text through a callback, and MarkDirty flags it for
        // CommitTypingAsync. Committing twice with different text must leave the projection's
        // first paragraph holding the second text.
        block.AttachEditor(() => "One.\n\nTwo.");
        block.MarkDirty();
        await editor.CommitTypingAsync();
        block.AttachEditor(() => "One.\n\nTwo!");
        block.MarkDirty();
        await editor.CommitTypingAsync();
        Assert.Equal("One.\n\nTwo!", (await document.TalkProjectionAsync()).Paragraphs[0].Text);
    }

    [Fact]
    public async Task A_marquee_selection_takes_format_changes_and_the_slide_colour_reads_back()
    {
        var (core, document, editor, _) = await OpenEditorAsync();
        using var _core = core;
        var slide = editor.Summary.Slides[0].Id;
        // A 1280 by 200 rectangle is used as the marquee, and the selection it makes is what the
        // format changes below apply to.
        Assert.True(await editor.SelectMarqueeAsync(slide, new RectValue { Width = 1280, Height = 200 }, false), editor.RecoveryError);
        // A fresh format snapshot is read before each ApplyFormatAsync, so every change is applied
        // against the current selection state.
        Assert.True(await editor.ApplyFormatAsync((await editor.ReadFormatSnapshotAsync())!, SlidesFormatProperty.Alignment, "center"), editor.RecoveryError);
        Assert.NotEqual("", editor.Summary.Slides[0].Title);
        // The "90" string is read back as the slide's TargetSeconds of 90, and the deck's
        // TargetMinutes is expected to be 50.
        Assert.True(await editor.ApplyFormatAsync((await editor.ReadFormatSnapshotAsync())!, SlidesFormatProperty.SlideTargetSeconds, "90"), editor.RecoveryError);
        var facts = await document.DetailsFactsAsync(new DetailsRequest { SlideId = slide });
        Assert.Equal((90d, 50d), (facts.Slide!.TargetSeconds, facts.TargetMinutes));

        // The background is written directly to the document, not through the editor.
        // ReadSlideAppearanceSnapshotAsync must still report the new hex.
        await document.EditApplyAsync(new EditCommand { Op = "slide.background", SlideId = slide, Color = new ColorValue { Hex = "112233" } });
        Assert.Equal("112233", (await editor.ReadSlideAppearanceSnapshotAsync())?.Background.Hex);
    }

    [Fact]
    public async Task Import_review_matches_the_pasted_talk_and_applies_it()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Quarterly" });
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Costs went down" });
        var report = await document.ImportReportAsync();
        var host = new SlidesTestHost();
        using var review = new ImportReviewViewModel(document, core, host, host, report);
        await review.InitializeAsync();
        // After initialization the review must be in its talk state. The message shows
        // ErrorMessage, or Headline when there is no error.
        Assert.True(review.IsTalk, review.ErrorMessage ?? review.Headline);

        // The talk has two paragraphs separated by a blank line, and matching them against the
        // deck's two slides yields two rows.
        review.Talk = "Welcome everyone to the quarter.\n\nOur costs went down this quarter.";
        await review.MatchTalkCommand.ExecuteAsync(null);
        Assert.True(review.IsMatched, review.ErrorMessage ?? review.Headline);
        Assert.Equal(2, review.Rows.Count);

        await review.ConfirmCommand.ExecuteAsync(null);
        Assert.Null(review.ErrorMessage);
        // Confirming must leave "close review" in host.Shown and write the matched paragraph into
        // the talk projection.
        Assert.Contains("close review", host.Shown);
        Assert.Contains((await document.TalkProjectionAsync()).Paragraphs, paragraph => paragraph.Text.Contains("costs went down"));
    }

    [Fact]
    public async Task Import_review_asks_to_check_an_unsure_match_and_keeps_it()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Quarterly" });
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Costs went down" });
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Costs went higher" });
        var host = new SlidesTestHost();
        using var review = new ImportReviewViewModel(document, core, host, host, await document.ImportReportAsync());
        await review.InitializeAsync();
        // This single short line is close to both "Costs went ..." titles. The test expects
        // exactly one row flagged NeedsCheck, and keeping that row enables ConfirmCommand.
        review.Talk = "The costs went.";
        await review.MatchTalkCommand.ExecuteAsync(null);

        await Assert.Single(review.Rows, row => row.NeedsCheck).KeepCommand.ExecuteAsync(null);
        Assert.Null(review.ErrorMessage);
        Assert.True(review.ConfirmCommand.CanExecute(null));
    }

    [Fact]
    public async Task Details_show_the_talk_facts_and_take_a_target()
    {
        var (core, _, editor, _) = await OpenEditorAsync();
        using var _core = core;
        Assert.False(string.IsNullOrEmpty(editor.Details.LengthLine));

        // The target is passed to the command as a double, and 5 must then appear in TargetLine.
        await editor.Details.SetTargetCommand.ExecuteAsync(5d);

        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        Assert.Contains("5", editor.Details.TargetLine);
    }

    [Fact]
    public async Task Save_writes_the_deck_and_remembers_it()
    {
        var recents = new InMemoryRecentDecks();
        var (core, _, editor, host) = await OpenEditorAsync(recents);
        using var _core = core;
        // A fresh GUID file name keeps test runs from colliding. The host supplies this path as
        // the save location, and the finally block deletes the file.
        host.SavePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sayaslides");
        try
        {
            await editor.SaveCommand.ExecuteAsync(null);

            Assert.False(editor.HasRecoveryError, editor.RecoveryError);
            Assert.True(File.Exists(host.SavePath));
            Assert.Contains((await recents.ListAsync()), deck => deck.Path == host.SavePath);
        }
        finally { File.Delete(host.SavePath); }
    }

    [Fact]
    public async Task An_audience_question_is_saved_to_its_slide()
    {
        var (core, document, editor, _) = await OpenEditorAsync();
        using var _core = core;
        // The prompt is tied to the first slide at caret 0. After saving, CanSave turns false and
        // the prompt appears once in the details and as one cue in the present plan.
        var prompt = new SlidesPromptViewModel(editor, document, editor.Summary.Slides[0].Id, caret: 0);
        await prompt.InitializeAsync();
        prompt.Title = "Who has used a teleprompter?";

        Assert.True(await prompt.SaveAsync(), prompt.ErrorMessage ?? editor.RecoveryError);
        Assert.False(prompt.CanSave);
        Assert.Single(editor.Details.SelectedPrompts);
        Assert.True(editor.Details.HasPrompts);
        Assert.Single((await document.PresentPlanAsync()).Cues);
    }

    [Fact]
    public async Task Recovery_checkpoints_the_deck_and_offers_it_back()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The recovery store lives in a new temp folder, which the finally block deletes together
        // with its contents.
        using var store = new SlidesRecoveryStore(folder);
        using var core = new FakeSlidesCore();
        var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var host = new SlidesTestHost();
        var editor = new SlidesEditorViewModel(document, core, host, host, host, host);
        try
        {
            await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
            // The lifecycle receives a factory that builds a SlidesRecoveryTarget instead of a
            // ready target. One CheckpointAsync call must leave exactly one candidate in the
            // store.
            using var lifecycle = new SlidesRecoveryLifecycle(store, () => new SlidesRecoveryTarget(editor, document));

            await lifecycle.CheckpointAsync();
            Assert.Null(lifecycle.ErrorOf(document));
            Assert.Single(store.Candidates());

            SlidesRecoveryRestore? restored = null;
            // These callbacks always choose Recover, confirm with true and capture the restore, so
            // the outcome is Recovered and the reopened deck lists "Welcome" then "Results".
            var result = await SlidesRecoveryOffer.RunAsync(store, core, _ => Task.FromResult(SlidesRecoveryChoice.Recover),
                () => Task.FromResult(true), restore => { restored = restore; return Task.CompletedTask; });

            Assert.Equal(SlidesRecoveryOfferOutcome.Recovered, result.Outcome);
            Assert.Equal(["Welcome", "Results"], (await restored!.Opened.Document.DeckSummaryAsync()).Slides.Select(slide => slide.Title));

            // Saving the deck retires its recovery copy.
            var saved = folder + ".sayaslides";
            // The save path sits beside the recovery folder. Saving retires the candidate, and the
            // written file is deleted right away.
            await document.SaveAsync(saved);
            File.Delete(saved);
            Assert.Empty(store.Candidates());
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Voice_follow_attaches_the_plan_and_turns_the_slide_the_engine_heard()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        var sync = new SyncHost();
        using var present = new PresentViewModel(new SlidesTestHost(), sync);

        Assert.True(await present.StartAsync(new PresentRequest { Plan = await document.PresentPlanAsync(), ShowAudienceWindow = false }));
        // Starting with a SyncHost attaches voice follow and sends at least one command containing
        // "goto".
        Assert.Contains(sync.Commands, command => command.Contains("\"goto\""));
        Assert.True(present.State.VoiceFollow);

        // The engine's slide index is zero-based, so index 1 becomes VisibleNumber 2.
        sync.Raise("""{"t":"slide","index":1,"build":0,"reason":"voice"}""");
        Assert.Equal(2, present.State.VisibleNumber);
    }

    [Fact]
    public async Task A_start_cancelled_while_voice_follow_attaches_ends_the_show()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        using var cancel = new CancellationTokenSource();
        var host = new SlidesTestHost();
        // Attaching cancels the token from inside AttachAsync, so the attach returns a cancelled
        // task and StartAsync throws. Afterwards the presenter must not be presenting and the host
        // must not be shown.
        using var present = new PresentViewModel(host, new SyncHost { Attaching = cancel.Cancel });

        var plan = await document.PresentPlanAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => present.StartAsync(new PresentRequest { Plan = plan }, cancel.Token));
        Assert.False(present.State.IsPresenting);
        Assert.False(host.IsShown);
    }

    [Fact]
    public async Task A_recording_whose_show_was_ended_leaves_the_next_presentation_running()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var plan = await document.PresentPlanAsync();
        using var present = new PresentViewModel(new SlidesTestHost());
        // The adapter wraps the same PresentViewModel. Its Stop, called after a newer StartAsync
        // made directly on present, must leave that newer show running.
        var recorded = new RecordPresenterAdapter(present, () => "");

        Assert.True(await recorded.StartAsync(new PresentRequest { Plan = plan, ShowAudienceWindow = false }));
        present.Stop();
        Assert.True(await present.StartAsync(new PresentRequest { Plan = plan, ShowAudienceWindow = false }));
        recorded.Stop();

        Assert.True(present.State.IsPresenting);
    }

    /// <summary>
    /// Commands collects every command JSON sent to the host. Raise fires JsonEvent as though the
    /// engine reported something. CheckVoiceAccessAsync always returns null.
    /// </summary>
    private sealed class SyncHost : ISlideSyncHost
    {
        public List<string> Commands { get; } = [];
        public event Action<string>? JsonEvent;
        public Action? Attaching { get; init; }
        public Task<bool> AttachAsync(string talk, string planJson, CancellationToken cancellationToken = default)
        {
            Attaching?.Invoke();
            // The token is checked after Attaching runs, so a callback that cancels turns this
            // attach into a cancelled task instead of true.
            return cancellationToken.IsCancellationRequested ? Task.FromCanceled<bool>(cancellationToken) : Task.FromResult(true);
        }
        public Task<SlideVoiceRefusal?> CheckVoiceAccessAsync(CancellationToken cancellationToken = default) => Task.FromResult<SlideVoiceRefusal?>(null);
        public bool Command(string commandJson) { Commands.Add(commandJson); return true; }
        public void Detach() { }
        public void Raise(string json) => JsonEvent?.Invoke(json);
    }
}
