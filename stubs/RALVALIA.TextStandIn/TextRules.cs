// Stands in for the native engine's plain text rules (behind ralvalia_text_call): search folding, paste and
// Markdown clean-up, the title rules, row titles and previews, the duration estimate and speech forms.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RALVALIA.TextStandIn;

internal static partial class TextRules
{
    /// <summary>Titles can be up to 80 characters (the editor's TitleLimitHint).</summary>
    internal const int TitleLimit = 80;

    /// <summary>The speaking pace of the estimate: 150 words a minute typically, 120 for a slower read.</summary>
    private const double SecondsPerWord = 0.4, SlowSecondsPerWord = 0.5;

    /// <summary>The titles RALVALIA gives a script itself; such a row reads by the script's first words.</summary>
    private static readonly string[] DefaultTitles = ["New Script", "Yeni Script", "Untitled Script"];

    [GeneratedRegex(@"!?\[([^\]\n]*)\]\([^)\n]*\)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownLink();

    [GeneratedRegex(@"^[ ]{0,3}#{1,6}[ \t]+(.*?)(?:[ \t]+#+)?[ \t]*$", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownHeading();

    [GeneratedRegex(@"^[ \t]*(?:[-*+•]|\d+[.)])[ \t]+", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownListMarker();

    [GeneratedRegex(@"^[ \t]*(?:=+|-{3,}|\*{3,}|_{3,})[ \t]*\n?", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownRules();

    [GeneratedRegex(@"^(.*?) copy(?: (\d{1,9}))?$", RegexOptions.CultureInvariant)]
    private static partial Regex CopyTitle();

    /// <summary>
    /// Text as search compares it: compatibility forms and accents dropped, lower case, typographic quotes
    /// straight, every run of whitespace one space.
    /// </summary>
    internal static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        var space = false;
        foreach (var rune in text.Normalize(NormalizationForm.FormKD).EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark) continue;
            if (Rune.IsWhiteSpace(rune))
            {
                space = folded.Length > 0;
                continue;
            }
            if (space) folded.Append(' ');
            space = false;
            var lower = Rune.ToLowerInvariant(rune).Value switch
            {
                'ı' => "i",
                '‘' or '’' => "'",
                '“' or '”' => "\"",
                _ => Rune.ToLowerInvariant(rune).ToString(),
            };
            folded.Append(lower);
        }
        return folded.ToString();
    }

    internal static string TrimEndPunctuation(string text) => text.TrimEnd().TrimEnd('.', ',', ';', ':', '!', '?', '…', '—', '-');

    internal static bool HasMarkdownLink(string content) => MarkdownLink().IsMatch(content);

    /// <summary>Heading marks, list markers, rules and link brackets taken away; the words stay.</summary>
    internal static string CleanMarkdown(string content) =>
        MarkdownListMarker().Replace(MarkdownHeading().Replace(MarkdownRules().Replace(MarkdownLink().Replace(content, "$1"), ""), "$1"), "");

    /// <summary>
    /// Pasted text as plain script text: one kind of line break, no-break spaces and tabs as spaces, no
    /// invisible or control characters, no spaces at line ends.
    /// </summary>
    internal static string Paste(string text)
    {
        var plain = new StringBuilder(text.Length);
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        foreach (var c in normalized)
        {
            switch (c)
            {
                case '\r' or '\u2028' or '\u2029' or '\u000B' or '\u000C':
                    plain.Append('\n');
                    break;
                case '\t' or '\u00A0' or '\u202F' or '\u2007':
                    plain.Append(' ');
                    break;
                case '\u00AD' or '\u200B' or '\uFEFF' or '\u2060':
                    break;
                default:
                    if (c == '\n' || !char.IsControl(c)) plain.Append(c);
                    break;
            }
        }
        return string.Join('\n', plain.ToString().Split('\n').Select(line => line.TrimEnd(' ')));
    }

    /// <summary>At most <paramref name="limit"/> characters as the reader counts them, without trailing spaces.</summary>
    internal static string Limited(string title, int limit = TitleLimit)
    {
        var info = new StringInfo(title);
        return (info.LengthInTextElements <= limit ? title : info.SubstringByTextElements(0, limit)).TrimEnd();
    }

    private static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>
    /// A keystroke in the title field: pasted line breaks become spaces, and a title growing past the limit
    /// is cut to it; null when the typed text stands. Shortening an over-long title is never undone.
    /// </summary>
    internal static string? TitleEdited(string old, string @new)
    {
        if (@new.AsSpan().IndexOfAny('\n', '\r') >= 0)
            return Limited(string.Join(' ', @new.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim())));
        return Length(@new) > TitleLimit && Length(@new) > Length(old) ? Limited(@new) : null;
    }

    /// <summary>The committed title: trimmed, inner whitespace one space, within the limit; null when unchanged.</summary>
    internal static string? TitleCommitted(string title)
    {
        var committed = Limited(string.Join(' ', title.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));
        return committed == title ? null : committed;
    }

    /// <summary>"Talk" gives "Talk copy", "Talk copy" gives "Talk copy 2", and so on; the name is shortened to fit.</summary>
    internal static string CopyTitle(string title)
    {
        var trimmed = title.Trim();
        if (trimmed.Length == 0) return "";
        var match = CopyTitle().Match(trimmed);
        var (name, suffix) = match.Success && match.Groups[1].Length > 0
            ? (match.Groups[1].Value, " copy " + (match.Groups[2].Success ? long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) + 1 : 2).ToString(CultureInfo.InvariantCulture))
            : (trimmed, " copy");
        return Limited(name, TitleLimit - suffix.Length) + suffix;
    }

    internal static string PartTitle(string title, int part)
    {
        var suffix = string.Create(CultureInfo.InvariantCulture, $" (Part {part})");
        return Limited(title.Trim(), TitleLimit - suffix.Length) + suffix;
    }

    /// <summary>
    /// A row's title: its own name, or for one of RALVALIA's default names the script's first words (up to
    /// 40 characters of its first spoken line). A default name stays when there are no words.
    /// </summary>
    internal static string RowTitle(string title, string content)
    {
        var trimmed = title.Trim();
        if (trimmed.Length > 0 && !DefaultTitles.Contains(trimmed, StringComparer.Ordinal)) return Limited(trimmed);
        var words = ScriptMarkup.Words(content);
        if (words.Count == 0) return trimmed.Length == 0 ? DefaultTitles[0] : trimmed;
        var lineEnd = content.IndexOf('\n', words[0].Start);
        var first = new StringBuilder(words[0].Text);
        foreach (var word in words.Skip(1))
        {
            if ((lineEnd >= 0 && word.Start > lineEnd) || first.Length + 1 + word.Text.Length > 40) break;
            first.Append(' ').Append(word.Text);
        }
        return TrimEndPunctuation(first.ToString());
    }

    /// <summary>The row's quiet line: the first spoken words, up to about 100 characters; null without words.</summary>
    internal static string? RowPreview(string content)
    {
        var preview = new StringBuilder();
        foreach (var word in ScriptMarkup.Words(content))
        {
            if (preview.Length > 0 && preview.Length + 1 + word.Text.Length > 100) break;
            if (preview.Length > 0) preview.Append(' ');
            preview.Append(word.Text);
        }
        return preview.Length == 0 ? null : preview.ToString();
    }

    /// <summary>Seconds at the typical and the slower pace, and the minutes shown: "under 1 min", "4 min", "3–4 min".</summary>
    internal static (double P50, double P90, string Text) Duration(int words)
    {
        double p50 = words * SecondsPerWord, p90 = words * SlowSecondsPerWord;
        if (words == 0) return (0, 0, "");
        if (p90 < 60) return (p50, p90, "under 1 min");
        var low = Math.Max(1, (int)Math.Round(p50 / 60, MidpointRounding.AwayFromZero));
        var high = Math.Max(low, (int)Math.Round(p90 / 60, MidpointRounding.AwayFromZero));
        return (p50, p90, low == high
            ? string.Create(CultureInfo.InvariantCulture, $"{low} min")
            : string.Create(CultureInfo.InvariantCulture, $"{low}–{high} min"));
    }

    // ----- speech forms: written forms a reader says differently ----------------------------------------

    [GeneratedRegex(@"(?<![\p{L}\p{N}.,])(\d+(?:[.,]\d+)?)\s?°\s?([CF])(?![\p{L}\p{N}])", RegexOptions.CultureInvariant)]
    private static partial Regex Temperature();

    [GeneratedRegex(@"(?<![\p{L}\p{N}.,])(\d+(?:[.,]\d+)?)\s?°(?!\s?[CF](?![\p{L}\p{N}]))", RegexOptions.CultureInvariant)]
    private static partial Regex Degrees();

    [GeneratedRegex(@"(?<![\p{L}\p{N}.,])(\d+(?:[.,]\d+)?)\s?%", RegexOptions.CultureInvariant)]
    private static partial Regex Percent();

    [GeneratedRegex(@"(?<=\s|^)&(?=\s|$)", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex Ampersand();

    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?:e\.g\.|i\.e\.|etc\.|vs\.)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Abbreviation();

    /// <summary>Every suggestion in the text, in order: its id (kind and place), range, original, replacement and kind.</summary>
    internal static List<(string Id, int Start, int Length, string Original, string Replacement, string Kind)> SpeechForms(string content)
    {
        var forms = new List<(string, int, int, string, string, string)>();
        void Add(Regex pattern, string kind, Func<Match, string> say)
        {
            foreach (Match match in pattern.Matches(content))
                forms.Add(($"{kind}:{match.Index.ToString(CultureInfo.InvariantCulture)}", match.Index, match.Length, match.Value, say(match), kind));
        }
        Add(Temperature(), "degree", match => match.Groups[1].Value + " degrees " + (match.Groups[2].Value == "C" ? "Celsius" : "Fahrenheit"));
        Add(Degrees(), "degree", match => match.Groups[1].Value + " degrees");
        Add(Percent(), "symbol", match => match.Groups[1].Value + " percent");
        Add(Ampersand(), "symbol", _ => "and");
        Add(Abbreviation(), "abbreviation", match => match.Value.ToLowerInvariant() switch
        {
            "e.g." => "for example",
            "i.e." => "that is",
            "etc." => "et cetera",
            _ => "versus",
        });
        return forms.OrderBy(form => form.Item2).ToList();
    }

    /// <summary>The text with the chosen suggestions (by id) said out in place.</summary>
    internal static string ApplySpeechForms(string content, IReadOnlyCollection<string> chosen)
    {
        var applied = new StringBuilder(content);
        foreach (var form in SpeechForms(content).Where(form => chosen.Contains(form.Id)).OrderByDescending(form => form.Start))
            applied.Remove(form.Start, form.Length).Insert(form.Start, form.Replacement);
        return applied.ToString();
    }
}
