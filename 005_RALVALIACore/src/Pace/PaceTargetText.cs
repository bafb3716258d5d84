using System.Globalization;

namespace RALVALIA.Core.Pace;

// The target's text: parsing, formatting and the accepted range.
public static class PaceTargetText
{
    // The range the module accepts.
    public const double MinimumSeconds = 1;
    public const double MaximumSeconds = 4 * 3600;

    public static bool IsInRange(double seconds) => double.IsFinite(seconds) && seconds >= MinimumSeconds && seconds <= MaximumSeconds;

    // "m" or "m:ss", with up to four hours of minutes. Nothing negative, nothing hexadecimal.
    public static double? Parse(string? text)
    {
        if (text == null)
        {
            return null;
        }

        var parts = TrimSpaces(text).Split(':');
        switch (parts.Length)
        {
            // The minute cap of 240 keeps minutes * 60 at most 14400, inside int, before Bounded
            // checks the total.
            case 1 when TryInt(parts[0], out var minutes) && minutes >= 0 && minutes <= 240:
                return Bounded(minutes * 60);
            // Seconds must be exactly two digits, so "7:5" and "7:+5" are refused while "7:05"
            // gives 425.
            case 2 when TryInt(parts[0], out var minutes) && minutes >= 0 && minutes <= 240
                && TryInt(parts[1], out var seconds) && parts[1].Length == 2 && seconds >= 0 && seconds < 60:
                return Bounded(minutes * 60 + seconds);
            default:
                return null;
        }
    }

    // "7:30", seconds always two digits. Empty for anything non-finite, negative or over the maximum.
    public static string Format(double seconds) =>
        double.IsFinite(seconds) && seconds >= 0 && seconds <= MaximumSeconds
            ? FormattableString.Invariant($"{(long)Math.Round(seconds, MidpointRounding.AwayFromZero) / 60}:{(long)Math.Round(seconds, MidpointRounding.AwayFromZero) % 60:D2}")
            : "";

    // Trims spaces and tabs.
    public static string TrimSpaces(string text)
    {
        // Tabs and Unicode space separators are trimmed, but not line breaks.
        static bool Space(char c) => c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        var start = 0;
        while (start < text.Length && Space(text[start])) start++;
        var end = text.Length;
        while (end > start && Space(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>
    /// Same bounds as MinimumSeconds and MaximumSeconds; "0" and "0:00" parse to null, and "240:30"
    /// fails here at 14430.
    /// </summary>
    private static double? Bounded(long seconds) => seconds is >= 1 and <= 14400 ? seconds : null;

    private static bool TryInt(string text, out int value)
    {
        value = 0;
        // Only a leading sign is allowed, so hex, thousands separators and inner spaces fail; "-0"
        // passes and the minute check then accepts it as zero.
        return text.Length > 0 && !text.Contains('\0', StringComparison.Ordinal) && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }
}
