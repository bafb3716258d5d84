/*
 * Builds the colour swatch list and converts colours to and from the text typed for them. For
 * starts with "no colour" when allowed, then the theme palette, then whichever standard colours
 * the swatches so far do not already match.
 */
using System.Globalization;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

/// <summary>The colour grid of a colour choice: "no colour" when allowed, the theme's colours, then standard ones.</summary>
internal static class SlidesColorPalette
{
    /// <summary>
    /// The fallback colours, in grid order.
    /// </summary>
    private static readonly (string Name, string Hex)[] Standard =
    [
        ("White", "FFFFFF"), ("Light gray", "D9D9D9"), ("Gray", "808080"), ("Black", "000000"),
        ("Red", "C00000"), ("Orange", "ED7D31"), ("Yellow", "FFC000"), ("Green", "70AD47"),
        ("Teal", "00B0A0"), ("Blue", "4472C4"), ("Dark blue", "1F3864"), ("Purple", "7030A0"),
    ];

    public static IReadOnlyList<SlidesColorSwatch> For(ThemeDefaults? theme, bool allowNone)
    {
        var swatches = new List<SlidesColorSwatch>();
        // "No color" is fully transparent, with its hex left at its default.
        if (allowNone) swatches.Add(new SlidesColorSwatch("No color", new ColorValue { Opacity = 0 }));
        if (theme is not null) swatches.AddRange(SlidesDeckPalette.For(theme.Background, theme.Foreground, theme.Accent));
        foreach (var (name, hex) in Standard)
        {
            var color = new ColorValue { Hex = hex };
            // Skips a standard colour that matches one already listed, so a theme colour keeps its
            // own name.
            if (!swatches.Any(swatch => SlidesDeckPalette.Same(swatch.Color, color)))
                swatches.Add(new SlidesColorSwatch(name, color));
        }
        return swatches;
    }
}

/// <summary>Colours as people type them: #RRGGBB, or #RRGGBBAA when not opaque.</summary>
internal static class SlidesColorText
{
    /// <summary>
    /// Opacity 0.5 rounds 127.5 to 128, giving the suffix "80".
    /// </summary>
    public static string Format(ColorValue color) => color.Opacity >= 1
        ? "#" + color.Hex.ToUpperInvariant()
        : "#" + color.Hex.ToUpperInvariant() + ((int)Math.Round(Math.Clamp(color.Opacity, 0, 1) * 255)).ToString("X2", CultureInfo.InvariantCulture);

    public static bool TryParse(string? text, out ColorValue color)
    {
        color = null!;
        // Null or blank text becomes "", which fails the length check.
        var hex = text?.Trim().TrimStart('#') ?? "";
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return false;
        // "FF000080" gives opacity 128/255, about 0.502, so 0.5 does not come back exactly.
        var opacity = hex.Length == 8 ? Convert.ToByte(hex[6..], 16) / 255d : 1;
        color = new ColorValue { Hex = hex[..6].ToUpperInvariant(), Opacity = opacity };
        return true;
    }
}
