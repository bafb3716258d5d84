using System.Collections.Generic;

namespace RALVALIA.Presentation.Slides;

/// Data for a toast describing something that just finished (recording saved, file exported,
/// etc.): Title is one line, SpokenValue a readable sentence or file name, Notes short sentences,
/// Actions the buttons the toast offers.
public sealed record ResultToast(
    string Title,
    string SpokenValue,
    IReadOnlyList<string> Notes,
    IReadOnlyList<ResultToastAction> Actions,
    bool ActionsBelow = false,
    bool CanDismiss = true,
    string FileTag = "")
{
    /// Whether this toast goes away by itself — only toasts without notes do.
    public bool GoesByItself => Notes.Count == 0;
}
