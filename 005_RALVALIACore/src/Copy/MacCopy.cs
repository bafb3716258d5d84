/*
 * Holds the app's user-facing English strings as constants and read-only properties, plus a few
 * small builders that place a title, count or reason into a fixed sentence. None of it keeps
 * state: each property returns the same literal on every read, and each builder depends only on
 * its arguments. Builders that take an int format it through string.Create with the invariant
 * culture, so their output does not change with the thread's current culture. EditorWordsText is
 * different: it takes a culture and groups digits with it, then hands the grouped text to
 * EditorCalmWords, which picks "word" or "words".
 */
using System.Globalization;

namespace RALVALIA.Core.Copy;

/// <summary>User-facing copy ported from the macOS app.</summary>
public static class MacCopy
{
    /// <summary>
    /// Unlike the properties below, a const is copied into each caller when that caller is
    /// compiled, so changing this text only takes effect after those callers are rebuilt.
    /// </summary>
    public const string ImportFormatList = "Word, Pages (export first), PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint";

    public static string Cancel => "Cancel";

    public static string Delete => "Delete";

    public static string DeleteScriptMessage => "This can’t be undone.";

    /// <summary><c>Delete “{title}”?</c>, or bare <c>Delete script?</c> when the script has no title.</summary>
    public static string DeleteScriptTitle(string title) =>
        title.Length != 0 ? $"Delete “{title}”?" : "Delete script?";

    public static string Duplicate => "Duplicate";

    /// <summary>
    /// Appends " (Copy)" to whatever title it is given and never checks for an existing suffix:
    /// "Notes" gives "Notes (Copy)", "Notes (Copy)" gives "Notes (Copy) (Copy)", and an empty title
    /// gives " (Copy)".
    /// </summary>
    public static string DuplicatedTitle(string title) => string.Create(CultureInfo.InvariantCulture, $"{title} (Copy)");

    public static string EditorCalmCleanUp => "Clean Up";

    public static string EditorCalmDocumentTools => "Document Tools";

    public static string EditorCalmDropLine => "Or drop a file anywhere in this window.";

    public static string EditorCalmEmphasis => "Emphasis";

    public static string EditorCalmEmptyTitle => "Write or paste your script";

    /// <summary>
    /// Carries the ImportFormatList wording with a closing full stop added; the two are separate
    /// literals, so editing one does not change the other.
    /// </summary>
    public static string EditorCalmImportBody => "Word, Pages (export first), PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint.";

    public static string EditorCalmImportTitle => "Import a File…";

    public static string EditorCalmLocateTargetLength => "Target Length…";

    public static string EditorCalmLooksLikeMarkdown => "Looks like Markdown";

    public static string EditorCalmNewScriptBody => "Start with a blank page.";

    public static string EditorCalmNotes => "Notes";

    public static string EditorCalmOlder => "Older";

    public static string EditorCalmPinned => "Pinned";

    public static string EditorCalmPrevious30Days => "Previous 30 Days";

    public static string EditorCalmPrevious7Days => "Previous 7 Days";

    public static string EditorCalmReview => "Review…";

    public static string EditorCalmSampleBody => "A short script to read aloud.";

    public static string EditorCalmSearch => "Search";

    public static string EditorCalmSections => "Sections…";

    public static string EditorCalmSetTargetLength => "Set Target Length…";

    public static string EditorCalmShowLess => "Show Less";

    /// <summary>
    /// The count is printed as given: 12 gives "Show 12 More", and 0 or a negative number passes
    /// through unchanged.
    /// </summary>
    public static string EditorCalmShowMore(int count) => string.Create(CultureInfo.InvariantCulture, $"Show {count} More");

    public static string EditorCalmSidebarEmpty => "Your scripts appear here.";

    public static string EditorCalmToday => "Today";

