/*
 * Turns hex color strings plus an opacity into SkiaSharp colors, and rescales the alpha of
 * existing colors.
 */
using System.Globalization;
using SkiaSharp;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering;

internal static class ColorMath
{
    public static SKColor ToSkia(string? hex, double opacity)
    {
        ulong value = 0;
        // A leading or trailing # is ignored; unparsable text gives black, and only the low 24
        // bits become red, green and blue.
        if (!string.IsNullOrEmpty(hex) &&
            !ulong.TryParse(hex.Trim('#'), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
        {
            value = 0;
        }

        // NaN or infinite opacity counts as opaque; alpha rounds, so 0.5 gives 128.
        double clamped = Math.Clamp(double.IsFinite(opacity) ? opacity : 1, 0, 1);
        return new SKColor((byte)(value >> 16 & 0xff), (byte)(value >> 8 & 0xff), (byte)(value & 0xff), (byte)(clamped * 255 + 0.5));
    }

    /// <summary>
    /// A null color is opaque black.
    /// </summary>
    public static SKColor ToSkia(ColorValue color) => color is null ? SKColors.Black : ToSkia(color.Hex, color.Opacity);

    /// <summary>
    /// Composites a paint color by a 0…1 alpha factor, keeping the RGB channels.
    /// </summary>
    public static SKColor Scale(SKColor color, double factor) =>
        color.WithAlpha((byte)Math.Clamp(color.Alpha * Math.Clamp(factor, 0, 1) + 0.5, 0, 255));
}
