/*
 * Exercises the live features of the slides presentation layer against FakeSlidesCore: scrubbing
 * the Story preview, stepping a live show through its reveal states, and drawing ink while
 * presenting. AnchoredDeckAsync builds the deck the first two tests share. The live-show test
 * replaces the clock with HeldTime, so an element that is entering only becomes current when the
 * test fires the pending timers. The ink tests bind an AnnotationSession to a
 * NativeAnnotationModel over a fresh document, enter a slide, and select the pen before drawing
 * strokes, either through DrawAsync or one pointer call at a time.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Annotation;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.Tests.PresentationSlides;

/// <summary>Story's live preview, a live show, and annotating while presenting, over the slides stand-in.</summary>
public sealed class SlidesStandInLiveJobsTests
{
    /// <summary>A deck whose first slide's title and two points Story anchors to its talk's three sentences, then a second slide.</summary>
    private static async Task<(FakeSlidesCore Core, ISlidesDocument Document, SlidesEditorViewModel Editor)> AnchoredDeckAsync()
    {
        var core = new FakeSlidesCore();
        var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var slide = (await document.DeckSummaryAsync()).Slides[0].Id;
        // These two text elements, together with the slide's title, are the three items that the
        // three talk sentences below anchor to.
        await document.EditApplyAsync(new EditCommand { Op = "element.insert_text", SlideId = slide, Text = "First point" });
        await document.EditApplyAsync(new EditCommand { Op = "element.insert_text", SlideId = slide, Text = "Second point" });
        await document.TalkEditAsync(new TalkEditRequest { SlideId = slide, Text = "Hello and welcome everyone. Here is the first point. And here is the second one." });
        // The second slide is added after the talk is written, so the live show has a slide to
        // turn to once the first slide's items and builds are used up.
        await document.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        var host = new SlidesTestHost();
        // The one test host fills all four host parameters of the editor.
        var editor = new SlidesEditorViewModel(document, core, host, host, host, host);
        await editor.InitializeAsync();
        // The snapshot is refreshed before anchoring; if AutoAnchorAsync returns false, the assert
        // fails and shows Story.Notice as its message.
        await editor.Story.RefreshSnapshotAsync();
        Assert.True(await editor.Story.AutoAnchorAsync(), editor.Story.Notice);
        return (core, document, editor);
    }

    [Fact]
    public async Task Story_preview_shows_what_the_talk_has_revealed_at_a_word()
    {
        var (core, _, editor) = await AnchoredDeckAsync();
        // Variables from a deconstruction can't be declared with using, so the core is bound again
        // here so that it is disposed when the test ends.
        using var _core = core;

        // Word 6 is in the second sentence: the title has entered and gone past, the first point is current.
        Assert.True(await editor.Story.ScrubPreviewAsync(5), editor.Story.Notice);

        // The states are listed in element order: title, first point, second point.
        Assert.Equal([LiveRevealState.Past, LiveRevealState.Current, LiveRevealState.Hidden],
            editor.Story.PreviewLiveSnapshot!.Elements.Select(element => element.State));
        Assert.NotNull(editor.Story.PreviewDisplayList);
    }

    [Fact]
    public async Task A_live_show_reveals_each_anchored_item_on_next_then_turns_the_slide()
    {
        var (core, document, _) = await AnchoredDeckAsync();
        using var _core = core;
        // With HeldTime, an element moves from Entering to Current only when time.Fire() is
        // called.
        var time = new HeldTime();
        // The live host gets the document through a delegate rather than holding it directly.
        using var live = new DocumentLiveSessionHost(() => document);
        using var present = new PresentViewModel(new SlidesTestHost(), null, new PresentViewModelOptions { LiveSession = live, Time = time });

        // The slide as the show draws it: its title waits hidden until the talk reveals it.
        var drawn = await document.SlideDisplayListAsync((await document.DeckSummaryAsync()).Slides[0].Id);
        // The title is found by its kind and its name "Welcome"; Single throws if there is no
        // match or more than one.
        var title = drawn.Elements.Single(element => element.Kind == "text" && element.Name == "Welcome").Id;
        // TitleOpacity reads present.State.Live each time it is called, so it projects the drawn
        // slide through the reveal state at that moment, at time 0 with reduced motion.
        double TitleOpacity() => LiveSlideProjection.Apply(drawn, present.State.Live, 0, reduceMotion: true).Elements.Single(element => element.Id == title).Opacity;

        // ShowAudienceWindow is false, so the run never opens an audience window.
        Assert.True(await present.StartAsync(new PresentRequest { Plan = await document.PresentPlanAsync(), ShowAudienceWindow = false }));
        Assert.All(present.State.Live!.Elements, element => Assert.Equal(LiveRevealState.Hidden, element.State));
        Assert.Equal(0, TitleOpacity());
        // Each Next reveals the next anchored item in order (title, first point, second point),
        // and the item stays Entering until the held timer fires.
        for (var item = 0; item < 3; item++)
        {
            present.Next();
            Assert.Equal(LiveRevealState.Entering, present.State.Live!.Elements[item].State);
            time.Fire();
            Assert.Equal(LiveRevealState.Current, present.State.Live!.Elements[item].State);
        }
        // The title has now been revealed, so its projected opacity is no longer 0.
        Assert.NotEqual(0, TitleOpacity());
        // The slide's two builds, then the next slide, whose title is shown as it enters.
        present.Next();
        present.Next();
        present.Next();
        // VisibleNumber 2 means the show has turned to the second slide.
        Assert.Equal(2, present.State.VisibleNumber);
        // The second slide has a single live element, its title, and it is already Current without
        // a timer firing.
        Assert.Equal(LiveRevealState.Current, Assert.Single(present.State.Live!.Elements).State);
    }

    [Fact]
    public async Task Ink_drawn_while_presenting_is_undone_and_saved_onto_the_slide()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var slide = (await document.DeckSummaryAsync()).Slides[0].Id;
        // As the show's annotate mode binds a document (AnnotationWorkspaceBinding).
        using var session = new AnnotationSession(new NativeAnnotationModel(document));
        // The epoch returned for this 1280×720 entry is passed to every stroke call made on the
        // slide.
        var epoch = session.EnterSlide(slide, 1280, 720, AnnotationChangeReason.ViewResized);
        session.Input.SelectTool(AnnotationTool.Pen);

        // DrawAsync pins the stroke, so it stays on the layer instead of fading.
        await DrawAsync(session, epoch, 100);
        Assert.Single(session.CaptureFrame(0).Ink.Marks);
        await session.UndoAsync();
        // The session is synchronized before the frame is captured, so the capture shows the state
        // after the undo.
        await session.SynchronizeAsync();
        Assert.Empty(session.CaptureFrame(0).Ink.Marks);

        // The second stroke is drawn at y = 200 so that the saved element can be told apart from
        // the undone one at y = 100.
        await DrawAsync(session, epoch, 200);
        // Saving moves the ink off the annotation layer and onto the slide, which is why the frame
        // is empty afterwards.
        var saved = await session.SaveToSlideAsync();

        Assert.True(saved!.Accepted);
        Assert.Empty(session.CaptureFrame(0).Ink.Marks);
        // The single saved id is looked up in the slide's own display list.
        var ink = Assert.Single((await document.SlideDisplayListAsync(slide)).Elements, element => element.Id == Assert.Single(saved.SavedIds));
        // The stroke is horizontal along y = 200, so the saved path's frame has its top at 200.
        Assert.Equal(("path", 200d), (ink.Kind, ink.Frame.Y));
    }

    [Fact]
    public async Task Ink_fades_after_a_stroke_drawn_while_the_frame_was_busy_was_refused()
    {
        using var core = new FakeSlidesCore();
        using var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var slide = (await document.DeckSummaryAsync()).Slides[0].Id;
        double now = 0;
        // The clock delegate reads the local now, so the test can move time forward by assigning
        // to it.
        using var session = new AnnotationSession(new NativeAnnotationModel(document), () => now);
        var epoch = session.EnterSlide(slide, 1280, 720, AnnotationChangeReason.ViewResized);
        session.Input.SelectTool(AnnotationTool.Pen);
        // The session is synchronized before frame preparation is replaced, so only the strokes
        // below wait on the held frame.
        await session.SynchronizeAsync();

        // The frame for the first stroke is still being prepared while 32 more are drawn; the last waits over 32 and is refused.
        var frame = new TaskCompletionSource();
        // Every frame preparation now waits on a task that the test completes later.
        session.PrepareFrameAsync = (_, _, _) => frame.Task;
        var strokes = new List<Task>();
        // Thirty-three strokes are drawn, each one pixel lower than the last.
        for (var stroke = 0; stroke < 33; stroke++)
        {
            Assert.True(session.TryBeginStroke(epoch, 1, AnnotationPointerKind.Pen, new AnnotationPoint(100, 10 + stroke)));
            Assert.True(session.AppendStroke(epoch, 1, new AnnotationPoint(300, 10 + stroke)));
            strokes.Add(session.EndStrokeAsync(epoch, 1));
        }
        await Assert.ThrowsAsync<InvalidOperationException>(() => strokes[32]);
        // Completing the held frame lets the 32 accepted strokes finish.
        frame.SetResult();
        await Task.WhenAll(strokes.Take(32));
        Assert.Equal(32, session.CaptureFrame(now).Ink.Marks.Count);

        // Unpinned ink fades a few seconds after it is lifted.
        now = 10;
        // Moving now to 10 and ticking the model lets the unpinned marks expire.
        await session.TickModelAsync();
        Assert.Empty(session.CaptureFrame(now).Ink.Marks);
    }

    /// <summary>
    /// DrawAsync draws a horizontal pen stroke from x 100 to x 300 at height y with pointer 1, pins
    /// it, then synchronizes so the next capture includes it.
    /// </summary>
    private static async Task DrawAsync(AnnotationSession session, AnnotationSlideEpoch epoch, double y)
    {
        Assert.True(session.TryBeginStroke(epoch, 1, AnnotationPointerKind.Pen, new AnnotationPoint(100, y)));
        Assert.True(session.AppendStroke(epoch, 1, new AnnotationPoint(300, y)));
        // Lifted with Shift held, the stroke is kept rather than fading.
        await session.EndStrokeAsync(epoch, 1, pin: true);
        await session.SynchronizeAsync();
    }

    /// <summary>A clock whose timers wait until the test lets them fire.</summary>
    internal sealed class HeldTime : TimeProvider
    {
        /// <summary>
        /// Holds the pending timers; a timer leaves this list when it fires or when it is disposed.
        /// </summary>
        private readonly List<HeldTimer> _timers = [];

        /// <summary>
        /// dueTime and period are ignored: each timer runs once, on the next Fire, because Fire
        /// removes it from the list.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            var timer = new HeldTimer(() => callback(state), _timers);
            _timers.Add(timer);
            return timer;
        }

        public void Fire()
        {
            // Fire loops over a copy because callbacks may create or dispose timers; Remove skips
            // a timer that an earlier callback in the same pass has disposed. A timer created
            // during this pass waits for the next Fire.
            foreach (var timer in _timers.ToList())
                if (_timers.Remove(timer)) timer.Fire();
        }

        private sealed class HeldTimer(Action fire, List<HeldTimer> timers) : ITimer
        {
            public void Fire() => fire();
            /// <summary>
            /// Change accepts any new times and returns true, but the timer still waits for Fire.
            /// </summary>
            public bool Change(TimeSpan dueTime, TimeSpan period) => true;
            /// <summary>
            /// A disposed timer is removed from the list, so it never fires.
            /// </summary>
            public void Dispose() => timers.Remove(this);
            public ValueTask DisposeAsync()
            {
                Dispose();
                return ValueTask.CompletedTask;
            }
        }
    }
}
