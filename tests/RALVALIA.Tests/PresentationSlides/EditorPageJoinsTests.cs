/*
 * Checks how SlidesEditorViewModel reacts to actions that reach it from other surfaces: a delete
 * picked from the filmstrip menu, and a rehearsal run in PresentViewModel. Each test opens a fresh
 * "Lecture" deck through OpenEditorAsync and disposes the core with a using declaration at the
 * end. A failed editor operation does not throw; it shows up as HasRecoveryError, and
 * RecoveryError is passed as the assertion message.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Presentation.Slides;
using RALVALIA.Tests.CoreA;

namespace RALVALIA.Tests.PresentationSlides;

public sealed class EditorPageJoinsTests
{
    /// <summary>
    /// Initializes the editor and asserts there is no recovery error before returning. The tuple
    /// hands back the core so the caller can dispose it.
    /// </summary>
    private static async Task<(FakeSlidesCore Core, ISlidesDocument Document, SlidesEditorViewModel Editor, SlidesTestHost Host)> OpenEditorAsync()
    {
        var core = new FakeSlidesCore();
        var document = await core.NewAsync(new NewDeckOptions { Title = "Lecture" });
        var host = new SlidesTestHost();
        var editor = new SlidesEditorViewModel(document, core, host, host, host, host);
        await editor.InitializeAsync();
        Assert.False(editor.HasRecoveryError, editor.RecoveryError);
        return (core, document, editor, host);
    }

    [Fact]
    public async Task Deleting_the_only_slide_from_the_filmstrip_menu_ends_as_the_editors_error()
    {
        var (core, _, editor, _) = await OpenEditorAsync();
        using var _core = core;
        var only = Assert.Single(editor.Filmstrip.Slides).Id;

        // The new deck has exactly one slide, so deleting it returns false and sets
        // HasRecoveryError, and the same slide id is still the only entry.
        Assert.False(await editor.Filmstrip.ApplyPickedContextAsync(only, SlideContextAction.Delete));

        Assert.True(editor.HasRecoveryError);
        Assert.Equal(only, Assert.Single(editor.Filmstrip.Slides).Id);
    }

    [Fact]
    public async Task A_finished_rehearsal_sets_the_details_length_and_stays_after_the_next_rehearsal_starts()
    {
        var (core, document, editor, host) = await OpenEditorAsync();
        using var _core = core;
        var clock = new ManualClock(DateTimeOffset.UnixEpoch);
        using var present = new PresentViewModel(host, options: new PresentViewModelOptions { Time = clock });
        var rehearsal = new PresentRequest { Plan = await document.PresentPlanAsync(), Rehearse = true, ShowAudienceWindow = false };
        Assert.True(await present.StartAsync(rehearsal));
        // Moving the ManualClock forward 90 seconds before Stop fixes the rehearsal length, which
        // the details pane later shows as "1 min 30 s".
        clock.Now += TimeSpan.FromSeconds(90);
        present.Stop();

        // As SlidesWorkspace does when the presenter's show ends.
        Assert.True(present.State.ShowRehearsalSummary);
        Assert.True(await editor.KeepRehearsalAsync(present.RehearsalResults), editor.RecoveryError);
        // A second rehearsal is started before the refresh, to check that the kept length is not
        // cleared by a new run.
        Assert.True(await present.StartAsync(rehearsal));
        await editor.RefreshAsync();

        Assert.True(editor.Panes.ShowsDetails);
        Assert.Equal("1 min 30 s", editor.Details.LengthLine);
        Assert.Equal("1. " + editor.Summary.Slides[0].Title + " · 1 min 30 s", editor.Details.RehearsalSummary);
    }
}
