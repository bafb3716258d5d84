/*
 * Labels an optional edit time by day only: empty when it is missing, "Today" or "Yesterday"
 * against the given now, and otherwise an abbreviated month and day, with the year added only for
 * other years.
 */
using System;
using System.Globalization;

namespace RALVALIA.Core.Slides;

/// Homescreen rows label when a deck was edited without showing a clock time.
public static class RecentDeckDate
{
    public static string Label(
        DateTimeOffset? date,
        DateTimeOffset now,
        CultureInfo? culture = null)
    {
        if (!date.HasValue) return "";
        culture ??= CultureInfo.CurrentCulture;
        // Shifts the edit into now's offset first, so 23:30 UTC against a +03:00 now counts as the
        // following day.
        var edited = date.Value.ToOffset(now.Offset).Date;
        var day = now.Date;
        if (edited == day) return "Today";
        if (edited == day.AddDays(-1)) return "Yesterday";
        var monthFirst = culture.DateTimeFormat.MonthDayPattern
            .TrimStart().StartsWith('M');
        var sameYear = edited.Year == day.Year;
        string pattern;
        if (monthFirst)
        {
            pattern = sameYear ? "MMM d" : "MMM d, yyyy";
        }
        else
        {
            pattern = sameYear ? "d MMM" : "d MMM yyyy";
        }
        return edited.ToString(pattern, culture);
    }
}
