namespace RALVALIA.Core;
#pragma warning disable SYSLIB1045
using System;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Normalizes number representations for consistent matching.
/// Converts "two hundred" ↔ "200", "1,000" ↔ "1000", ordinals ↔ cardinals.
/// </summary>
public static partial class NumberNormalizer
{
    private static readonly (string Word, int Value)[] Ones =
    [
        ("zero", 0), ("one", 1), ("two", 2), ("three", 3), ("four", 4),
        ("five", 5), ("six", 6), ("seven", 7), ("eight", 8), ("nine", 9),
        ("ten", 10), ("eleven", 11), ("twelve", 12), ("thirteen", 13),
        ("fourteen", 14), ("fifteen", 15), ("sixteen", 16), ("seventeen", 17),
        ("eighteen", 18), ("nineteen", 19)
    ];

    private static readonly (string Word, int Value)[] Tens =
    [
        ("twenty", 20), ("thirty", 30), ("forty", 40), ("fifty", 50),
        ("sixty", 60), ("seventy", 70), ("eighty", 80), ("ninety", 90)
    ];

    private static readonly Regex CommaNumberRegex = ReadThousandsSeparator();
    private static readonly Regex OrdinalRegex = ReadOrdinal();

    // Matches negative cues and numeric tokens. Numeric = comma-grouped,
    // plain decimal, or spelled-out cardinal (tens optionally followed by
    // a ones word, joined by a hyphen or a space).
    private static readonly Regex SignedNumberRegex = ReadSignedNumber();

    /// <summary>
    /// Normalize text to have numbers in consistent format.
    /// Detects "minus 1" → "- 1", so the alignment
    /// step sees the more specific "- 1" rather than greedily aligning
    /// a bare "1" from both documents.
    /// </summary>
    public static string NormalizeForMatching(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        return SignedNumberRegex.Replace(text, m =>
        {
            var prefix = m.Groups["pre"].Value;
            var currency = m.Groups["cur"].Value;
            var minusBeforeDigits = m.Groups["neg2"].Value;
            var num = m.Groups["dig"].Value.Replace(",", "");

            if (string.IsNullOrEmpty(num))
            {
                var word = m.Groups["word"].Value;
                try { num = Normalize(word)!; }
                catch (System.OverflowException) { return m.Value; }
            }

            var isExplicitNegative =
                !string.IsNullOrEmpty(prefix)
                || !string.IsNullOrEmpty(minusBeforeDigits)
                || m.Value.StartsWith('-')
                || m.Value.StartsWith('−')
                || m.Value.StartsWith('–');

            return isExplicitNegative ? $"- {currency}{num}" : m.Value;
        });
    }

    /// <summary>
    /// Convert spelled-out numbers to numeric format for consistent matching.
    /// Handles: "two hundred" → 200, "twenty one" → 21, "one thousand five hundred two" → 1502
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text;

        var s = text.Trim().ToLowerInvariant().Replace("-", " ");

        // Handle ordinals: "25th" → number plus matching suffix
        var ordinalMatch = OrdinalRegex.Match(s);
        if (ordinalMatch.Success)
        {
            var numStr = Normalize(ordinalMatch.Groups[1].Value)!;
            return numStr + GetOrdinalSuffix(int.Parse(numStr));
        }

        // Spelled-out numbers: "two hundred" → 200
        if (TryParseSpelled(s, out var spelled))
            return spelled.ToString();

        // Strip commas for numeric comparison: "1,000" → "1000"
        s = CommaNumberRegex.Replace(s, m => m.Value.Replace(",", ""));

        // Try parsing as plain number (handles "1000", "3.14", "-5", etc.)
        // But only if there's at least one digit
        if (s.Any(char.IsDigit))
        {
            if (long.TryParse(s, out var whole))
                return whole.ToString();
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dec))
                return dec % 1.0 == 0 ? ((long)dec).ToString() : dec.ToString("G");
        }

        return null; // Not a number
    }

    private static bool TryParseSpelled(string text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Strip leading "a" (as in "a hundred", "a million")
        var idx = 0;
        if (words.Length > 0 && words[0] == "a") idx = 1;

        long current = 0;
        long total = 0;
        var hasPrevWordNumber = false;

        for (; idx < words.Length; idx++)
        {
            var w = words[idx];

            // Ones
            var matchedOnes = false;
            foreach (var (word, val) in Ones)
            {
                if (w == word)
                {
                    current += val;
                    hasPrevWordNumber = true;
                    matchedOnes = true;
                    break;
                }
            }
            if (matchedOnes) continue;

            // Tens
            if (Array.Exists(Tens, t => t.Word == w))
            {
                var tensVal = Tens.First(t => t.Word == w).Value;
                var compound = false;
                // Check for compound: "twenty five"
                if (idx + 1 < words.Length)
                {
                    var next = words[idx + 1];
                    foreach (var (ones, val) in Ones)
                    {
                        if (next == ones)
                        {
                            current += tensVal + val;
                            idx++;
                            compound = true;
                            break;
                        }
                    }
                }
                if (!compound)
                    current += tensVal;
                hasPrevWordNumber = true;
                continue;
            }

            if (w == "hundred")
            {
                if (current == 0) current = 1;
                current *= 100;
                continue;
            }

            if (w == "thousand" || w == "million" || w == "billion")
            {
                if (current == 0) current = 1;
                var scale = w == "thousand" ? 1_000L : w == "million" ? 1_000_000L : 1_000_000_000L;
                total += current * scale;
                current = 0;
                continue;
            }

            // Not a number word
            if (hasPrevWordNumber) break;
            // Could be "a" followed by number: "a hundred"
            if (w is "a" or "an" or "one") continue;
            return false;
        }

        if (hasPrevWordNumber || current > 0 || total > 0)
        {
            value = total + current;
            return true;
        }

        return false;
    }

    private static string GetOrdinalSuffix(int n)
    {
        var lastTwo = n % 100;
        if (lastTwo >= 11 && lastTwo <= 13) return "th";
        return (n % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
    }

    [GeneratedRegex(@"\d{1,3}(,\d{3})+")]
    private static partial Regex ReadThousandsSeparator();

    [GeneratedRegex(@"^(\d+)(?:th|st|nd|rd)$", RegexOptions.IgnoreCase)]
    private static partial Regex ReadOrdinal();

    [GeneratedRegex(
        @"(?<pre>[-−–]|minus\s+|negative\s+)?(?<cur>[$€£])?\s?(?<neg2>[-−])?" +
        @"(?:(?<dig>(?<![A-Za-z0-9.,])\d{1,3}(?:,\d{3})+(?:\.\d+)?|(?<![A-Za-z0-9.,])\d+(?:\.\d+)?)" +
        @"|(?<word>\b(?:twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety)(?:[- ](?:one|two|three|four|five|six|seven|eight|nine))?\b" +
          @"|\b(?:seventeen|eighteen|nineteen|thirteen|fourteen|fifteen|sixteen|eleven|twelve|three|seven|eight|zero|four|five|nine|one|two|six|ten)\b))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex ReadSignedNumber();
}
#pragma warning restore SYSLIB1045
