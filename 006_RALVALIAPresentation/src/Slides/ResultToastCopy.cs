using RALVALIA.Core.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// The toast copy for a saved take — a pure function of what landed on disk, so it stands apart
/// from the view models that own the actions.
public static class ResultToastCopy
{
    /// The lifetime of a toast that goes away by itself, in seconds.
    public const double Seconds = 6;

    public const string RevealLabel = "Show in folder";
    public const string PlayLabel = "Play";
    public const string RecordingSaved = "Your recording is saved.";
    public const string DismissLabel = "Dismiss";

    /// "Your recording is saved." with Show in folder and Play: Play is the default action, the
    /// other reveals the take. A note about the take, if there is one, is the toast's only note.
    public static ResultToast ForSavedTake(RecordSaved saved, Action reveal, Action play)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(reveal);
        ArgumentNullException.ThrowIfNull(play);
        // A take with no note gets an empty list, which makes the toast go away by itself; a note
        // keeps it up until dismissed.
        IReadOnlyList<string> notes = saved.Note is { } note ? [RecordCopy.Message(note)] : [];
        // The reveal action is listed first and play second, and only play is flagged as the
        // default.
        return new ResultToast(
            RecordingSaved,
            RecordNaming.SpokenElapsed(saved.Seconds),
            notes,
            [
                new ResultToastAction(RevealLabel, RevealLabel, false, reveal),
                new ResultToastAction(PlayLabel, PlayLabel, true, play),
            ],
            CanDismiss: true);
    }
}
