using System.Globalization;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Checks the values typed for a fill colour, a font and a size before they are
/// committed.
/// </summary>
public static class SlidesInlineFields
{
	/// <summary>The range of absolute point sizes a value may take.</summary>
	public const double MinFontSize = 1;

	public const double MaxFontSize = 1000;

	public static bool TryColor(string text, out ColorValue color)
	{
		// Null becomes empty and fails the length check; a leading "#" is optional.
		var hex = (text ?? "").Trim().TrimStart('#');
		color = new();
		if (hex.Length is not 6 and not 8 ||
			!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
			return false;
		color = new()
		{
			Hex = hex[..6],
			Opacity = hex.Length == 8 ? (value & 0xFF) / 255.0 : 1,
		};
		return true;
	}

	/// <summary>A point size is read in the given culture and also invariantly,
	/// so neither common decimal convention — "," or "." — is refused.</summary>
	public static bool TrySize(string text, CultureInfo culture, out double size)
		=> TryNumber(text, culture, out size) || TryNumber(text, CultureInfo.InvariantCulture, out size);

	/// <summary>
	/// Infinity and NaN parse as doubles but are refused here.
	/// </summary>
	private static bool TryNumber(string text, CultureInfo culture, out double value)
		=> double.TryParse(text, NumberStyles.Float, culture, out value) && double.IsFinite(value);

	/// <summary>The reason a value cannot be committed, or null when it can.</summary>
	public static string? Problem(string action, string text, CultureInfo? culture = null) => action switch
	{
		"font" when string.IsNullOrWhiteSpace(text) => "Type a font name.",
		"size" when !TrySize(text, culture ?? CultureInfo.CurrentCulture, out _)
			=> "Type a size in points, like 28.",
		"size" when TrySize(text, culture ?? CultureInfo.CurrentCulture, out var size)
			&& size is < MinFontSize or > MaxFontSize => "Type a size from 1 to 1000 points.",
		"color" when !TryColor(text, out _) => "Type a color like #1A2B3C.",
		_ => null,
	};
}
