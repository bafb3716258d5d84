/*
 * Tests where parts of the workspace join up. In the first test, the home page opens a .pptx file
 * through a navigator that disposes the home page as soon as the editor is shown; the test checks
 * that the import review still follows, no error is reported, and the deck is recorded in the
 * recent list. In the second test, a SlidesDesignChangeHost built by DesignHostAsync over a real
 * editor drives SlidesDesignChangeFlow. An untouched gallery sample is replaced by a fresh copy in
 * the chosen design, while an edited deck is restyled in place.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Fakes;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Tests.PresentationSlides;

public sealed class WorkspaceJoinsTests
{
    [Fact]
    public async Task A_deck_imported_from_the_home_page_is_reviewed_and_remembered_after_the_editor_closes_the_page()
    {
        // Each run gets its own temporary folder, which the finally block deletes along with
        // everything in it.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "Quarterly.pptx");
        File.WriteAllText(path, "");
        try
        {
            using var core = new FakeSlidesCore();
            // The recent-deck list is stored inside the temporary folder, so it is removed along
            // with it.
            using var recents = new RecentDecks(Path.Combine(folder, "Recents"));
            var host = new SlidesTestHost();
            var navigator = new PageClosingNavigator();
            var home = new SlidesHomeViewModel(core, recents, navigator, host, host);
            // Home is assigned after the view model is built, because the navigator needs the very
            // page that it disposes.
            navigator.Home = home;

            await home.OpenPathAsync(path);

            // The editor is shown before the review, and showing it has already disposed the home
            // page.
            Assert.Equal(["editor", "review"], navigator.Shown);
            Assert.Equal("", home.ErrorMessage);
            // The recent entry is still written after the home page has been disposed.
            Assert.Contains(await recents.ListAsync(), deck => deck.Path == path);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task Another_design_opens_a_fresh_copy_of_an_untouched_sample_and_restyles_an_edited_deck()
    {
        using var core = new FakeSlidesCore();
        var host = new SlidesTestHost();
        var origin = new SlidesGalleryOrigin();
        var sample = await core.NewAsync(SlidesHomeViewModel.DeckOptionsFor("grid"));
        // The origin records this document as a gallery sample made with the design "grid".
        origin.Set(sample, ["grid"]);
        var shown = new List<ISlidesDocument>();
        string? offered = null;

        // The chooser callback stores the look it is offered and picks "studio".
        var result = await SlidesDesignChangeFlow.ChooseAsync(origin, sample, await DesignHostAsync(core, host, sample, shown),
            look => { offered = look; return Task.FromResult<string?>("studio"); });

        Assert.Equal((SlidesDesignChangeResult.Opened, "grid"), (result, offered));
        var copy = Assert.Single(shown);
        // The sample was retired through the host's Retire, which disposes it.
        Assert.True(sample.IsDisposed);
        Assert.Equal("studio", (await copy.DeckSummaryAsync()).Look);
        // The newly chosen design is added to the origin's list after "grid".
        Assert.Equal(["grid", "studio"], origin.Designs);

        // Adding a slide makes the copy an edited deck, so the next design change restyles it
        // instead of opening a new one.
        await copy.EditApplyAsync(new EditCommand { Op = "slide.add", Title = "Results" });
        result = await SlidesDesignChangeFlow.ChooseAsync(origin, copy, await DesignHostAsync(core, host, copy, shown),
            _ => Task.FromResult<string?>("academicLemma"));

        Assert.Equal(SlidesDesignChangeResult.Restyled, result);
        // Restyling shows no new document, so the shown list still holds only the earlier copy.
        Assert.Single(shown);
        Assert.Equal("academicLemma", (await copy.DeckSummaryAsync()).Look);
    }

    /// <summary>The design change host as the workspace lends it, over an editor of <paramref name="document"/>.</summary>
    private static async Task<SlidesDesignChangeHost> DesignHostAsync(
        FakeSlidesCore core, SlidesTestHost host, ISlidesDocument document, List<ISlidesDocument> shown)
    {
        // The editor is initialized before the host is returned, so Ready reflects a finished
        // opening.
        var editor = new SlidesEditorViewModel(document, core, host, host, host, host);
        await editor.InitializeAsync();
        return new SlidesDesignChangeHost
        {
            Ready = () => !editor.IsOpeningDeck,
            PrepareAsync = () => SlidesEditorCloseGuard.PrepareAsync(() => editor),
            HasPendingEdits = () => editor.HasPendingEditorEdits,
            CreateAsync = designId => core.NewAsync(SlidesHomeViewModel.DeckOptionsFor(designId)),
            RestyleAsync = async designId =>
            {
                // The look is applied to the document the host was built over, and the call always
                // reports success.
                await document.LooksApplyAsync(new LooksApplyRequest { Look = designId });
                return true;
            },
            ShowAsync = next =>
            {
                shown.Add(next);
                return Task.CompletedTask;
            },
            Retire = old => old.Dispose(),
            ShowGalleryAsync = () => Task.CompletedTask,
        };
    }

    /// <summary>The workspace's hand-off: showing the editor disposes the home page that opened the deck.</summary>
    private sealed class PageClosingNavigator : ISlidesNavigator
    {
        /// <summary>
        /// Set after the home view model exists; ShowEditorAsync does nothing to it while it is
        /// null.
        /// </summary>
        public SlidesHomeViewModel? Home { get; set; }
        public List<string> Shown { get; } = [];

        public bool CanGoBack => false;
        public Task BackAsync() => Task.CompletedTask;
        public Task ShowHomeAsync() => Record("home");
        public Task ShowComposerAsync(string talk, string look) => Record("composer");
        public Task ShowMakingAsync(string talk, string look) => Record("making");
        public Task ShowLooksAsync(ISlidesDocument document) => Record("looks");
        public Task CloseReviewAsync(ISlidesDocument document, string? focusSlideId = null) => Record("close review");
        public Task CloseLooksAsync() => Record("close looks");
        public Task<bool> MayReplaceDeckAsync() => Task.FromResult(true);
        public Task ShowImportReviewAsync(ISlidesDocument document, ImportReport report) => Record("review");

        public Task ShowEditorAsync(ISlidesDocument document, ImportReport? report = null)
        {
            // Disposes the home page before recording, in the same way the workspace closes the
            // page that opened the deck.
            Home?.Dispose();
            return Record("editor");
        }

        private Task Record(string what)
        {
            Shown.Add(what);
            return Task.CompletedTask;
        }
    }
}
