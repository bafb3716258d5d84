/*
 * Picks ink colours using the WCAG contrast ratio, computed from sRGB relative luminance. The
 * preferred colour is kept only if it reaches 4.5:1 against the background. Otherwise the result
 * is black or white, whichever contrasts more.
 */
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;

public static class AnnotationContrast
{
    public static AnnotationColor Choose(
        AnnotationColor background,
        AnnotationColor preferred)
    {
        if (Ratio(background, preferred) >= 4.5)
        {
            // A kept colour is returned fully opaque whatever alpha it came with.
            preferred.A = 255;
            return preferred;
        }
        var black = new AnnotationColor(0, 0, 0, 255);
        var white = new AnnotationColor(255, 255, 255, 255);
        // When both give the same ratio, black wins.
        return Ratio(background, black) >= Ratio(background, white)
            ? black
            : white;
    }

    public static AnnotationColor OpposingEdge(AnnotationColor ink)
    {
        var black = new AnnotationColor(0, 0, 0, 255);
        var white = new AnnotationColor(255, 255, 255, 255);
        return Ratio(ink, black) >= Ratio(ink, white)
            ? black
            : white;
    }

    public static double Ratio(AnnotationColor first, AnnotationColor second)
    {
        var a = Luminance(first);
        var b = Luminance(second);
        // Ranges from 1 for equal luminance to 21 for black against white: (1 + .05) / (0 + .05).
        return (Math.Max(a, b) + .05) / (Math.Min(a, b) + .05);
    }

    private static double Luminance(AnnotationColor color)
    {
        return .2126 * Linear(color.R)
            + .7152 * Linear(color.G)
            + .0722 * Linear(color.B);
    }

    private static double Linear(byte value)
    {
        var channel = value / 255.0;
        // sRGB transfer curve: a linear segment near black and a 2.4 power curve above it.
        return channel <= .04045
            ? channel / 12.92
            : Math.Pow((channel + .055) / 1.055, 2.4);
    }
}
