using System.Globalization;
using RALVALIA.Core.Pace;

namespace RALVALIA.Core.Copy;

/// <summary>
/// User-facing text for starting the prompter, script durations and the script trash.
/// </summary>
public static class ScriptCopy
{
    public const string StartPrompter = "Start Prompter";
    public const string StartPrompterAutomationName = "Start prompter";
    /// <summary>
    /// Shown instead of starting while RALVALIA is not yet ready.
    /// </summary>
    public const string StartPrompterWaitsForModel =
        "Start Prompter is available once RALVALIA is ready.";
    public const string StartHelpReadyStart = "Shows your script and follows your voice when RALVALIA is ready";
    public const string StartHelpCountdown  = "Shows your script and follows your voice after the countdown";
    public const string FirstPrompterLine = "You speak. RALVALIA follows.";
    public const string FirstPrompterLineHelp = "Start Prompter shows your script under the camera and follows your voice.";
    public const string NewScript = "New Script";
    public const string Import = "Import…";

    /// <summary>
    /// The range is inserted as given. Callers format it before passing it in.
    /// </summary>
    public static string EstimatedDuration(string range) => "Estimated " + range;
    public static string TargetDuration(string formatted) => "Target duration " + formatted;

    /// <summary>
    /// Shown in place of the target duration when none is set.
    /// </summary>
    public const string SetTargetDuration = "Set Target Duration…";

    public const string MoveToTrash = "Move to Trash";

    /// <summary>Title of the confirmation shown before a script is moved to the Trash.</summary>
    public static string MoveToTrashTitle(string name) =>
        name.Length == 0 ? "Move script to Trash?" : $"Move “{name}” to Trash?";

    public const string MoveToTrashMessage =
        "You can undo this, or put it back from Recently Deleted within 30 days.";

    public const string EmptyTrashMenuItem = "Empty Trash…";
    public const string EmptyTrashTitle    = "Empty RALVALIA’s Trash?";
    public const string EmptyTrashConfirm  = "Empty Trash";

    public const string RecentlyDeleted = "Recently Deleted";
    public const string NoDeletedScripts = "No Deleted Scripts";

    public static string EmptyTrashMessage(int count)
    {
        // Invariant culture keeps the digits the same everywhere. A count of 0 still reads "The 0
        // scripts".
        string what = count == 1 ? "The script" : $"The {count.ToString(CultureInfo.InvariantCulture)} scripts";
        return $"{what} in the Trash will be deleted for good. This can’t be undone.";
    }

    /// <summary>
    /// A Recently Deleted entry: the script's name and when it was moved.
    /// </summary>
    public static string RecentlyDeletedItem(string name, DateTimeOffset movedAt) =>
        $"{(name.Length == 0 ? "Untitled" : name)} — {movedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}";

    /// <summary>
    /// An empty name gives the generic wording rather than empty quotes.
    /// </summary>
    public static string MovedToTrash(string name) => name.Length == 0 ? "Moved to Trash" : $"Moved “{name}” to Trash";
    public const string TrashUndo     = "Undo";
    public const string TrashUndoHelp = "Put it back · Ctrl+Z";

    public const string EmptyScriptPlaceholder = "Paste or start writing";

    public static string EmptyScriptMadeAt(string when) => "Empty script · " + when;

    /// <summary>
    /// The meta line's text: the target duration when one is set, otherwise the
    /// prompt to set one.
    /// </summary>
    public static string MetaLineTarget(double? seconds)
    {
        // Null seconds, or an empty formatted text, falls back to the prompt to set a target.
        if (seconds is { } s && PaceTargetText.Format(s) is { Length: > 0 } formatted)
            return TargetDuration(formatted);
        return SetTargetDuration;
    }
}
