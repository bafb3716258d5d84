using System;
using System.Collections.Generic;
using System.Globalization;
using RALVALIA.Core.Library;

namespace RALVALIA.Presentation;

/// <summary>One line of the Document tools list. RALVALIA builds the rows from the stats it has already measured: the editor is not a second measurement of the text, and reopening the list shows the same rows without opening another way to change the writing.</summary>
public sealed record DocumentToolRow(DocumentToolKind Kind, string Title, string Detail, string ActionLabel, bool ActionEnabled, string Tooltip, bool Warning);

/// <summary>Strings and small formulas of the Script Editor. Static and view-independent so headless tests reach them; the window binds to the same names.</summary>
public static class EditorMeta
{
    /// <summary>The most words RALVALIA can follow at once.</summary>
    public const int StageWordLimit = 15000;

    /// <summary>The editor's word count can differ from StageSession.WordCount on unusual text, so estimates that choose to BE the stage count are measured by the engine count above this size; ordinary pastes skip the second walk.</summary>
    public const int StageCountThreshold = 12000;

    public const string DenseEmphasisWarning = "Dense emphasis";
    public const string NotSavedYet = "Not saved yet — RALVALIA keeps trying.";
    public const string NotSavedYetHelp = "If this stays, copy your text into another document to keep it safe.";
    public const string TitleLimitHint = "Titles can be up to 80 characters.";
    public const string LockedLabel = "This script is on the Prompter; editing opens when the talk ends.";
    public const string Placeholder = "Paste or start writing";
    public const string ReviewLabel = "Review…";
    public const string SpeechFormsHelp = "Dates, abbreviations and symbols that are not read as written. Applying shows the spoken form on the Prompter, matching what RALVALIA hears. Nothing is applied automatically. Numbers are matched as they are spoken; web addresses and symbols may not be.";
    public const string SpokenFormTitle = "Spoken form";
    public const string SpokenFormApply = "Apply";
    public const string SpokenFormApplyAll = "Apply All";

    /// <summary>The UI's instance of the editor's one count phrase: "N words", no hedges, numbers grouped to the sampled count's culture. String formatting only; no editor document model.</summary>
    public static string WordsText(int words, CultureInfo culture)
    {
        // Only exactly 1 is singular; 0 and negative counts take the plural, e.g. 0 gives "0
        // words" and 12000 gives "12,000 words" in en-US.
        if (words == 1)
        {
            return "1 word";
        }
        return words.ToString("N0", culture) + " words";
    }

    /// <summary>
    /// Uses the current culture without grouping, so 1500 shows as "1500 tricky spots".
    /// </summary>
    public static string TrickySpotsText(int count) => count == 1 ? "1 tricky spot" : count.ToString(CultureInfo.CurrentCulture) + " tricky spots";

    public static string TooLongText(int limit, CultureInfo culture)
    {
        return "This script is longer than RALVALIA can follow at once (" + limit.ToString("N0", culture) + " words).";
    }

    public static string OtherLanguageText(string language)
    {
        return "This script looks " + language + "; RALVALIA follows English scripts in this version.";
    }

    /// <summary>The one heading the warning strip may show. Oversize outranks language outranks tricky marks; dense emphasis rides the tools list, where it is already shown. Document structure belongs to tools, not to a yellow heading.</summary>
    public static EditorAttentionKind PickAttention(bool tooLong, bool otherLanguage, int trickySpots) => tooLong ? EditorAttentionKind.TooLong : otherLanguage ? EditorAttentionKind.OtherLanguage : trickySpots > 0 ? EditorAttentionKind.TrickySpots : EditorAttentionKind.None;

    /// <summary>Whether the final count may replace the estimate inside <see cref="StageWordLimit" />: at or above the threshold yes, below no.</summary>
    public static bool MeasuresStageWords(int editorWords) => editorWords >= StageCountThreshold;

