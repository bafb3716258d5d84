namespace RALVALIA.Core.Library;

/// <summary>Shared boundary cleaning and its copy-on-bad-unit implementation.</summary>
/// <remarks>
/// Unpaired UTF-16 surrogates cannot become valid UTF-8. Exactly that category is replaced with U+FFFD.
/// The replacement copy is allocated only when a bad code unit exists.
/// </remarks>
internal static class Utf16Text
{
    /// <summary>
    /// Scans without allocating and returns the same instance when every surrogate is correctly
    /// paired.
    /// </summary>
    public static string Clean(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var unit = text[i];
            if (!char.IsSurrogate(unit)) continue;
            // A valid pair is skipped as a whole so its low half is not seen again as a lone
            // surrogate.
            if (char.IsHighSurrogate(unit) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { i++; continue; }
            return Repair(text, i);
        }
        return text;
    }

    /// <summary>
    /// Units before firstBad were already checked by Clean, so the repair starts there; the string
    /// length never changes, so UTF-16 offsets stay valid.
    /// </summary>
    private static string Repair(string text, int firstBad)
    {
        var chars = text.ToCharArray();
        for (var i = firstBad; i < chars.Length; i++)
        {
            if (!char.IsSurrogate(chars[i])) continue;
            if (char.IsHighSurrogate(chars[i]) && i + 1 < chars.Length && char.IsLowSurrogate(chars[i + 1])) { i++; continue; }
            chars[i] = '\uFFFD';
        }
        return new string(chars);
    }
}
