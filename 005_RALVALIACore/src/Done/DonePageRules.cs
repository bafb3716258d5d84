namespace RALVALIA.Core.Done;

/// Language-neutral Done-page placement rules shared by Swift's layout tests
/// and the Linux GTK shell. Copy and title resources remain in each shell.
public static class DonePageRules
{
    public const double MaxWidth = 640;

    /// "{name} · {Weekday}[,] {Month Day}" in a local month/day layout.
    /// Blank display names produce no subtitle; callers still draw the date.
    public static string? Subtitle(
        string? title,
        DateTimeOffset date,
        System.Globalization.CultureInfo culture,
        TimeZoneInfo? zone = null)
    {
        var clean = title?.Trim();
        if (string.IsNullOrEmpty(clean)) { return null; }
        var local = TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local);
        var pattern = culture.DateTimeFormat.MonthDayPattern;
        // Month-before-day patterns get a comma after the weekday, as in "Tuesday, June 4";
        // day-first cultures get none. A pattern missing either letter gives -1, which counts as
        // coming first.
        var month = pattern.IndexOf('M', StringComparison.Ordinal);
        var day = pattern.IndexOf('d', StringComparison.Ordinal);
        var monthFirst = month < day;
        var weekday = local.ToString("dddd", culture);
        var monthDay = local.ToString(pattern, culture);
        return $"{clean} · {weekday}{(monthFirst ? "," : "")} {monthDay}";
    }

    /// Wall-clock time of the request, found by removing the monotonic time
    /// elapsed since it; `now` when the request time is missing or unusable.
    public static DateTimeOffset EndDate(
        ulong? requestedAtNanos,
        ulong nowNanos,
        DateTimeOffset now)
    {
        // A zero start or one later than now cannot be on the same monotonic timeline, so the
        // current wall clock is used instead.
        if (requestedAtNanos is not { } started ||
            started == 0 || started > nowNanos) { return now; }
        // Example: started 2_000_000_000 ns and now 5_000_000_000 ns give 3 s, so the end date is
        // now minus three seconds.
        var elapsed = (nowNanos - started) / 1_000_000_000.0;
        return now.AddSeconds(-elapsed);
    }

    /// Completed useful practice time and optional finished target.
    public static (string Value, string? Detail)? TimeTile(
        double? reviewDuration,
        double? finishDuration,
        double? targetSeconds)
    {
        // The review duration wins whenever present, even if unusable; the finish duration is only
        // a fallback for null.
        var raw = reviewDuration ?? finishDuration;
        if (raw is not { } duration || !double.IsFinite(duration) || duration <= 0)
        { return null; }
        var value = DoneFormat.Duration(Seconds(duration));
        // A missing, non-finite or non-positive target still keeps the time tile, just without
        // detail text.
        if (targetSeconds is not { } target ||
            !double.IsFinite(target) || target <= 0) { return (value, null); }
        return (value, DoneCopy.Fill(
            "Target {0}",
            DoneFormat.Duration(Seconds(target))));
    }

    /// <summary>
    /// Midpoints round away from zero, so 89.5 s becomes 90 s, shown as "1 min 30 s".
    /// </summary>
    internal static int Seconds(double value) => (int)Math.Round(
        value,
        MidpointRounding.AwayFromZero);
}

/// Number presentation matching the Apple Done page's measured summaries.
public static class DoneFormat
{
    /// English for the current region; plain `en` when the host has no usable
    /// region mapping.
    public static System.Globalization.CultureInfo Culture()
    {
        try
        {
            // The region code builds an English culture such as en-GB; an unknown combination
            // throws and falls back to plain en.
            return System.Globalization.CultureInfo.GetCultureInfo(
                "en-" + System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
        }
        catch (Exception exception) when (
            exception is System.Globalization.CultureNotFoundException ||
            exception is ArgumentException)
        {
            return System.Globalization.CultureInfo.GetCultureInfo("en");
        }
    }

    /// Negative input is shown as zero seconds.
    public static string Duration(int seconds)
    {
        var total = Math.Max(0, seconds);
        var minutes = total / 60;
        var remaining = total % 60;
        // Examples: 45 gives "45 s", 125 gives "2 min 5 s", 120 gives "2 min".
        if (minutes == 0) { return DoneCopy.Fill("{0} s", remaining); }
        if (remaining != 0)
        { return DoneCopy.Fill("{0} min {1} s", minutes, remaining); }
        return DoneCopy.Fill("{0} min", minutes);
    }

    public static string Number(long value, System.Globalization.CultureInfo culture) =>
        value.ToString("N0", culture);
}

/// Liquid Glass Done-page summary lines. Native shells may choose attributed
/// Text or Pango treatments, but they read this exact copy and line order.
public static class DoneSummaryPresentation
{
    /// First row: duration plus an optional "target …" time. Nil when the
    /// spoken duration cannot be displayed at all.
    public static string? TimeLine(double? duration, double? targetSeconds)
    {
        // Unlike TimeTile, this row reads a single duration and has no fallback source.
        if (duration is not { } spoken || !double.IsFinite(spoken) || spoken <= 0)
        { return null; }
        var durationText = DoneFormat.Duration(
            DonePageRules.Seconds(spoken));
        if (targetSeconds is not { } target ||
            !double.IsFinite(target) || target <= 0) { return durationText; }
        var targetText = DoneFormat.Duration(DonePageRules.Seconds(target));
        return DoneCopy.Fill("{0} · target {1}", durationText, targetText);
    }

    /// Second row: one line of client-side skip evidence, or nil at zero.
    public static string? TrustLine(int followedSkips)
    {
        if (followedSkips < 1) { return null; }
        // One skip gets its own singular wording instead of the filled template.
        return followedSkips == 1
            ? "RALVALIA followed you through 1 skip"
            : DoneCopy.Fill("RALVALIA followed you through {0} skips", followedSkips);
    }
}
