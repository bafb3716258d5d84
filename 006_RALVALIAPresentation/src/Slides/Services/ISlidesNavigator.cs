/*
 * Declares the screen moves of the slides feature, each awaited as a task: going back, home, the
 * composer and making screens, the editor, import review and looks.
 */
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Services;

public interface ISlidesNavigator
{
    bool CanGoBack { get; }
    Task BackAsync();
    Task ShowHomeAsync();
    Task ShowComposerAsync(string talk, string look);
    Task ShowMakingAsync(string talk, string look);
    Task ShowEditorAsync(ISlidesDocument document, ImportReport? report = null);
    Task ShowImportReviewAsync(ISlidesDocument document, ImportReport report);
    Task ShowLooksAsync(ISlidesDocument document);
    Task CloseReviewAsync(ISlidesDocument document, string? focusSlideId = null);
    Task CloseLooksAsync();
    Task<bool> MayReplaceDeckAsync();
    /// <summary>
    /// By default every pro-work door is admitted; an implementation may override this to refuse
    /// some.
    /// </summary>
    bool AdmitsProWork(ProWorkDoor door) => true;
    /// <summary>Open a design document in its editor; by default the
    /// ordinary editor.</summary>
    Task ShowDesignEditorAsync(ISlidesDocument document, string designId)
        => ShowEditorAsync(document);
}
