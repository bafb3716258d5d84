/*
 * Checks a language model's slide proposal against its source paragraph and either builds a
 * SlideDraft from it or rejects it. The first TryCreateDraft builds a fresh points draft and fails
 * on any bad title or bullet. The second polishes an existing quick draft: it drops bad bullets
 * one at a time and falls back to the quick title. Both apply the same text checks: length and
 * word limits after whitespace is collapsed, a banned-phrase list, and a stem-based word overlap
 * with the paragraph. They also require every quantity a line states to appear in the paragraph
 * with a compatible unit. All state is static and read-only, so calls share nothing mutable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>
/// The deterministic gate between model output and the slide contract. It
/// rejects and clips; it does not repair.
/// </summary>
public static partial class SmartSlideValidator
{
    /// <summary>
    /// Compared ordinally, so "Chart" or "Title-Bullets" is not a valid layout.
    /// </summary>
    private static readonly HashSet<string> Layouts = new(StringComparer.Ordinal)
    { "title-bullets", "big-number", "quote", "two-column", "image-and-text", "chart" };

    // Meta-commentary and editor vocabulary that means a model answered about
    // writing rather than writing.
    private static readonly string[] BannedText =
    {
        "the paragraph", "note:", "key:", "as an ai", "as a language model",
    };

    /// <summary>
    /// Accepts the proposal only if everything passes; on any failure it returns false and leaves
    /// draft null. The failures are a null field, a title or any bullet out of bounds, a duplicate
    /// bullet, or a misquoted number anywhere. The || chains stop at the first failure, so the
    /// quantity scan runs only on text that passed every other check.
    /// </summary>
    public static bool TryCreateDraft(string paragraph, SmartSlideResponse response, [NotNullWhen(true)] out SlideDraft? draft)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        ArgumentNullException.ThrowIfNull(response);
        draft = null;

        if (response.Title is null || response.Bullets is null ||
            response.Layout is null || response.Icon is null)
        {
            return false;
        }

        var title = Clean(response.Title);
        // Limits apply after Clean: the title must be 3–48 characters and 1–7 words. WordCount
        // ignores punctuation-only tokens, so "Growth —" is one word. An empty icon is allowed,
        // but a non-empty one must match IconPattern. The bullet count is checked before any
        // bullet is read.
        if (title.Length is < 3 or > 48 || WordCount(title) is > 7 or 0 ||
            ContainsBannedText(title) || !PassesLexicalOverlap(title, paragraph) ||
            !Layouts.Contains(response.Layout) ||
            (response.Icon.Length > 0 && !IconPattern().IsMatch(response.Icon)) ||
            response.Bullets.Count is < 2 or > 4)
        {
            return false;
        }

        var cleaned = new List<string>(response.Bullets.Count);
        // Duplicates are compared after cleaning and ignoring case, so "Lower costs" and "lower
        // costs" together reject the proposal.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in response.Bullets)
        {
            // A single null bullet rejects everything, unlike the polish overload, which skips
            // nulls.
            if (raw is null) return false;
            var bullet = Clean(raw);
            if (bullet.Length is < 3 or > 70 || WordCount(bullet) is > 10 or 0 ||
                ContainsBannedText(bullet) || !seen.Add(bullet) ||
                !PassesLexicalOverlap(bullet, paragraph))
            {
                return false;
            }
            cleaned.Add(bullet);
        }

        // Faithful beats polished: a stated quantity the model garbled, on any
        // line, rejects the whole proposal. Checked once, at acceptance.
        if (!HasFaithfulQuantities(title, paragraph) || cleaned.Any(bullet => !HasFaithfulQuantities(bullet, paragraph)))
        {
            return false;
        }

        // The draft is always a points slide whose script is the paragraph. response.Layout and
        // response.Icon are validated above but not copied into the draft.
        draft = new SlideDraft
        {
            Layout = "points",
            Title = title,
            Points = cleaned.ConvertAll(bullet => new DraftPoint { Text = bullet }),
            Script = paragraph,
            Provenance = CreateProvenance(response),
        };
        return true;
    }

    /// <summary>
    /// The Pro acceptance: a model polish must keep the ORIGINAL layout and may
    /// only rewrite the text of a points slide. A model title that fails any
    /// check falls back to the quick title rather than discarding a good polish.
    /// </summary>
    public static bool TryCreateDraft(
        string paragraph, SmartSlideResponse response, SlideDraft quick, [NotNullWhen(true)] out SlideDraft? draft)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(quick);
        draft = null;

        // Only a points slide for this paragraph, whose title has one to seven
        // words, may be polished; anything else keeps its structure untouched.
        if (quick.Layout != "points" || quick.Script != paragraph ||
            WordCount(quick.Title) is > 7 or 0 ||
            response.Title is null || response.Bullets is null ||
            response.Layout is null || response.Icon is null ||
            !Layouts.Contains(response.Layout) ||
            (response.Icon.Length > 0 && !IconPattern().IsMatch(response.Icon)))
        {
            return false;
        }

        // Bullets that fail a check are dropped individually (a third usable
        // bullet may survive).
        var bullets = response.Bullets
            .Where(bullet => bullet is not null)
            .Select(Clean)
            .Where(bullet => Keeps(bullet, paragraph, maximumCharacters: 70, maximumWords: 10))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();
        // Filtering runs before Take(4), so a five-bullet answer with one failing bullet still
        // yields four. Distinct keeps the first of any case-insensitive duplicates. Fewer than two
        // survivors rejects the polish.
        if (bullets.Count < 2)
        {
            return false;
        }

        var title = Clean(response.Title);
        // The title limits match the quick overload (3–48 characters, 1–7 words), but here a
        // failing title is replaced by quick.Title instead of rejecting the draft.
        var accepted = Keeps(title, paragraph, maximumCharacters: 48, maximumWords: 7)
            ? title
            : quick.Title; // a lone good polish must not be discarded

        // The with expression copies every other property of the quick draft, including Layout and
        // Script, which the guard above pinned to points and this paragraph.
        draft = quick with
        {
            Title = accepted,
            Points = bullets.ConvertAll(bullet => new DraftPoint { Text = bullet }),
            // A replaced title no longer matches its recorded source span.
            SourceSpans = PreserveSourceSpans(quick, accepted),
            Provenance = CreateProvenance(response),
        };
        return true;
    }

    /// <summary>
    /// Origin, provider and region are fixed strings; only Model and PromptVersion come from the
    /// response, and they are taken as given.
    /// </summary>
    private static SlideProvenance CreateProvenance(SmartSlideResponse response) => new()
    {
        Origin = "ai",
        Provider = "anthropic",
        Model = response.Model,
        Region = "global",
        PromptVersion = response.Prompt,
    };

    /// <summary>
    /// Copies the spans so the quick draft's dictionary is not changed. It drops the "title" span
    /// when the accepted title differs ordinally, and returns null rather than an empty dictionary.
    /// </summary>
    private static Dictionary<string, DraftSourceSpan>? PreserveSourceSpans(SlideDraft quick, string title)
    {
        if (quick.SourceSpans is null) return null;
        var spans = new Dictionary<string, DraftSourceSpan>(quick.SourceSpans, StringComparer.Ordinal);
        if (!string.Equals(title, quick.Title, StringComparison.Ordinal)) spans.Remove("title");
        return spans.Count == 0 ? null : spans;
    }

    /// <summary>
    /// Per-line acceptance for the polish path. It uses the same bounds as the quick path but runs
    /// the quantity check on each line by itself, so one bad line is dropped rather than sinking
    /// the rest.
    /// </summary>
    private static bool Keeps(string text, string paragraph, int maximumCharacters, int maximumWords)
        => text.Length >= 3 && text.Length <= maximumCharacters &&
            WordCount(text) > 0 && WordCount(text) <= maximumWords &&
            !ContainsBannedText(text) && HasFaithfulQuantities(text, paragraph) &&
            PassesLexicalOverlap(text, paragraph);

    /// <summary>
    /// Blank or whitespace-only text counts as banned, so every caller rejects it. The phrase test
    /// is a case-insensitive substring match, so "Key:" inside a longer line also matches.
    /// </summary>
    internal static bool ContainsBannedText(string text)
        => string.IsNullOrWhiteSpace(text) ||
            BannedText.Any(banned => text.Contains(banned, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Requires at least 60% of a line's content words to share a stem with the paragraph's content
    /// words.
    /// </summary>
    internal static bool PassesLexicalOverlap(string bullet, string paragraph)
    {
        // Paragraph words of three letters are kept, but line words need four, so short line words
        // never enter the ratio.
        var sourceWords = ContentWords(paragraph, minimum: 3)
            .Select(Stem)
            .ToHashSet(StringComparer.Ordinal);
        var bulletWords = ContentWords(bullet).ToArray();
        // A line with fewer than two content words passes without any overlap test.
        if (bulletWords.Length < 2) return true;

        // A hyphenated word also matches when any part of four or more letters does. For example,
        // "cost-cutting" matches a paragraph containing "cutting", because both yield the stem
        // "cutt".
        var matched = bulletWords.Count(word =>
            sourceWords.Contains(Stem(word)) ||
            word.Split('-').Any(part => part.Length >= 4 && sourceWords.Contains(Stem(part))));
        // Integer form of matched/total ≥ 3/5. With 4 content words, 2 matches give 10 < 12 and
        // fail, while 3 give 15 ≥ 12 and pass.
        return matched * 5 >= bulletWords.Length * 3;
    }

    /// <summary>
    /// Lowercases the text, takes runs of letters and hyphens, and trims edge hyphens. It then
    /// drops words shorter than the minimum and stop words; digits and apostrophes split words.
    /// </summary>
    private static IEnumerable<string> ContentWords(string text, int minimum = 4)
    {
        foreach (Match match in ContentWordPattern().Matches(text.ToLowerInvariant()))
        {
            var word = match.Value.Trim('-');
            if (word.Length >= minimum && !StopWords.Contains(word)) yield return word;
        }
    }

    /// <summary>
    /// Strips at most one suffix, trying them in StemSuffixes order and only if four letters
    /// remain, then keeps the first five letters. Both "marketing" and "markets" become "marke".
    /// </summary>
    private static string Stem(string word)
    {
        foreach (var suffix in StemSuffixes)
        {
            if (word.Length - suffix.Length >= 4 && word.EndsWith(suffix, StringComparison.Ordinal))
            {
                word = word[..^suffix.Length];
                break;
            }
        }
        return word[..Math.Min(5, word.Length)];
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and trims both ends; a null separator splits
    /// on all Unicode whitespace.
    /// </summary>
    private static string Clean(string text)
        => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Counts whitespace-separated tokens that contain a letter or digit, so a dash or bullet
    /// standing alone is not a word.
    /// </summary>
    private static int WordCount(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Count(word => word.Any(char.IsLetterOrDigit));

    /// <summary>
    /// Returns true when every number the output states meets one of two conditions. Either it is a
    /// unitless number inside an ordinal label such as "Step 3", or it equals a paragraph quantity
    /// in value with no conflicting unit; a missing unit on either side is compatible. Output with
    /// no quantities passes.
    /// </summary>
    internal static bool HasFaithfulQuantities(string output, string paragraph)
    {
        try
        {
            // A digit literal that cannot be parsed, on either side, rejects the line.
            if (!TryExtractQuantities(paragraph, sourceSide: true, out var source) ||
                !TryExtractQuantities(output, sourceSide: false, out var stated))
            {
                return false;
            }

            var labels = OrdinalLabelPattern().Matches(output);
            // Example: for the paragraph "revenue reached $3.5 million" and the output "$3.5M
            // revenue", both sides read 3,500,000 USD, so the line passes. "$35M" would fail.
            return stated.All(quantity =>
                (quantity.Unit is null && labels.Any(label =>
                    quantity.Start >= label.Index && quantity.End <= label.Index + label.Length)) ||
                source.Any(original =>
                    original.Value == quantity.Value &&
                    (quantity.Unit is null || original.Unit is null || quantity.Unit == original.Unit)));
        }
        catch (OverflowException)
        {
            // Overflow can come from scaling a huge value, such as by trillion. Like a regex
            // timeout, it rejects the line instead of propagating.
            return false;
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads every number match from left to right into a value: digits are parsed, and spelled
    /// English words are summed. It then reads what follows for ordinal, scale, percent and unit
    /// words, and applies the sign rules. Last, it copies closing units back across ranges. It
    /// returns false only when a digit literal cannot be parsed as a decimal.
    /// </summary>
    private static bool TryExtractQuantities(string text, bool sourceSide, out List<Quantity> quantities)
    {
        quantities = new List<Quantity>();
        foreach (Match match in NumberPattern().Matches(text))
        {
            var isWord = match.Groups["word"].Success;
            var literal = match.Groups[isWord ? "word" : "dig"].Value;
            decimal value;
            if (isWord)
            {
                // Compound words are summed, so "twenty-one" or "twenty one" gives 20 + 1 = 21.
                // Every word the pattern can match is a NumberWords key.
                value = literal.ToLowerInvariant()
                    .Split(new[] { '-', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Sum(word => NumberWords[word]);
            }
            else if (!decimal.TryParse(literal, NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            // end grows as suffixes are consumed, so a Quantity span covers the number, its scale
            // and its percent sign; the ordinal-label containment test relies on this.
            var end = match.Index + match.Length;
            // "1st", "3rd": a digit ordinal is a position, not a quantity.
            if (!isWord && OrdinalSuffixPattern().IsMatch(text[end..])) continue;

            // Letter suffixes apply only to digits and only when touching them. "2bn" is
            // 2,000,000,000 and "5k" is 5,000, while "5 k" gets no scale.
            var suffix = isWord ? Match.Empty : ScaleSuffixPattern().Match(text[end..]);
            if (suffix.Success)
            {
                value *= Scales[suffix.Groups[1].Value.ToLowerInvariant()];
                end += suffix.Length;
            }

            // A scale word may follow after one optional space and applies to words and digits
            // alike, so "one hundred" is 100 and "3.5 million" is 3,500,000. When both a suffix
            // and a scale word are present, both multiply.
            var scaleWord = ScaleWordPattern().Match(text[end..]);
            if (scaleWord.Success)
            {
                value *= Scales[scaleWord.Groups[1].Value.ToLowerInvariant()];
                end += scaleWord.Length;
            }

            // A currency symbol fixes the unit, and the ??= below keeps later percent or unit
            // words from overriding it.
            string? unit = match.Groups["cur"].Value switch
            {
                "$" => "USD",
                "€" => "EUR",
                "£" => "GBP",
                _ => null,
            };

            // A percent sign is consumed into the span. Otherwise the next word is looked up in
            // Units, and an unknown word leaves the quantity unitless. A named unit is not added
            // to the span.
            var percent = PercentPattern().Match(text[end..]);
            if (percent.Success)
            {
                unit ??= "pct";
                end += percent.Length;
            }
            else
            {
                var named = UnitPattern().Match(text[end..]);
                if (named.Success && Units.TryGetValue(named.Groups[1].Value.ToLowerInvariant(), out var namedUnit))
                {
                    unit ??= namedUnit;
                }
            }

            // A dash prefix is the minus sign only at the start of the text or
            // after an opening delimiter; after a word it is an infix.
            var prefix = match.Groups["pre"].Value;
            // A "minus" or "negative" prefix always negates, and so does a dash after a currency
            // symbol, as in "$-5".
            var negative = match.Groups["neg2"].Success ||
                prefix.Trim().Equals("minus", StringComparison.OrdinalIgnoreCase) ||
                prefix.Trim().Equals("negative", StringComparison.OrdinalIgnoreCase);
            if (!negative)
            {
                // For example, in "2020-2021" the second match is "-2021" and follows a digit, so
                // it stays positive. "(-3", or a dash at the very start of the text, is negative.
                negative = prefix is "-" or "−" or "–" &&
                    (match.Index == 0 || " (:=,;/".Contains(text[match.Index - 1], StringComparison.Ordinal));
            }
            if (negative)
            {
                value = -value;
            }

            // A bare spelled-out "one" counts as a quantity only on the source side.
            if (sourceSide || !isWord || !literal.Equals("one", StringComparison.OrdinalIgnoreCase) ||
                unit is not null || scaleWord.Success)
            {
                // An output-side "one" is skipped unless a unit or scale word follows, so "one of
                // the causes" does not demand a 1 in the paragraph.
                quantities.Add(new Quantity(value, unit, match.Index, end));
            }
        }

        // A range ("20 to 30 °C", "20–30 min") lends its closing unit to its
        // opening endpoint.
        for (var index = 0; index < quantities.Count - 1; index++)
        {
            var current = quantities[index];
            var next = quantities[index + 1];
            // next.Start is where its match begins, including any dash prefix, so for "20–30 min"
            // the gap is empty and the dash test applies.
            var between = text[current.End..next.Start];
            var dashed = text[next.Start] is '-' or '–' or '—';
            // Only a unitless endpoint borrows, and only from the quantity right after it, so
            // "20–30 min" makes 20 min as well as 30 min. Pairs are visited once from left to
            // right, so a borrowed unit never spreads further left.
            if (current.Unit is null && next.Unit is not null &&
                (RangePattern().IsMatch(between) || (string.IsNullOrWhiteSpace(between) && dashed)))
            {
                quantities[index] = current with { Unit = next.Unit };
            }
        }
        return true;
    }

    /// <summary>
    /// Order matters: "ing" and "es" are tried before "s", and the first suffix that fits wins.
    /// </summary>
    private static readonly string[] StemSuffixes = { "ing", "ed", "es", "s" };

    /// <summary>
    /// The lowercase keys cover every word that NumberPattern's word group can match, and the
    /// lookup lowercases first.
    /// </summary>
    private static readonly Dictionary<string, decimal> NumberWords =
        new(StringComparer.Ordinal)
        {
            ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4,
            ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
            ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13,
            ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16,
            ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19,
            ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
            ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
        };

    /// <summary>
    /// Shared by letter suffixes and scale words, and both lookups lowercase first. "m" means
    /// million here, so "5m" reads as 5,000,000.
    /// </summary>
    private static readonly Dictionary<string, decimal> Scales =
        new(StringComparer.Ordinal)
        {
            ["hundred"] = 100, ["thousand"] = 1000, ["million"] = 1_000_000m,
            ["billion"] = 1_000_000_000m, ["trillion"] = 1_000_000_000_000m,
            ["k"] = 1000, ["m"] = 1_000_000m, ["mn"] = 1_000_000m,
            ["b"] = 1_000_000_000m, ["bn"] = 1_000_000_000m,
        };

    /// <summary>
    /// Maps words to shared codes, so "3 hrs" equals "3 hours" and "5 dollars" equals "$5".
    /// </summary>
    private static readonly Dictionary<string, string> Units =
        new(StringComparer.Ordinal)
        {
            ["second"] = "s", ["seconds"] = "s", ["sec"] = "s",
            ["minute"] = "min", ["minutes"] = "min", ["min"] = "min",
            ["hour"] = "h", ["hours"] = "h", ["hr"] = "h", ["hrs"] = "h",
            ["day"] = "d", ["days"] = "d",
            ["week"] = "w", ["weeks"] = "w",
            ["month"] = "mo", ["months"] = "mo",
            ["year"] = "y", ["years"] = "y", ["yr"] = "y", ["yrs"] = "y",
            ["decade"] = "dec", ["decades"] = "dec",
            ["dollar"] = "USD", ["dollars"] = "USD", ["usd"] = "USD",
            ["euro"] = "EUR", ["euros"] = "EUR", ["eur"] = "EUR",
            ["pound"] = "GBP", ["pounds"] = "GBP", ["gbp"] = "GBP",
            ["percent"] = "pct", ["percentage"] = "pct", ["per cent"] = "pct",
        };

    /// <summary>
    /// Start and End index into the scanned text. End stops after any scale and percent sign but
    /// before a named unit.
    /// </summary>
    private sealed record Quantity(decimal Value, string? Unit, int Start, int End);

    /// <summary>
    /// An icon name starts with a lowercase letter and is 1–24 characters of lowercase letters,
    /// digits or hyphens. Every pattern in this class times out after 100 ms.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9-]{0,23}$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex IconPattern();

    /// <summary>
    /// A word starts with a letter and may contain hyphens, so "cost-cutting" stays one word.
    /// </summary>
    [GeneratedRegex(@"\p{L}[\p{L}-]*", RegexOptions.CultureInvariant, 100)]
    private static partial Regex ContentWordPattern();

    /// <summary>
    /// Ordinal lowercase entries that match ContentWords' lowercased output. Deck vocabulary such
    /// as "slide" or "summary" neither helps nor hurts the overlap ratio.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> StopWords =
        new(("about above after again against also because been before being below between both " +
            "could does doing down during each from further have having here hers herself himself " +
            "into itself just more most myself once only other ours ourselves over same should " +
            "some such than that their theirs them themselves then there these they this those " +
            "through under until very were what when where which while whom will with would your " +
            "yours yourself yourselves onto upon per via its " +
            // Model prose around a deck outline, words naming the deck itself,
            // and the negation/auxiliary stop set.
            "are was has had not and but the for you our out off any can may might must shall " +
            "slide chart table note notes key first second third fourth lecture talk paragraph " +
            "point points main idea summary")
            .Split(' '), StringComparer.Ordinal);

    // Spelled-out numbers are English only. $/€/£ are symbols every language uses.
    [GeneratedRegex(@"(?<pre>[-−–]|minus\s+|negative\s+)?(?<cur>[$€£])?\s?(?<neg2>[-−])?(?:(?<dig>(?<![A-Za-z0-9.,])\d{1,3}(?:,\d{3})+(?:\.\d+)?|(?<![A-Za-z0-9.,])\d+(?:\.\d+)?)" +
        @"|(?<word>\b(?:twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety)(?:[- ](?:one|two|three|four|five|six|seven|eight|nine))?\b|\b(?:seventeen|eighteen|nineteen|thirteen|fourteen|fifteen|sixteen|eleven|twelve|three|seven|eight|zero|four|five|nine|one|two|six|ten)\b))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex NumberPattern();

    /// <summary>
    /// Anchored to the text right after the digits, so "1st" is skipped but "1 st" is not.
    /// </summary>
    [GeneratedRegex(@"^(st|nd|rd|th)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex OrdinalSuffixPattern();

    /// <summary>
    /// The lookahead keeps "5min" and "3months" from reading as millions, and "mn" is tried before
    /// "m".
    /// </summary>
    [GeneratedRegex(@"^(k|mn|m|bn|b)(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex ScaleSuffixPattern();

    [GeneratedRegex(@"^\s?(hundred|thousand|million|billion|trillion)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex ScaleWordPattern();

    [GeneratedRegex(@"^\s?%", RegexOptions.CultureInvariant, 100)]
    private static partial Regex PercentPattern();

    /// <summary>
    /// Captures only the first word after an optional space or hyphen, so "10-year" reads as unit
    /// y.
    /// </summary>
    [GeneratedRegex(@"^(?:\s|-)?(per\s?cent|percent|percentage|[A-Za-z]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex UnitPattern();

    /// <summary>
    /// The whole gap between two numbers must be a single connector, optionally padded with
    /// whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:to|-|–|—|and|or)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex RangePattern();

    // An explicit ordinal label ("Part One", "Point 1") numbers the slide, not
    // the lecture's material; a unitless number inside it needs no source match.
    [GeneratedRegex(@"\b(?:part|step|phase|point|stage|section|item|slide|chapter|reason|way|rule|lesson|takeaway)s?\s+(?:one|two|three|four|five|six|seven|eight|nine|ten|\d+)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex OrdinalLabelPattern();
}
