namespace RALVALIA.Presentation.Slides;

using System.Globalization;
using System.Text;

/// <summary>
/// Recognises the disk running out under a take.
/// </summary>
public static class RecordDisk
{
    /// <summary>The HRESULT of ERROR_DISK_FULL.</summary>
    private const int ErrorDiskFull = -2_147_024_784;

    /// <summary>The HRESULT of ERROR_HANDLE_DISK_FULL.</summary>
    private const int ErrorHandleDiskFull = -2_147_024_857;

    /// <summary>
    /// Whether an engine error is the disk running out under the take.
    /// </summary>
    /// <remarks>
    /// Checked down the inner chain, up to five levels deep, because the write error usually arrives wrapped.
    /// </remarks>
    public static bool IsOutOfSpace(Exception error)
    {
        var current = error;
        // The walk stops after five levels or at the first missing inner error, whichever comes
        // first.
        for (var depth = 0; depth < 5 && current is not null; current = current.InnerException, depth++)
        {
            var code = current.HResult;
            // Either code counts, and the first match at any level wins.
            if (code is ErrorHandleDiskFull or ErrorDiskFull)
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Turns a title into a name a take's file can carry, and a take's length into text to show or to speak.
/// </summary>
public static class RecordNaming
{
    private const int MaxTitleLength = 80;

    private static readonly char[] ForbiddenOnWindows = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// The title with control characters and characters Windows forbids in file names turned into spaces,
    /// runs of white space collapsed, leading and trailing dots dropped and the length capped.
    /// </summary>
    public static string SafeTitle(string title)
    {
        var builder = new StringBuilder();
        foreach (var rune in (title ?? string.Empty).EnumerateRunes())
        {
            // Only characters in the Basic Multilingual Plane are checked against the list. A rune
            // outside it is always kept unless it is a control character.
            var replaced = Rune.IsControl(rune)
                || (rune.IsBmp && Array.IndexOf(ForbiddenOnWindows, (char)rune.Value) >= 0);
            builder.Append(replaced ? " " : rune.ToString());
        }

        // A null separator splits on every kind of white space, so a tab or a replaced character
        // collapses into a single space.
        var words = builder.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Leading dots are removed after the join, so a title of dots alone becomes empty.
        var joined = string.Join(' ', words).TrimStart('.');
        // The cap counts UTF-16 chars, and a surrogate pair is never split. If the cut would land
        // between a pair, the result is one char shorter.
        var cut = joined.Length > MaxTitleLength ? CutAtRuneBoundary(joined, MaxTitleLength) : joined;
        // Cutting can leave a trailing space or dot, so both are trimmed again.
        var name = cut.Trim(' ', '\t').TrimEnd('.', ' ');

        // An empty or null title, or one made only of removed characters, gets the fixed name.
        return name.Length != 0 ? name : "RALVALIA recording";
    }

    /// <summary>The file name of a take: its safe title followed by the moment it was made.</summary>
    public static string TakeName(string title, DateTimeOffset date)
    {
        // The timestamp uses dashes instead of colons because colons are forbidden in the name.
        // For example, "Deck 2024-01-02 13-05-09".
        return SafeTitle(title) + " " + date.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
    }

    /// <summary>The elapsed time as "mm:ss", or "h:mm:ss" once it passes an hour.</summary>
    public static string ElapsedText(double seconds)
    {
        // NaN, infinities and negative values become zero, and any fraction is dropped.
        var total = (int)Math.Max(0, double.IsFinite(seconds) ? seconds : 0);
        var hours = total / 3600;
        var minutes = total / 60 % 60;
        var secs = total % 60;

        if (hours <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{minutes:00}:{secs:00}");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{secs:00}");
    }

    /// <summary>The elapsed time in words, such as "1 minute, 5 seconds".</summary>
    public static string SpokenElapsed(double seconds)
    {
        var total = (int)Math.Max(0, double.IsFinite(seconds) ? seconds : 0);
        var hours = total / 3600;
        var minutes = total / 60 % 60;
        var secs = total % 60;

        var parts = new List<string>();
        if (hours > 0)
        {
            parts.Add(Unit(hours, "hour"));
        }

        if (minutes > 0)
        {
            parts.Add(Unit(minutes, "minute"));
        }

        // A zero length still produces "0 seconds" instead of an empty string.
        if (secs > 0 || parts.Count == 0)
        {
            parts.Add(Unit(secs, "second"));
        }

        return string.Join(", ", parts);
    }

    private static string Unit(int value, string name)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{value} {name}{(value == 1 ? "" : "s")}");
    }

    private static string CutAtRuneBoundary(string text, int maxChars)
    {
        var length = maxChars;
        if (length > 0 && length < text.Length && char.IsLowSurrogate(text[length]) && char.IsHighSurrogate(text[length - 1]))
        {
            length--;
        }

        return text.Substring(0, length);
    }
}
