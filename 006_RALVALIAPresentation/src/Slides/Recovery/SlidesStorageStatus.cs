/*
 * Picks the storage status line from save state and the recovery copy, taking the first rule that
 * matches. A recovery error comes first. Next, a current recovery copy applies to an unsaved or
 * fileless document with no pending edits. Then come unsaved changes, no file, and finally saved.
 */
namespace RALVALIA.Presentation.Slides.Recovery;

/// <summary>What the storage status should say about saving.</summary>
public static class SlidesStorageStatus
{
    /// <summary>
    /// For example, with a recovery copy, no file, no pending edits and CopyIsCurrent(revision)
    /// true, the text is "Recovery copy saved · Ctrl+S to choose a file".
    /// </summary>
    public static string For(
        bool unsaved,
        bool hasFile,
        bool pendingEdits,
        ISlidesRecoveryStatus? recovery,
        long revision) =>
        recovery?.Error is not null ? "Recovery copy failed · Ctrl+S to save"
            : recovery is not null && !pendingEdits
            && (unsaved || !hasFile) && recovery.CopyIsCurrent(revision)
                ? !hasFile ? "Recovery copy saved · Ctrl+S to choose a file"
                    : "Changes backed up · Ctrl+S to save"
            : unsaved ? "Unsaved changes · Ctrl+S to save"
            : !hasFile ? "Not saved · Ctrl+S to save"
            : "Saved on this PC";
}
