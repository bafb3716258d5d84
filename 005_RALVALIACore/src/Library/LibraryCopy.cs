namespace RALVALIA.Core.Library;

/// <summary>
/// The Library's fixed strings, owned in Core so a shell may never invent a label and
/// tests may pin the exact words.
/// </summary>
/// <remarks>
/// These are the product words of the Library: the search well's placeholder, the
/// primary New Script action, the secondary Import action, and their helps.
/// </remarks>
public static class LibraryCopy
{
    /// <summary>Placeholder that shows in the Library search well only while empty.</summary>
    public const string SearchPlaceholder = "Search";

    /// <summary>
    /// The primary action of the Library, shown on its own when the Library has nothing
    /// in it and again in the detail pane while nothing is selected.
    /// </summary>
    public const string NewScript = "New Script";

    /// <summary>Secondary action; opens a picker for a supported file type.</summary>
    public const string ImportLabel = "Import…";

    /// <summary>Help for the import action.</summary>
    public const string ImportHelp =
        "Import a Word, PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint file.";

    /// <summary>
    /// The name of the one action that begins Reading, said once here so the verb never
    /// drifts between surfaces.
    /// </summary>
    public const string StartReading = "Start Prompter";

    /// <summary>Shown in the sidebar while the Library has no scripts.</summary>
    public const string SidebarEmpty = "Your scripts appear here.";

    /// <summary>When the Library has items but the search well excludes them all.</summary>
    public const string SearchEmptyTitle = "No results";

    /// <summary>No match for the search well's query.</summary>
    public const string SearchEmptyMessage = "Try a different search.";

    /// <summary>The preview shown for a script with no text.</summary>
    public const string EmptyScriptPreview = "Empty script";

    /// <summary>Script row menu words: pin, duplicate, delete.</summary>
    public const string Pin = "Pin";

    /// <summary>Script row menu words.</summary>
    public const string Unpin = "Unpin";

    /// <summary>Script row menu words.</summary>
    public const string Duplicate = "Duplicate";

    /// <summary>Script row menu word: opens a rehearsal of a script.</summary>
    public const string PracticeRun = "Practice Run";

    /// <summary>Script row menu words.</summary>
    public const string Delete = "Delete";

    /// <summary>Cancel for destructive confirmation.</summary>
    public const string Cancel = "Cancel";

    /// <summary>Inline rename affordance on the editor title.</summary>
    public const string Rename = "Rename";

    /// <summary>Shown for an action that is not available yet.</summary>
    public const string ComingSoon = "Coming soon";

    /// <summary>
    /// Said when the writer tries to delete the script RALVALIA is reading right now: the
    /// delete waits until reading stops.
    /// </summary>
    public const string DeleteLockedNotice = "Available when you stop reading.";

    /// <summary>
    /// Said when a locked menu word is chosen while reading: the reason for the lock,
    /// plainly, rather than a silent refusal.
    /// </summary>
    public const string LockedDuringReading = "Available when you stop reading.";

    /// <summary>Nothing selected and the Library has no scripts; primary is New Script.</summary>
    public const string ChooseOrAddScript = "Choose or add a script to start.";

    /// <summary>Heading when a file can't be imported.</summary>
    public const string ImportProblemTitle = "RALVALIA couldn’t import this file";

    /// <summary>The longer-cut toggle once a collapsed section is showing everything.</summary>
    public const string ShowLess = "Show Less";

    /// <summary>A word count in plain words, singular for one.</summary>
    public static string WordCount(int count) => count == 1 ? "1 word" : $"{count} words";

    /// <summary>The count on the toggle that reveals a collapsed run, beneath its first line.</summary>
    public static string ShowMore(int count) => $"Show {count} More";
}
