/*
 * Plays the shell around the slides view models in tests: a single class implements the navigator,
 * shell host, file picker, PDF exporter and audience window, so one instance can fill every host
 * parameter. Navigation and shell calls open nothing; they add a label to Shown so tests can check
 * what was asked for and in what order. Pickers return null, except SaveAsync, which returns
 * SavePath. The audience window records only whether it is shown and the last state it was sent.
 */
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Tests.PresentationSlides;

/// <summary>The shell around the slides view models: navigator, shell host, file picker, PDF exporter and audience window.</summary>
internal sealed class SlidesTestHost : ISlidesNavigator, ISlidesShellHost, ISlidesFilePicker, IPdfExport, IAudienceWindow
{
    /// <summary>
    /// Documents passed to ShowEditorAsync, in call order.
    /// </summary>
    public List<ISlidesDocument> Editors { get; } = [];
    /// <summary>
    /// Labels in call order; ShowPaneAsync records the pane's enum name as its label.
    /// </summary>
    public List<string> Shown { get; } = [];
    /// <summary>
    /// A test sets this to choose the path SaveAsync returns; it is null until set.
    /// </summary>
    public string? SavePath { get; set; }
    public PresentState? LastUpdate { get; private set; }

    /// <summary>
    /// There is no back stack, so BackAsync does nothing.
    /// </summary>
    public bool CanGoBack => false;
    public Task BackAsync() => Task.CompletedTask;
    public Task ShowHomeAsync() => Record("home");
    public Task ShowComposerAsync(string talk, string look) => Record("composer");
    public Task ShowMakingAsync(string talk, string look) => Record("making");
    public Task ShowEditorAsync(ISlidesDocument document, ImportReport? report = null) { Editors.Add(document); return Record("editor"); }
    public Task ShowImportReviewAsync(ISlidesDocument document, ImportReport report) => Record("review");
    public Task ShowLooksAsync(ISlidesDocument document) => Record("looks");
    public Task CloseReviewAsync(ISlidesDocument document, string? focusSlideId = null) => Record("close review");
    public Task CloseLooksAsync() => Record("close looks");
    /// <summary>
    /// Replacing the open deck is always allowed.
    /// </summary>
    public Task<bool> MayReplaceDeckAsync() => Task.FromResult(true);

    /// <summary>
    /// Runs the action at once on the calling thread, so dispatched work is done before Dispatch
    /// returns.
    /// </summary>
    public void Dispatch(Action action) => action();
    public Task PresentAsync(ISlidesDocument document) => Record("present");
    public Task OpenAsync(ISlidesDocument document) => Record("open");
    public Task RecordAsync(ISlidesDocument document) => Record("record");
    public Task RehearseAsync(ISlidesDocument document) => Record("rehearse");
    public Task ShowPaneAsync(ISlidesDocument document, SlidesShellPane pane) => Record(pane.ToString());
    public Task ShowPromptAsync(ISlidesDocument document, string slideId, int? caret = null) => Record("prompt");
    public Task PreviewPromptAsync(ISlidesDocument document, string slideId, string cueId) => Record("preview prompt");
    public Task ReviewPromptAsync(ISlidesDocument document, string slideId, string cueId) => Record("review prompt");
    public Task ShowImportReportAsync(ImportReport report) => Record("import report");
    public Task ShowKeynoteGuideAsync(string message) => Record("keynote");

    public Task<string?> OpenAsync() => Task.FromResult<string?>(null);
    public Task<string?> SaveAsync(string title) => Task.FromResult(SavePath);
    public Task<string?> ExportAsync(string title, SlidesExportFormat format) => Task.FromResult<string?>(null);
    public Task<AssetAddRequest?> PickAssetAsync(bool media) => Task.FromResult<AssetAddRequest?>(null);

    /// <summary>
    /// PDF export throws NotSupportedException, so a test using this host must not reach a PDF
    /// export.
    /// </summary>
    public Task<PdfExportReport> ExportAsync(ISlidesDocument document, string path, PdfExportOptions options = null,
        CancellationToken cancellationToken = default) => throw new NotSupportedException();

    /// <summary>
    /// Offers a single display, "d1", at 1920×1080.
    /// </summary>
    public IReadOnlyList<PresentDisplay> Displays { get; } = [new("d1", "Display 1", true, false, true, 0, 0, 1920, 1080)];
    /// <summary>
    /// These events are declared to satisfy the interface and are never raised here.
    /// </summary>
    public event Action? DisplaysChanged;
    public event Action? ClosedByUser;
    public bool IsShown { get; private set; }
    public void Show(string displayId) => IsShown = true;
    public void Hide() => IsShown = false;
    /// <summary>
    /// Only the latest state is kept.
    /// </summary>
    public void Update(PresentState state) => LastUpdate = state;

    private Task Record(string what)
    {
        Shown.Add(what);
        return Task.CompletedTask;
    }
}
