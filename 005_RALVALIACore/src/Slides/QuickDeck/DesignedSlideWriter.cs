using System.Text.RegularExpressions;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Core.Slides.QuickDeck;

/// Improves a quick slide draft with a careful design pass. The result is
/// kept only when the checks here accept it.
public static partial class DesignedSlideWriter
{
    internal const int TitleWords = 7, PointWords = 10, LineWords = 12, PointLineWords = 14,
        QuoteWords = 25;
    internal const int MinPoints = 2, MaxPoints = 4;

    /// Returns the careful draft, or `quick` if anything goes wrong.
    public static SlideDraft Design(string paragraph, SlideDraft quick)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        ArgumentNullException.ThrowIfNull(quick);
        // Title slides skip the design pass and are returned unchanged.
        if (quick.Layout == "title") return quick; // nothing to improve
        try
        {
            var careful = new Design(paragraph, quick).Draft();
            return careful is not null && Accepted(careful, paragraph) ? careful : quick;
        }
        catch (Exception) { return quick; } // the original draft is returned, whatever happened
    }

    /// Drops any line longer than its limit instead of truncating it.
    public static SlideDraft WithinLineLimits(SlideDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        string? kicker = Fit(draft.Kicker, TitleWords), subtitle = Fit(draft.Subtitle, LineWords);
        string? caption = Fit(draft.Caption, LineWords), attribution = Fit(draft.Attribution, LineWords);
        // The same instance is returned when every line fits, so callers can tell by reference
        // that nothing was dropped.
        return kicker != draft.Kicker || subtitle != draft.Subtitle || caption != draft.Caption || attribution != draft.Attribution
            ? draft with { Kicker = kicker, Subtitle = subtitle, Caption = caption, Attribution = attribution }
            : draft;
    }

    internal static bool Accepted(SlideDraft draft, string paragraph) => Rejection(draft, paragraph) is null;

    /// Returns why the draft is rejected (for diagnostics). `null` = accepted.
    internal static string? Rejection(SlideDraft draft, string paragraph)
    {
        // The design pass must not rewrite the spoken text; any difference, even whitespace,
        // rejects the draft.
        if (draft.Script != paragraph) return "script";
        // A title with no countable word, such as one made only of punctuation, counts as zero and
        // is rejected just like one that is too long.
        int words = WordCount(draft.Title); if (words is > TitleWords or 0) return "title length: " + draft.Title;
        // Kicker: hard cap only.
        if (draft.Kicker is not null && WordCount(draft.Kicker) > TitleWords) return "kicker length";
        foreach (string text in new[] { draft.Subtitle, draft.Caption, draft.Attribution })
            if (text is not null && WordCount(text) > LineWords) return "line length: " + text;
        if (draft.Quote is not null && WordCount(draft.Quote) > QuoteWords) return "quote length";
        foreach (DraftPoint point in draft.Points)
        {
            // Point text may run to fourteen words, but a detail under it is limited to ten.
            if (WordCount(point.Text) is > PointLineWords or 0) return "point length: " + point.Text;
            if (point.Detail is not null && WordCount(point.Detail) is > PointWords or 0) return "detail length: " + point.Detail;
        }
        switch (draft.Layout)
        {
            case "points":
                if (draft.Points.Count is < MinPoints or > MaxPoints) return "point count"; break;
            case "big-number":
                if (string.IsNullOrWhiteSpace(draft.Number) || !draft.Number!.Any(char.IsDigit) || draft.Points.Count != 0) return "big-number parts"; break;
            case "quote":
                if (string.IsNullOrWhiteSpace(draft.Quote) || draft.Points.Count != 0) return "quote parts"; break;
            case "chart":
                // Chart drafts are always rejected, so a chart design always falls back to the
                // quick draft.
                return "chart"; // unsupported so far
        }
        // Every word shown must come from the paragraph; numbers must be
        // faithful, the overlap must hold and no banned text may appear.
        var known = Keys(paragraph).ToHashSet(StringComparer.Ordinal);
        foreach (string text in VisibleTexts(draft))
        {
            if (string.IsNullOrWhiteSpace(text)) return "empty text";
            // Only keys with a letter are looked up here, so numbers and symbols are left to the
            // quantity check on the next line.
            if (!Keys(text).Where(key => key.Any(char.IsLetter)).All(known.Contains)) return "word not in paragraph: " + text;
            if (!SmartSlideValidator.HasFaithfulQuantities(text, paragraph)) return "number not faithful: " + text;
            if (!SmartSlideValidator.PassesLexicalOverlap(text, paragraph)) return "lexical overlap: " + text;
            if (SmartSlideValidator.ContainsBannedText(text)) return "banned text: " + text;
        }
        return null;
    }

    /// Every text the slide shows: its lines, its points with their details,
    /// and each column's heading and text.
    internal static IEnumerable<string> VisibleTexts(SlideDraft draft)
    {
        foreach (string? text in new[] { draft.Kicker, draft.Title, draft.Subtitle, draft.Number, draft.Caption, draft.Quote, draft.Attribution })
            if (text is not null) yield return text;
        foreach (DraftPoint point in draft.Points)
        {
            yield return point.Text;
            if (point.Detail is not null) yield return point.Detail;
        }
        foreach (DraftColumn column in draft.Columns)
        {
            yield return column.Heading;
            yield return column.Text;
        }
    }

    internal static int WordCount(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.Any(char.IsLetterOrDigit)); // "$250"/"90%" count as one each

    internal static IEnumerable<string> Keys(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
        .Select(Key).Where(key => key.Length > 0);

    internal static string Key(string word)
    {
        // Currency, percent, degree and minus signs are kept on a key, so "$250" and "250" are
        // different keys, while surrounding quotes and commas are trimmed away.
        bool IsTrim(char c) => (char.IsPunctuation(c) || char.IsSymbol(c)) && !"$€£¥₺₹%°−".Contains(c, StringComparison.Ordinal);
        int a = 0, b = word.Length;
        while (a < b && IsTrim(word[a])) a++;
        while (b > a && IsTrim(word[b - 1])) b--;
        // Curly apostrophes become straight ones, so "don’t" on the slide matches "don't" in the
        // paragraph.
        return word[a..b].Replace('’', '\'').ToLowerInvariant();
    }

    internal static bool HasContent(string word) => Key(word).Any(char.IsLetterOrDigit);

    // --- speaking text -------------------------------------------------------

    // Script markup never reaches the audience: bracketed stage notes are not
    // spoken, and emphasis asterisks are not words.
    [GeneratedRegex(@"\[[^\]\n]*\]", RegexOptions.CultureInvariant, 200)]
    private static partial Regex BracketNotePattern();
    // Short parenthetical delivery cue.
    [GeneratedRegex(@"\((?:[^()\n]{0,40})\)(?=\s|$|[.,;:!?])", RegexOptions.CultureInvariant, 200)]
    private static partial Regex ParenCuePattern();
    /// <summary>
    /// Underscores or asterisks count as emphasis only when they do not touch a letter or digit, so
    /// snake_case words and "2*3" keep their marks.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])[*_]{1,2}([^*_\s][^*_]*?)[*_]{1,2}(?![\p{L}\p{N}])", RegexOptions.CultureInvariant, 200)]
    private static partial Regex EmphasisPattern();

    internal static string Spoken(string paragraph)
    {
        // Brackets go first, so a parenthetical inside a stage note is removed with its note
        // rather than matched alone.
        string spoken = BracketNotePattern().Replace(paragraph, " ");
        spoken = ParenCuePattern().Replace(spoken, " ");
        // Only the markers are dropped; "$1" keeps the emphasised words in the spoken text.
        spoken = EmphasisPattern().Replace(spoken, "$1");
        return spoken;
    }

    /// <summary>
    /// A line over its limit becomes null rather than being cut, so no partial sentence is shown;
    /// with a limit of 12, a 13-word caption disappears.
    /// </summary>
    internal static string? Fit(string? text, int limit)
        => text is null || WordCount(text) <= limit ? text : null;
}
