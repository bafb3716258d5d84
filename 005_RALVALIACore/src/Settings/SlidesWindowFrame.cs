namespace RALVALIA.Core.Settings;

/// <summary>The Slides command bar's effective width: what the window can
/// hold, clamped to [120, 380].
///
/// Pure: no UI framework, no clock, no I/O. The view passes the widget's
/// effective sizes in here; workArea <= 0 means "no read screen"
/// (headless / unattached), which the physical half fences for itself the
/// way HomeWindowFrame does.</summary>
public static class SlidesWindowFrame
{
    /// <summary>The Slides window floor width.</summary>
    public const double MinimumWidth = 640;

    /// <summary>
    /// The Slides window height floor; only declared here, no method in this class reads it.
    /// </summary>
    public const double MinimumHeight = 560;

    /// <summary>The command bar's title floor: 120px.</summary>
    public const double TitleMinimumWidth = 120;

    /// <summary>The 380px ceiling on the title's room.</summary>
    public const double TitleMaximumWidth = 380;

    /// <summary>The effective rule: clamp(floor(barWidth - fixedWidth), 120, 380),
    /// where barWidth is the read window's effective client width and fixedWidth
    /// the effective width of what shares the row. No usable reading → the ceiling.</summary>
    public static double TitleRoom(double barWidth, double fixedWidth)
    {
        // NaN, infinities, a zero or negative bar, or a negative fixed row mean no usable reading,
        // so the ceiling is returned rather than letting NaN reach Clamp.
        if (!double.IsFinite(barWidth) || barWidth <= 0
            || !double.IsFinite(fixedWidth) || fixedWidth < 0)
        {
            return TitleMaximumWidth;
        }

        // Floor before clamping keeps the room whole pixels; bar 700, fixed 455.5 gives
        // floor(244.5) = 244, inside [120, 380].
        return Math.Clamp(Math.Floor(barWidth - fixedWidth), TitleMinimumWidth, TitleMaximumWidth);
    }

    /// <summary>The effective floor the elastic width settles at: the fixed
    /// row plus the title's 120px floor, never below MinimumWidth.</summary>
    public static double MinimumWidthFor(double fixedWidth)
    {
        // Zero counts as no reading here, unlike TitleRoom where a zero fixed width is accepted.
        if (!double.IsFinite(fixedWidth) || fixedWidth <= 0)
        {
            return MinimumWidth;
        }

        // Ceiling so the title never gets less than its 120px floor; fixed 600.2 gives ceil(720.2)
        // = 721, while fixed 400 gives 520 and falls back to 640.
        return Math.Max(MinimumWidth, Math.Ceiling(fixedWidth + TitleMinimumWidth));
    }

    /// <summary>One effective→physical site for the live window —
    /// HomeWindowFrame.Physical's Slides twin; with a work area the result is
    /// clamped to [1, workArea], with workArea <= 0 it is left unclamped.</summary>
    public static int Physical(double effective, double scale, int workArea)
    {
        // The effective-to-physical conversion itself lives in HomeWindowFrame; this method only
        // adds the work-area fence.
        var physical = HomeWindowFrame.Physical(effective, scale);
        // Max(1, ...) keeps a live window at least one pixel even when the conversion yields zero
        // or less.
        return workArea > 0 ? Math.Max(1, Math.Min(physical, workArea)) : physical;
    }
}