    /// <summary>The Document tools rows: the suggestion count only while there are suggestions; Markdown clean, emphasis, notes and outline only when what they count is present. A row with an action label is a button; a row whose text is the whole point is a fact. Locked writing keeps rows listed but never enables their action labels.</summary>
    public static IReadOnlyList<DocumentToolRow> DocumentToolRows(ScriptStats stats, bool editsLocked)
    {
        List<DocumentToolRow> rows = [];
        // A null stats gives an empty list, not null, so callers can bind the result directly.
        if (stats == null)
        {
            return rows;
        }
        if (stats.SpeechForms.Count > 0)
        {
            // The suggestion rows use the current culture for their counts, while WordsText takes
            // the culture it is given.
            rows.Add(new DocumentToolRow(DocumentToolKind.ReadingSuggestions, "Reading suggestions (" + stats.SpeechForms.Count.ToString(CultureInfo.CurrentCulture) + ")", "", ReviewLabel, !editsLocked, SpeechFormsHelp, false));
        }
        if (stats.LooksLikeMarkdown)
        {
            rows.Add(new DocumentToolRow(DocumentToolKind.MarkdownCleanUp, "Looks like Markdown", "", "Clean Up", !editsLocked, "Removes heading marks, list markers and link brackets; your words stay. Undo brings them back.", false));
        }
        if (stats.EmphasizedWords > 0)
        {
            // Emphasis, notes and outline rows pass a null action label and false enabled, so they
            // stay facts whatever editsLocked is; only the Dense flag turns the emphasis row into
            // a warning.
            rows.Add(new DocumentToolRow(DocumentToolKind.Emphasis, "Emphasis", stats.EmphasizedWords == 1 ? "1 word emphasized" : stats.EmphasizedWords.ToString(CultureInfo.CurrentCulture) + " words emphasized", null, false, "Marks the selected words as **emphasis**; shown bold on the Prompter (Ctrl+B)", stats.EmphasisDense));
        }
        if (stats.Notes > 0)
        {
            rows.Add(new DocumentToolRow(DocumentToolKind.Notes, "Notes", stats.Notes == 1 ? "1 note" : stats.Notes.ToString(CultureInfo.CurrentCulture) + " notes", null, false, "Bracketed notes are not read aloud; they are excluded from the word count and duration.", false));
        }
        if (stats.Outline.Count > 0)
        {
            rows.Add(new DocumentToolRow(DocumentToolKind.Outline, stats.Outline.Count == 1 ? "Outline (1 part)" : "Outline (" + stats.Outline.Count.ToString(CultureInfo.CurrentCulture) + " parts)", "", null, false, null, false));
        }
        return rows;
    }

    /// <summary>Kind lowercase to UI label, the one naming on screen; SpeechFormSuggestion keeps the sampled kind names, unknown kinds pass through verbatim.</summary>
    public static string SpeechFormKindLabel(string kind)
    {
        // Matching is exact and case-sensitive, so "Date" or "DATE" falls through and is shown as
        // typed.
        return kind switch
        {
            "date" => "Date",
            "abbreviation" => "Abbreviation",
            "symbol" => "Symbol",
            "degree" => "Degree",
            _ => kind,
        };
    }

    /// <summary>A row's name: "TODAY, today's date, Date"; ToString() of the record would tell an accessibility customer record internals, so the row names its three parts.</summary>
    public static string SpeechFormRowName(SpeechFormSuggestion suggestion)
    {
        // Original and Replacement are joined as they stand; a null part becomes empty, leaving
        // the commas in place.
        return suggestion.Original + ", " + suggestion.Replacement + ", " + SpeechFormKindLabel(suggestion.Kind);
    }

    /// <summary>Whether an edit's change is a single inserted line ending, found by comparing the old text with the new one.</summary>
    public static bool IsLineBreak(string old, string @new)
    {
        int prefix = 0;
        // Walks the shared leading characters; it stops at the shorter text, so identical texts
        // give a prefix equal to their length.
        while (prefix < old.Length && prefix < @new.Length && old[prefix] == @new[prefix])
        {
            prefix++;
        }
        int suffix = 0;
        // Trailing match stops at old.Length - prefix, so prefix and suffix never overlap.
        // Example: old "ab", new "a\nb" gives prefix 1, suffix 1, inserted "\n".
        while (suffix < old.Length - prefix && suffix < @new.Length - prefix && old[old.Length - 1 - suffix] == @new[@new.Length - 1 - suffix])
        {
            suffix++;
        }
        // Length is new minus the shared ends; a deletion can leave it zero, and zero or more than
        // one character is not a line break.
        ReadOnlySpan<char> inserted = @new.AsSpan(prefix, @new.Length - prefix - suffix);
        // Only one inserted character counts, so a pasted "\r\n" pair is two characters and
        // returns false; a replaced character also fails because the old text differs.
        return inserted.Length == 1 && inserted[0] switch
        {
            '\r' or '\n' or '\u0085' or '\u2028' or '\u2029' => true,
            _ => false,
        };
    }

    /// <summary>Whether a committed name is a user's own typing rather than RALVALIA's defaults: blank collapsed, the creation defaults "New Script" and "Untitled Script", and the numbered default.</summary>
    public static bool IsTypedTitle(string committed)
    {
        // Split with a null separator cuts on any whitespace and drops the empty pieces, so "  New
        // Script " collapses to "New Script" before the default checks.
        string collapsed = string.Join(' ', committed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        // Comparisons are ordinal and case-sensitive, so "new script" counts as typed; blank or
        // all-whitespace input collapses to empty and is never a typed title.
        return collapsed.Length > 0 && !string.Equals(collapsed, "New Script", StringComparison.Ordinal) && !string.Equals(collapsed, "Untitled Script", StringComparison.Ordinal) && !LibraryTidy.IsNumberedDefault(collapsed);
    }
}
