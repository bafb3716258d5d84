using System;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Where the horizontal filmstrip's horizontal offset should sit so its selected slide is
/// centred. Always clamped into what the strip can actually scroll, so a small deck (every
/// slide already in view) doesn't drift outside the viewport just because it was asked to.
/// </summary>
/// <remarks>
/// <paramref name="content"/> is the strip's real scrollable extent, when known; otherwise
/// <c>(count × itemWidth + (count − 1) × spacing)</c> stands in for it.
/// </remarks>
public static class FilmstripScroll
{
    public static double Offset(
        int index,
        int count,
        double itemWidth,
        double spacing,
        double viewport,
        double? content = null)
    {
        // Degenerate or non-finite sizes give offset 0 rather than NaN or a negative scroll.
        if (count <= 0 || viewport <= 0
            || !double.IsFinite(viewport) || itemWidth <= 0
            || !double.IsFinite(itemWidth) || !double.IsFinite(spacing))
            return 0;
        // A supplied but non-finite extent falls back to the estimate.
        var contentWidth = content is { } real && double.IsFinite(real)
            ? real
            : count * itemWidth + (count - 1) * spacing;
        // Content narrower than the viewport gives max 0, pinning the strip at its start.
        var maxOffset = Math.Max(0, contentWidth - viewport);
        // Example: index 2, width 100, spacing 10, viewport 300, count 10: 2×110 + 50 − 150 = 120,
        // within max 1090 − 300 = 790.
        return Math.Clamp(
            Math.Clamp(index, 0, count - 1) * (itemWidth + spacing) + itemWidth / 2 - viewport / 2,
            0, maxOffset);
    }
}
