using System.Globalization;

namespace RALVALIA.Core.Done;

/// Platform-neutral Done window placement and timing policy.
public static class DoneWindowRules
{
    public const double ContentWidth = 600;
    public const double SideInset = 32;
    public const double TopInset = 24;
    public const double BottomInset = 24;
    public const double MinimumContentHeight = 220;
    public const double ScreenMargin = 24;
    public const double DoneButtonMinWidth = 72;
    public const double FreeTileMinWidth = 160;

    /// Voice/log category for every window-lifecycle row.
    public const string Category = "ui";

    public const string OpenRow = "done_window_open";
    public const string CloseRow = "done_window_close";

    public static string Title(string? scriptTitle)
    {
        var clean = scriptTitle?.Trim();
        return string.IsNullOrEmpty(clean) ? "Done" : "Done — " + clean;
    }

    /// The layout a window adopts. Pro unfolds its chrome exactly when the
    /// commercial entitlement is Individual — the shared rule a pure test pins.
    public static DoneLayout LayoutFor(bool proOpen) =>
        proOpen ? DoneLayout.Pro : DoneLayout.Free;

    /// What `movedTo` should do given the phase it inspected and whether the
    /// window is shown: open once for a finished run, close a shown window on
    /// any other phase.
    public static DoneMove Move(DonePhase phase, bool windowShown) => phase switch
    {
        DonePhase.Finished when !windowShown => DoneMove.Open,
        DonePhase.Finished => DoneMove.None,
        _ when windowShown => DoneMove.Close,
        _ => DoneMove.None
    };

    /// True only the first time while on.
    public static bool PracticeLeaves(bool on, bool alreadyLeft) =>
        on && !alreadyLeft;

    /// True while on and the home surface is not yet visible.
    public static bool WaitsForHome(bool on, bool homeVisible) =>
        on && !homeVisible;

    /// True when the Done window is shown and in the foreground.
    public static bool StopKeyPassesThrough(
        bool doneWindowIsForeground, bool windowShown) =>
        doneWindowIsForeground && windowShown;

    /// Natural page height clipped to the visible work area minus 24 px above
    /// and below after the fixed title bar is added. The lower minimum protects
    /// tiny/headless visible rectangles, not the one-screen acceptance gate.
    public static double ContentHeight(double page, double titleBarHeight,
        double visibleScreenHeight)
    {
        // The cap is never below the minimum, so on small screens the minimum wins over the
        // margins.
        var maximum = Math.Max(
            MinimumContentHeight,
            visibleScreenHeight - TopInset - BottomInset);
        // The page height is rounded up before the title bar is added, then kept between the
        // minimum and the cap.
        return Math.Min(
            Math.Max(Math.Ceiling(page) + titleBarHeight, MinimumContentHeight),
            maximum);
    }

    /// Launch key screen, otherwise primary screen. In both cases frame center
    /// is half the window size from that screen's visible-frame center.
    public static DoneRect Frame(DoneSize size, DoneRect? home,
        IReadOnlyList<DoneRect> screens)
    {
        DoneRect anchor;
        // The home rectangle is used only when it overlaps some screen; otherwise the first screen
        // is the anchor. With no screens at all, the window is placed at the origin unclamped.
        if (home is { } key &&
            screens.Any(screen => screen.Intersects(key))) { anchor = key; }
        else if (screens.Count > 0) { anchor = screens[0]; }
        else { return new DoneRect(0, 0, size.Width, size.Height); }

        var centered = new DoneRect(
            Rounded(anchor.MidX - size.Width / 2),
            Rounded(anchor.MidY - size.Height / 2),
            size.Width,
            size.Height);
        var owner = screens.FirstOrDefault(screen => screen.Intersects(anchor));
        // A record equal to default means no match was found, so the first screen is used instead.
        // The list is non-empty here.
        return Clamped(centered, owner == default ? screens[0] : owner);
    }

    public static DoneRect Clamped(DoneRect frame, DoneRect screen)
    {
        var safe = screen.Inset(ScreenMargin, ScreenMargin);
        // A frame too big for the margined area may use the full screen edges on that axis.
        var (minimumX, maximumX) = frame.Width <= safe.Width
            ? (safe.MinX, safe.MaxX) : (screen.MinX, screen.MaxX);
        var (minimumY, maximumY) = frame.Height <= safe.Height
            ? (safe.MinY, safe.MaxY) : (screen.MinY, screen.MaxY);
        var x = frame.X;
        var y = frame.Y;
        // The right or bottom edge is pulled in first, then the left or top edge is pushed out. So
        // an oversized frame ends up aligned with the minimum edge.
        if (frame.MaxX > maximumX) { x = maximumX - frame.Width; }
        if (x < minimumX) { x = minimumX; }
        if (frame.MaxY > maximumY) { y = maximumY - frame.Height; }
        if (y < minimumY) { y = minimumY; }
        return new DoneRect(x, y, frame.Width, frame.Height);
    }

    /// Pro uses the Pro tiles; free shows time and words read.
    public static IReadOnlyList<DoneTile> Tiles(DoneLayout layout,
        double? reviewDuration, double? finishDuration, double? targetSeconds,
        ReviewMetrics? metrics, int? wordsRead, bool? wholeScript,
        CultureInfo culture)
    {
        if (layout == DoneLayout.Pro)
        {
            return ProDonePage.Tiles(reviewDuration, finishDuration, targetSeconds,
                metrics, wordsRead, wholeScript, culture);
        }
        var tiles = new List<DoneTile>();
        if (DonePageRules.TimeTile(reviewDuration, finishDuration,
            targetSeconds) is { } time)
        { tiles.Add(new DoneTile(time.Value, "Time", time.Detail)); }
        if (SummaryTilesPage.WordsReadTile(wordsRead, wholeScript, culture)
            is { } words)
        { tiles.Add(new DoneTile(words.Value, "Words read", words.Detail)); }
        return tiles;
    }

    /// The Done window's `open` row fields.
    public static IReadOnlyDictionary<string, string> OpenFields(
        DoneLayout layout, bool hasScore) =>
        new Dictionary<string, string>
        {
            ["layout"] = LayoutName(layout),
            ["score"] = hasScore ? "yes" : "no"
        };

    /// The `close` row fields.
    public static IReadOnlyDictionary<string, string> CloseFields(
        DoneCloseReason reason) =>
        new Dictionary<string, string> { ["by"] = ReasonName(reason) };

    public static string LayoutName(DoneLayout layout) =>
        layout == DoneLayout.Pro ? "pro" : "free";

    /// <summary>
    /// Any reason not listed, including future ones, is logged as "phase".
    /// </summary>
    public static string ReasonName(DoneCloseReason reason) => reason switch
    {
        DoneCloseReason.Button => "button",
        DoneCloseReason.Escape => "escape",
        DoneCloseReason.Close => "close",
        _ => "phase"
    };

    /// Midpoint away from zero for non-negative coordinates. GTK monitor
    /// arithmetic can produce exact halves before rounding to a native frame.
    private static double Rounded(double value) =>
        Math.Round(value, MidpointRounding.AwayFromZero);
}

public sealed record DoneTile(string Value, string Label, string? Detail);
