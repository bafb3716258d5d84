/*
 * Turns a short number pattern such as "#,##0.0#%" into a .NET custom format string and formats
 * the value with the invariant culture. Patterns that are null, blank, longer than 80 characters
 * or malformed fall back to a rounded whole number.
 */
using System.Globalization;
using System.Linq;

namespace RALVALIA.Slides.Rendering;

internal static class LiveNumberFormatter
{
    public static string Format(double value, string? format)
    {
        var trimmed = format?.Trim();
        // Returns the whole-number fallback before any parsing, so overlong patterns are never
        // examined.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 80) return Fallback(value);
        var percent = trimmed.EndsWith('%');
        // With a trailing '%', the value is multiplied by 100 and a literal '%' is appended.
        var pattern = percent ? trimmed[..^1] : trimmed;
        var parts = pattern.Split('.');
        if (parts.Length is < 1 or > 2 || parts[0].Length == 0) return Fallback(value);
        var integer = parts[0].Split(',');
        // Each comma-separated group must contain only '#' or '0'. The actual digits only decide
        // whether grouping is used.
        if (integer.Any(group => !IsDigits(group))) return Fallback(value);
        var decimals = parts.Length == 2 ? parts[1] : "";
        if (parts.Length == 2 && !IsDigits(decimals)) return Fallback(value);
        // At most six decimal places. The decimal '0's become required digits, placed first, and
        // the remaining places become '#'.
        var minimum = Math.Min(6, decimals.Length);
        var optional = Math.Min(6, decimals.Count(character => character == '0'));
        // For "#,##0.0#%" and 0.1234, the text is "#,##0.0#" and the result is "12.34%".
        var text = (integer.Length > 1 ? "#,##0" : "0") +
                   (minimum > 0 ? "." + new string('0', optional) + new string('#', minimum - optional) : "");
        return (percent ? value * 100 : value).ToString(text, CultureInfo.InvariantCulture) + (percent ? "%" : "");
    }

    private static bool IsDigits(string value) => value.Length > 0 && value.All(character => character is '#' or '0');

    private static string Fallback(double value) => value.ToString("F0", CultureInfo.InvariantCulture);
}
