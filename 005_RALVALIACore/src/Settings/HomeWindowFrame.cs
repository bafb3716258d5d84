namespace RALVALIA.Core.Settings;

/// <summary>
/// How the Home window is made to fit the screen, in one place.
///
/// Its size and its corner are chosen from a monitor's working area for the
/// monitor's <b>scale</b>.
/// </summary>
public static class HomeWindowFrame
{
    /// <summary>Width behind a first run with no saved size.</summary>
    public const double DefaultWidth = 1040;

    /// <summary>Height behind a first run with no saved size.</summary>
    public const double DefaultHeight = 640;

    /// <summary>Narrowest the window ever gets at 100%.</summary>
    public const double MinimumWidth = 640;

    /// <summary>Shortest the window ever gets at 100%.</summary>
    public const double MinimumHeight = 560;

    /// <summary>The lowest trusted monitor scale.</summary>
    private const double LowestScale = 0.5;

    /// <summary>The highest trusted monitor scale.</summary>
    private const double HighestScale = 8;

    /// <summary>
    /// Whether a monitor scale is one the scaling rule may be trusted with.
    /// Anything else—an unreadable 0, a missing value, an absurd number—is
    /// treated as <c>1</c>.
    /// </summary>
    public static bool IsKnownScale(double scale) =>
        double.IsFinite(scale) && scale is >= LowestScale and <= HighestScale;

    /// <summary>
    /// The window's size. A remembered size on a remembered scale is trusted
    /// first; a remembered size with no known scale is kept only when it is
    /// still at least the minimum at the current scale.
    /// </summary>
    public static (int Width, int Height) Size(WindowBounds? saved, double scale,
        double minimumWidth, double minimumHeight, int workWidth, int workHeight)
    {
        // An unknown current scale falls back to 1, so the defaults and minimums are used
        // unscaled.
        if (!IsKnownScale(scale)) scale = 1;
        double width = DefaultWidth * scale;
        double height = DefaultHeight * scale;
        if (saved is not null && IsKnownScale(saved.Scale))
        {
            // A saved size is rescaled by the ratio of scales: 1300 wide saved at 1.25, now at
            // 1.5, gives 1300 × 1.5 / 1.25 = 1560.
            width = saved.Width * scale / saved.Scale;
            height = saved.Height * scale / saved.Scale;
        }
        else if (saved is not null && saved.Width >= minimumWidth * scale
            && saved.Height >= minimumHeight * scale)
        {
            // With no known saved scale the size is kept as is, only when it is at least the
            // scaled minimum; otherwise the scaled default is used.
            width = saved.Width;
            height = saved.Height;
        }
        // Every path ends in Fit, so the result always respects the minimum and the working area.
        return (Fit(width, minimumWidth * scale, workWidth),
            Fit(height, minimumHeight * scale, workHeight));
    }

    /// <summary>
    /// The window's top-left corner, pulled back into the working area so a
    /// default or a moved window never opens past the bottom right on a
    /// smaller screen. Coordinates are in the same units as the working area
    /// itself.
    /// </summary>
    public static (int X, int Y) Corner(int x, int y,
        int width, int height, int workX, int workY, int workWidth, int workHeight) =>
        (Math.Clamp(x, workX, Math.Max(workX, workX + workWidth - width)),
         Math.Clamp(y, workY, Math.Max(workY, workY + workHeight - height)));

    /// <summary>
    /// A size expressed in screen pixels: ceiled, so an edge that falls between
    /// two pixels still gets one of its own rather than being clipped.
    /// </summary>
    public static int Physical(double effective, double scale) =>
        (int)Math.Ceiling(effective * (IsKnownScale(scale) ? scale : 1));

    /// <summary>
    /// The narrowest the window may be collapsed, in logical units, for a
    /// title bar whose compact actions take <paramref name="compactActions"/>
    /// next to the sidebar floor.
    /// </summary>
    public static double MinimumWidthFor(double compactActions) =>
        !double.IsFinite(compactActions) || compactActions <= 0
            ? MinimumWidth
            : Math.Max(MinimumWidth, Math.Ceiling(AppSettings.MinSidebarWidth + compactActions));

    /// <summary>
    /// The title bar's sections when the preferred sidebar fits together with
    /// the full action width, otherwise the sidebar keeps its floor and a full
    /// action set that fits keeps the remaining width, otherwise slides gives
    /// up its word and the whole set shrinks.
    /// </summary>
    public static TitleBarFit FitTitleBar(double windowWidth,
        double preferredSidebar, double fullActions, double compactActions)
    {
        // The sidebar floor also appears in MinimumWidthFor; the two values must stay equal.
        const double floor = AppSettings.MinSidebarWidth;
        // A missing preferred width falls back to 264, and any width is held to 240 to 320.
        double sidebar = Math.Clamp(
            double.IsFinite(preferredSidebar) ? preferredSidebar : AppSettings.DefaultSidebarWidth,
            floor, AppSettings.MaxSidebarWidth);
        // An unknown or zero window width shows the full layout instead of collapsing it.
        if (!double.IsFinite(windowWidth) || windowWidth <= 0)
            return new TitleBarFit(sidebar, true);
        if (sidebar + fullActions <= windowWidth)
            return new TitleBarFit(sidebar, true);
        // If the full actions leave at least the floor, the sidebar shrinks to what is left: 700
        // wide with 440 of actions gives a sidebar of 260.
        double remaining = windowWidth - fullActions;
        if (remaining >= floor)
            return new TitleBarFit(Math.Floor(remaining), true);
        // Otherwise the compact actions are used, and the sidebar takes what they leave, held
        // between the floor and the preferred width.
        return new TitleBarFit(
            Math.Clamp(Math.Floor(windowWidth - compactActions), floor, sidebar),
            false);
    }

    /// <summary>The title bar's section layout for one width.</summary>
    /// <param name="SidebarWidth">Width of the sidebar section.</param>
    /// <param name="SlidesWordShown">
    /// Whether the Slides trigger keeps its word next to its icon.
    /// </param>
    public readonly record struct TitleBarFit(double SidebarWidth, bool SlidesWordShown);

    private static int Fit(double value, double minimum, int work)
    {
        // The minimum wins over the working area: on a screen narrower than the minimum the window
        // stays at the minimum and may overflow.
        double floor = Math.Ceiling(minimum);
        // A working size of zero or less is read as unknown and does not cap the size.
        double ceiling = work > 0 ? Math.Max(floor, work) : double.MaxValue;
        return (int)Math.Round(Math.Clamp(value, floor, ceiling));
    }
}
