/*
 * Picks a raster scale that makes the slide's rendered pixel width a whole number, and keeps the
 * current scale when it already gives that width.
 */
namespace RALVALIA.Presentation.Slides;

public static class SlideRasterScale
{
    public const double MaxLongSidePixels = 7680d;
    private const double PastTheWholePixel = 0.25d;

    public static double For(
        double slideWidth,
        double slideHeight,
        double onScreenScale,
        double rasterScale,
        double current)
    {
        // Zero, negative, NaN and infinite inputs all fail IsPositive, so the current scale is
        // returned unchanged.
        if (!IsPositive(slideWidth)
            || !IsPositive(slideHeight)
            || !IsPositive(onScreenScale)
            || !IsPositive(rasterScale)
            || !IsPositive(current))
        {
            return current;
        }

        var preview = slideWidth * rasterScale;
        // Caps the long side at MaxLongSidePixels; for example, 1920 by 1080 at rasterScale 1 and
        // onScreenScale 5 gives 7680 / 1920 = 4.
        var display = Math.Min(
            onScreenScale,
            MaxLongSidePixels / (Math.Max(slideWidth, slideHeight) * rasterScale));
        var pixels = Math.Max(1, Math.Round(display * preview));
        // The quarter pixel makes scale * preview truncate to the target width despite rounding;
        // for example, (7680 + 0.25) / 1920 ≈ 4.00013.
        return (long)(current * preview) == (long)pixels
            ? current
            : (pixels + PastTheWholePixel) / preview;
    }

    private static bool IsPositive(double value)
        => value > 0d && !double.IsInfinity(value);
}
