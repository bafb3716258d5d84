/*
 * Text helpers for the fakes: word counts, paragraph and sentence splitting, word truncation, a
 * short SHA-256 hash, file-name cleanup and invariant-culture formatting.
 */
namespace RALVALIA.Core.Slides.Fakes;

internal static class FakeText
{
    /// <summary>
    /// A null separator array splits on any whitespace, and empty entries are dropped.
    /// </summary>
    public static int WordCount(string text) =>
        text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Paragraphs are separated by blank lines. Start is an offset into the text after CRLF becomes
    /// LF, so "A\n\n  B" gives ("A", 0) and ("B", 5).
    /// </summary>
    public static List<(string Text, int Start)> Paragraphs(string talk)
    {
        var result = new List<(string Text, int Start)>();
        var normalized = talk.Replace("\r\n", "\n", StringComparison.Ordinal);
        var sourceStart = 0;
        foreach (var raw in normalized.Split("\n\n", StringSplitOptions.None))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length > 0)
                result.Add((trimmed, sourceStart + raw.IndexOf(trimmed, StringComparison.Ordinal)));
            // The 2 accounts for the "\n\n" separator that Split removed.
            sourceStart += raw.Length + 2;
        }
        return result;
    }

    /// <summary>
    /// "Pi is 3.14. Done!" yields "Pi is 3.14." and "Done!".
    /// </summary>
    public static List<string> Sentences(string text)
    {
        var result = new List<string>();
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            var terminal = character == '.' || character == '!' || character == '?';
            // Only terminate a sentence on whitespace or end of text, so "3.14" and "e.g.x" survive.
            if (terminal && (index + 1 == text.Length || char.IsWhiteSpace(text[index + 1])))
            {
                var sentence = text[start..(index + 1)].Trim();
                if (sentence.Length > 0)
                    result.Add(sentence);
                start = index + 1;
            }
        }
        // Trailing text without a terminal mark is kept as a last sentence.
        var rest = text[start..].Trim();
        if (rest.Length > 0)
            result.Add(rest);
        return result;
    }

    /// <param name="count">Number of whitespace-separated words to keep.</param>
    public static string FirstWords(string text, int count)
    {
        var words = text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        // Trailing periods, commas, semicolons and colons are trimmed, so "Hello, world. Bye" with
        // count 2 gives "Hello, world".
        return string.Join(' ', words.Take(count)).TrimEnd('.', ',', ';', ':');
    }

    /// <summary>
    /// Keeps the first 16 hex characters (64 bits) of the SHA-256 of the UTF-8 bytes, lowercased.
    /// </summary>
    public static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();

    public static string SafeFileName(string title)
    {
        // The invalid set comes from the running platform, so the result can differ between
        // operating systems.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new System.Text.StringBuilder();
        foreach (var character in title)
            cleaned.Append(Array.IndexOf(invalid, character) >= 0 ? '-' : character);
        // Each invalid character becomes '-', and an empty or all-whitespace result becomes
        // "Untitled".
        var trimmed = cleaned.ToString().Trim();
        return trimmed.Length == 0 ? "Untitled" : trimmed;
    }

    public static string Invariant(FormattableString text) =>
        text.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