    /// <summary>
    /// Only count decides singular or plural, while formatted is printed as it comes. Through
    /// EditorWordsText, 1 gives "1 word", 0 gives "0 words", and 1234 under an English culture
    /// gives "1,234 words".
    /// </summary>
    public static string EditorCalmWords(int count, string formatted) =>
        count == 1 ? $"{formatted} word" : $"{formatted} words";

    public static string EditorLockedDuringSession =>
        "This script is on the Prompter; editing opens when the talk ends.";

    public static string EditorNotSavedYet => "Not saved yet — RALVALIA keeps trying.";

    public static string EditorNotSavedYetHelp =>
        "If this stays, copy your text into another document to keep it safe.";

    public static string EmphasisDenseWarning => "Dense emphasis";

    public static string EmptyScriptPreview => "Empty script";

    public static string ImportEmpty => "The file has no text.";

    public static string ImportErrorUnknown => "Your library is unchanged.";

    public static string ImportFile => "Import…";

    public static string ImportFileHelp =>
        "Import a Word, Pages (export first), PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint file. Export Pages or Keynote as Word or PDF first.";

    public static string ImportLockedPDF =>
        "This PDF is protected with a password. Remove the password, then import it again.";

    public static string ImportNoText =>
        "This PDF has no selectable text (for example a scanned page). Export the text or paste it in.";

    public static string ImportNotDownloaded =>
        "This file is still in iCloud. RALVALIA started downloading it; import it again once it is on this Mac.";

    /// <summary>
    /// The operation name is inserted verbatim, so "Export" gives "Export failed".
    /// </summary>
    public static string ImportOperationFailed(string operation) => string.Create(CultureInfo.InvariantCulture, $"{operation} failed");

    /// <summary>
    /// Wraps the reason in parentheses inside a full sentence. The lowercase fragments
    /// ImportUnreadablePDF and ImportUnsupportedEncoding fit this slot, for example "RALVALIA
    /// couldn’t open this file (the PDF could not be opened)."
    /// </summary>
    public static string ImportReadFailed(string reason) => string.Create(CultureInfo.InvariantCulture, $"RALVALIA couldn’t open this file ({reason}).");

    public static string ImportSheetChooseAnother => "Choose Another File…";

    /// <summary>
    /// The megabytes value is written as a plain integer, so 50 gives "This file is larger than 50
    /// MB. Import a shorter version of the script."
    /// </summary>
    public static string ImportSheetLargerThan(int megabytes) =>
        string.Create(CultureInfo.InvariantCulture, $"This file is larger than {megabytes} MB. Import a shorter version of the script.");

    /// <summary>
    /// Has the same text as ImportLockedPDF but is held as its own literal, so the two change
    /// independently; the same holds for ImportSheetSourceChanged and ImportSourceChanged.
    /// </summary>
    public static string ImportSheetLockedPDF =>
        "This PDF is protected with a password. Remove the password, then import it again.";

    public static string ImportSheetNoSpeakerNotes =>
        "This presentation has no speaker notes to import.";

    public static string ImportSheetNoTextLayer =>
        "This PDF has no text RALVALIA can read. It may be a scanned image.";

    public static string ImportSheetNotDownloaded =>
        "Downloading from iCloud… Open the file again in a moment.";

    public static string ImportSheetReadError =>
        "The file couldn’t be read. It may be damaged, or saved in a format RALVALIA doesn’t open.";

    public static string ImportSheetSourceChanged =>
        "This file changed while RALVALIA was reading it. Import it again.";

    public static string ImportSheetUnknownFormat =>
        "RALVALIA can’t open this kind of file. Try Word, Pages (export first), PDF, plain text, Markdown, RTF, OpenDocument or PowerPoint.";

    public static string ImportSourceChanged =>
        "This file changed while RALVALIA was reading it. Import it again.";

