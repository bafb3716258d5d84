/*
 * Holds the fixed user-facing text for making or updating a presentation from a script, plus three
 * helpers that choose or build text at run time. ForStop turns a stop reason into its message,
 * DesignSubtitle builds the design picker's subtitle, and Progress builds the slide-writing status
 * line.
 */
namespace RALVALIA.App.Slides.QuickDeck;

using System;
using System.Globalization;
using Windows.System;
using RALVALIA.Presentation.Slides;

public static class QuickDeckCopy
{
    /// <summary>
    /// MakePresentation is TitleText with a trailing ellipsis.
    /// </summary>
    public const string TitleText = "Make Presentation", MakePresentation = "Make Presentation…";
    public const string UpdatePresentation = "Update Presentation", ChooseDesign = "Choose a design";
    public const string Cancel = "Cancel", Close = "Close";
    public const string BusyPreparation = "Preparing presentation…";
    /// <summary>
    /// Making holds the same text as BusyPreparation.
    /// </summary>
    public const string Making = "Preparing presentation…";
    public const string GenerationFailed = "The presentation couldn't be made. Your current slides are unchanged.";
    public const string CurrentOperation = "Finish the current talk or file operation before making a presentation.";
    public const string OpenPresentation = "Open the presentation made from this script before updating it.";
    public const string PresentationNotOpened = "This presentation couldn't be opened. Your current slides are unchanged.";
    public const string PresentationChanged = "Your presentation changed while the writer worked. Update it again to keep those edits.";
    public const string ScriptChanged = "The script changed. Make the presentation again when it is ready.";
    public const string SuggestionFailed = "The script or presentation changed. Review it and try again.";
    public const string SuggestionSourceChanged = "Update the presentation to review this source again.";
    public const string ChooseInstruction = "Choose any design to begin.";
    public const string Writer = "Writer", QuickWriter = "Quick slides", SmartWriter = "Smart slides (needs internet)";
    /// <summary>
    /// Unlike the other members, the shortcut is a key value (P), not text.
    /// </summary>
    public const VirtualKey ShortcutKey = VirtualKey.P;
    public const string DataSuggestions = "Data suggestions";
    public const string SuggestionsIntro = "Review the exact values from your script. Insert a chart or a table, then arrange it on the slide.";
    public const string Inserted = "Inserted", Done = "Done", InsertChart = "Insert Chart", InsertTable = "Insert Table";
    /// <summary>
    /// Any stop reason not matched here falls back to otherwise, which defaults to
    /// GenerationFailed, so callers can pass another message such as SuggestionFailed.
    /// </summary>
    public static string ForStop(QuickDeckStop stop, string otherwise = GenerationFailed) => stop switch {
        QuickDeckStop.ScriptChanged => ScriptChanged,
        QuickDeckStop.CurrentOperation => CurrentOperation,
        QuickDeckStop.PresentationChanged => PresentationChanged,
        QuickDeckStop.NeedsOpenPresentation => OpenPresentation,
        _ => otherwise
    };
    /// <summary>
    /// A null or empty title gives the generic sentence; a title of "Q3 Review" gives "Choose a
    /// design for Q3 Review."
    /// </summary>
    public static string DesignSubtitle(string title) =>
        string.IsNullOrEmpty(title) ? "Choose a design for your script." : $"Choose a design for {title}.";
    /// <summary>
    /// A total of zero or less shows the preparing text. Otherwise the invariant culture keeps the
    /// numbers unlocalized, so completed 3 of total 10 gives "Writing slides… 3 of 10".
    /// </summary>
    public static string Progress(int completed, int total, bool isUpdate) =>
        total <= 0 ? "Preparing presentation…" : string.Create(CultureInfo.InvariantCulture, $"Writing slides… {completed} of {total}");
}
