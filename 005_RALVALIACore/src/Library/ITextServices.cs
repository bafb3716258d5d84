/*
 * Contract for synchronous text work on a script: statistics and stage text, tricky spots, markup
 * ranges and edits, row titles and previews, title handling, paste and Markdown cleanup, and
 * sample or split scripts. The three MarkupEdit methods share one shape, a text plus a start and a
 * length, while Samples also returns a title through an out parameter.
 */
using RALVALIA.Core.Markup;

namespace RALVALIA.Core.Library;

public interface ITextServices
{
    ScriptStats Stats(string content, string titleTyped, string locale);

    int StageWords(string content, string titleTyped);

    string StageText(string content, string titleTyped);

    IReadOnlyList<TrickySpot> TrickySpots(string content, string locale);

    MarkupRanges Ranges(string paragraph);

    MarkupEdit Emphasis(string text, int start, int length);

    MarkupEdit Note(string text, int start, int length);

    MarkupEdit Aside(string text, int start, int length);

    string RowTitle(string title, string content);

    string RowPreview(string content);

    string TitleEdited(string old, string @new, string stored);

    string TitleCommitted(string title);

    string CopyTitle(string title);

    string Fold(string text);

    string Paste(string text);

    string CleanMarkdown(string content);

    IReadOnlyList<(string Title, string Content)> Samples(out string firstOpenTitle);

    (string Title, string Content) FirstReadSample();

    IReadOnlyList<(string Title, string Content)> SplitParts(string title, string content, string titleTyped);
}
