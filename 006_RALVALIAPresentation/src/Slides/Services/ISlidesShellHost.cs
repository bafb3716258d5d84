using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Services;

public interface ISlidesShellHost
{
    /// <summary>
    /// Callers pass work here to run it on the shell's own thread.
    /// </summary>
    void Dispatch(Action action);
    Task PresentAsync(ISlidesDocument document);
    /// <summary>Present from a specific slide (0-based); by default the deck
    /// is presented from its start.</summary>
    Task PresentFromAsync(ISlidesDocument document, int slideIndex)
        => PresentAsync(document);
    /// <summary>Asks for another deck to open in place of this one.</summary>
    Task OpenAsync(ISlidesDocument document);
    Task RecordAsync(ISlidesDocument document);
    Task RehearseAsync(ISlidesDocument document);
    Task ShowPaneAsync(ISlidesDocument document, SlidesShellPane pane);
    /// <summary>
    /// caret is optional; null leaves the caret where the prompt view chooses.
    /// </summary>
    Task ShowPromptAsync(ISlidesDocument document, string slideId, int? caret = null);
    Task PreviewPromptAsync(ISlidesDocument document, string slideId, string cueId);
    Task ReviewPromptAsync(ISlidesDocument document, string slideId, string cueId);
    Task ShowImportReportAsync(ImportReport report);
    Task ShowKeynoteGuideAsync(string message);
}
