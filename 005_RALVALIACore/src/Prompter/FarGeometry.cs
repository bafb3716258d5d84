namespace RALVALIA.Core.Prompter;

/// <summary>
/// Sizing for the window's foot region, where the far text lives: the gap
/// below the strip, the footer's bottom corner radius, the far region's
/// height and the resulting panel and wing heights.
/// </summary>
public static class FarGeometry
{
    /// <summary>Space between the strip's lower edge and the far text region.</summary>
    public const double GapDips = 10;

    /// <summary>The footer panel's bottom corner radius.</summary>
    public const double CornerRadiusDips = 10;

    /// <summary>
    /// The floor for the far region's number of lines (the region's own minimum
    /// for "two lines visible").
    /// </summary>
    public const int MinimumLines = 2;

    /// <summary>
    /// The far region's height, in logical pixels. Nothing to show, or a strip
    /// no taller than its inset, gives 0. Without a finite visible bottom or top
    /// (the never-shown resting position) the region keeps the full strip
    /// height, as it does when the room below the strip and <paramref name="gap"/>
    /// holds at least one strip. Otherwise the region shrinks to the largest
    /// count of whole lines that fits, at a pitch of
    /// (<paramref name="strip"/> − <paramref name="topInset"/>) divided by
    /// <paramref name="lineCount"/>, and is withdrawn with 0 when fewer than
    /// <paramref name="minimumLines"/> (and never fewer than
    /// <see cref="MinimumLines"/>) would fit.
    /// </summary>
    public static double RegionHeight(
        double strip,
        double topInset,
        int lineCount,
        int minimumLines,
        double top,
        double? visibleBottom,
        double gap = 0)
    {
        // Nothing to say, or no way to say it in a full pitch.
        if (lineCount <= 0 || !double.IsFinite(strip) || !double.IsFinite(topInset) || strip <= topInset)
        {
            // A strip no taller than its inset leaves no height for even one line at a positive
            // pitch.
            return 0;
        }

        // The never-shown resting position has no visible geometry yet: there
        // is nothing to clamp to.
        if (visibleBottom is not { } bottom || !double.IsFinite(bottom) || !double.IsFinite(top))
        {
            // The full strip is returned as is, so callers must not treat this value as already
            // clamped to the screen.
            return strip;
        }

        // A non-finite or negative gap counts as 0, so the room check never goes NaN.
        var want = strip + Math.Max(0, double.IsFinite(gap) ? gap : 0);
        var available = bottom - top - want;
        // Room for one more strip below means no clamping is needed at all.
        if (available >= strip)
        {
            return strip;
        }

        // The largest count of whole lines that still fits the room; below the
        // region's own minimum, nothing is shown.
        var lineHeight = (strip - topInset) / lineCount;
        // The 0.001 nudge keeps float error from dropping a line that fits exactly. For example,
        // strip 100, inset 10, 3 lines gives a pitch of 30, and 70 of room gives floor(2.0) = 2
        // lines.
        var lines = Math.Min(
            lineCount,
            (int)Math.Floor(((available - topInset) / lineHeight) + 0.001));
        // The floor is the larger of the caller's minimum and MinimumLines, so a caller cannot
        // lower it below 2.
        return lines < Math.Max(minimumLines, MinimumLines)
            ? 0
            : topInset + (lines * lineHeight);
    }

    /// <summary>
    /// The window's height for a strip with <paramref name="region"/> below
    /// it: just the strip while no region is reserved.
    /// </summary>
    public static double PanelHeight(double strip, double gap, double region) =>
        region > 0 ? strip + gap + region : strip;

    /// <summary>
    /// The transcript wing's height: the panel capped at the strip height when
    /// <paramref name="gapOn"/> is set, the whole panel otherwise.
    /// </summary>
    public static double WingHeight(double panel, double strip, bool gapOn) =>
        gapOn ? Math.Min(panel, strip) : panel;
}
