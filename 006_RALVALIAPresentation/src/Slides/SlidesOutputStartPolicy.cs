namespace RALVALIA.Presentation.Slides;

// The notes shown when output cannot start because a recording is still
// being saved.
public static class SlidesOutputStartPolicy
{
    public const string ShareSavingNote = "Your recording is still being saved. Open Share & Record again when it is saved.";
    public const string PresentSavingNote = "Your recording is still being saved. Present again when it is saved.";
    public const string RehearseSavingNote = "Your recording is still being saved. Rehearse again when it is saved.";

    // Starting `presenter` or `rehearse` output. Allowed when no session is
    // busy or the take is saving; while a share is still finalizing with no
    // take in progress the saving note is shown; anything else is ignored.
    public static SlidesOutputStartAction ForPresent(
        bool sessionBusy, RecordPhaseKind takePhase, bool shareFinalizing)
    {
        // With no session busy, nothing competes with the new output.
        if (!sessionBusy)
            return SlidesOutputStartAction.Allow;
        if (takePhase == RecordPhaseKind.Saving)
            return SlidesOutputStartAction.Allow;
        // The saving note shows only when a share is finalizing and no take is under way; other
        // busy combinations are ignored silently.
        if (shareFinalizing && takePhase is RecordPhaseKind.Idle or RecordPhaseKind.Finished or RecordPhaseKind.Failed)
            return SlidesOutputStartAction.Note;
        return SlidesOutputStartAction.Ignore;
    }

    // Opening Share & Record: the saving note while a take is saving or a
    // share is finalizing, ignored while a take is in progress, allowed
    // otherwise.
    public static SlidesOutputStartAction ForShare(RecordPhaseKind takePhase, bool shareFinalizing)
    {
        // Saving wins over the in-progress phases, so a share finalizing during a recording still
        // shows the note.
        if (takePhase == RecordPhaseKind.Saving || shareFinalizing)
            return SlidesOutputStartAction.Note;
        if (takePhase is RecordPhaseKind.Arming or RecordPhaseKind.Recording
            or RecordPhaseKind.Stopping or RecordPhaseKind.Authorizing)
            return SlidesOutputStartAction.Ignore;
        return SlidesOutputStartAction.Allow;
    }
}