    /// <summary>
    /// Uses the same number slot as ImportSheetLargerThan with different wording; 50 gives "The
    /// file is larger than the 50 MB import limit. Split it or export a smaller copy."
    /// </summary>
    public static string ImportTooLarge(int megabytes) =>
        string.Create(CultureInfo.InvariantCulture, $"The file is larger than the {megabytes} MB import limit. Split it or export a smaller copy.");

    /// <summary>
    /// A lowercase clause with no closing stop, unlike the full sentences around it, so it reads
    /// correctly inside another sentence.
    /// </summary>
    public static string ImportUnreadablePDF => "the PDF could not be opened";

    public static string ImportUnsafeSource =>
        "Only a regular file can be imported, not a link or a folder.";

    /// <summary>
    /// Like ImportUnreadablePDF, this is a lowercase fragment meant to sit inside a larger
    /// sentence.
    /// </summary>
    public static string ImportUnsupportedEncoding => "the text encoding is not recognized";

    public static string ImportUnsupportedFormat =>
        "This file type can’t be imported. Use a text, RTF, Word, OpenDocument, PDF or PowerPoint file.";

    public static string LiveScriptDeleteNotice => "Available when you stop reading.";

    public static string LoadPlaceholder => "Pick a script or write a new one to begin…";

    public static string NewScript => "New Script";

    public static string Ok => "OK";

    public static string OutlineTitle => "Outline";

    public static string PagesExportGuidance =>
        "Open this document in Pages, choose File > Export To > Word, then import the exported .docx file into RALVALIA. You can also export as RTF, plain text, or PDF with selectable text. RALVALIA does not need permission to control Pages.";

    public static string Pause => "Pause";

    public static string Pin => "Pin";

    public static string PlayChooseOrAddScript => "Choose or add a script to start.";

    public static string PracticeRun => "Practice Run";

    public static string Resume => "Resume";

    public static string ScriptTitlePlaceholder => "Title";

    public static string ScriptTitleSpoken => "Script title";

    public static string SearchEmptyMessage => "Try a different search.";

    public static string SearchEmptyTitle => "No results";

    public static string SettingsTitle => "Settings";

    public static string SplitScriptButton => "Split Script…";

    public static string SplitScriptConfirm => "Split";

    public static string SplitScriptPreparing => "Preparing script parts…";

    public static string SplitScriptTitle => "Split Script";

    public static string StartReading => "Start Reading";

    public static string StartReadingWaitsForModel =>
        "Start Reading is available once RALVALIA is ready.";

    public static string StatusBarListening => "Following";

    public static string StatusBarMicrophone => "Microphone";

    public static string StatusBarMicrophoneHelp => "Microphone settings";

    public static string StatusBarMicrophoneOff => "Microphone off";

    public static string Stop => "Stop";

    /// <summary>
    /// The 80 appears only in this text; nothing in this class checks how long a title is.
    /// </summary>
    public static string TitleLimitHint => "Titles can be up to 80 characters.";

    public static string TrickySpotEditFirstWords => "Edit First Words";

    public static string TrickySpotListTitle => "These list items start the same way";

    public static string TrickySpotOpeningTitle => "These lines start the same way";

    public static string TrickySpotQuoteTitle => "This quote repeats later words";

    public static string TrickySpotShowBoth => "Show Both";

    public static string TrickySpotsHelp =>
        "Places where a skip could confuse RALVALIA for a moment.";

    public static string TrickySpotsTitle => "Tricky Spots";

    public static string Unpin => "Unpin";

    /// <summary>
    /// Uses the invariant culture, and plain int formatting adds no group separators, so 1 gives "1
    /// word" and 1234 gives "1234 words". EditorWordsText, by contrast, groups digits by culture.
    /// </summary>
    public static string WordCount(int count) => string.Create(CultureInfo.InvariantCulture, $"{count} {(count == 1 ? "word" : "words")}");

    // Counts.
    public static string EditorWordsText(int words, CultureInfo culture) =>
        EditorCalmWords(words, words.ToString("N0", culture));
}
