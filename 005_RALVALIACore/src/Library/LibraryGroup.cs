using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.Core.Library;

/// <summary>
/// One sidebar section: its heading and the scripts beneath it, already in order.
/// </summary>
public sealed record LibraryGroup(string Id, string? Title, IReadOnlyList<ScriptRecord> Scripts);

/// <summary>
/// The sidebar's two fixed orders, scripts in it, and the two selection rules that
/// hold the Library together.
/// </summary>
/// <remarks>
/// <para><b>Ordering.</b> Pinned first; then most recently used, with the creation
/// date standing in where a script has no usage yet. Ties break on creation date and
/// then identity, so a refresh never reshuffles what a writer can see.</para>
/// <para><b>Selection.</b> Deleting selects the next visible script, then the previous
/// one. Searching keeps its query while the selection remains visible or nothing is
/// selected; otherwise the query clears.</para>
/// </remarks>
public static class LibraryOrder
{
    const string PinnedTitle = "Pinned";
    const string TodayTitle = "Today";
    const string Previous7DaysTitle = "Previous 7 Days";
    const string Previous30DaysTitle = "Previous 30 Days";
    const string OlderTitle = "Older";

    /// <summary>
    /// When a script was last used, falling back to its creation date. A script with no
    /// usage yet is never placed by a date it cannot have.
    /// </summary>
    public static DateTimeOffset Recency(ScriptRecord script)
        => script.LastUsedAt ?? script.CreatedAt;

    /// <summary>The order the data store reads back as: pinned first, most recent first.</summary>
    public static IReadOnlyList<ScriptRecord> Sorted(IEnumerable<ScriptRecord> scripts)
        => scripts
            .OrderByDescending(script => script.IsPinned)
            .ThenByDescending(Recency)
            .ThenByDescending(script => script.CreatedAt)
            .ThenBy(script => script.Id)
            .ToArray();

    /// <summary>
    /// The sidebar's sections, in display order, holding only those that have something
    /// in them — the writer never meets a heading above an empty list. Pinned scripts
    /// are one section apart from the recency bands; within each band the store's order
    /// is kept. <paramref name="zone"/> defaults to the device's own zone, because the
    /// bands describe the writer's calendar.
    /// </summary>
    public static IReadOnlyList<LibraryGroup> Groups(
        IReadOnlyList<ScriptRecord> items, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // A null zone means the device's local zone. All band boundaries are then days in that
        // zone.
        TimeZoneInfo utc = zone ?? TimeZoneInfo.Local;
        // Only the wall-clock date and time in the zone are kept. Every comparison below is on
        // those local values, not on instants.
        DateTime today = TimeZoneInfo.ConvertTime(now, utc).DateTime;

        var pinned = new List<ScriptRecord>();
        var daily = new List<ScriptRecord>();
        var weekly = new List<ScriptRecord>();
        var monthly = new List<ScriptRecord>();
        var older = new List<ScriptRecord>();
        foreach (var script in items)
        {
            // A pinned script leaves the recency bands entirely, however recently it was used.
            if (script.IsPinned) { pinned.Add(script); continue; }
            DateTime used = TimeZoneInfo.ConvertTime(Recency(script), utc).DateTime;
            // The same local calendar date counts as Today, even when the script was used a few
            // seconds before midnight.
            if (used.Date == today.Date) { daily.Add(script); continue; }
            // Whole days between the two moments in the writer's zone; exactly seven days
            // falls in Previous 30 Days, not Previous 7.
            int days = WholeDays(used, today);
            // Examples: 6 whole days goes to Previous 7 Days, 29 to Previous 30 Days, and 30 to
            // Older. A date later than now yields days at or below 0 and also lands in Previous 7
            // Days.
            if (days < 7) weekly.Add(script);
            else if (days < 30) monthly.Add(script);
            else older.Add(script);
        }

        var result = new List<LibraryGroup>();
        // Bands are added newest first and only when non-empty. The check against a single band
        // below depends on this.
        if (daily.Count > 0)
            result.Add(new LibraryGroup("today", TodayTitle, daily));
        if (weekly.Count > 0)
            result.Add(new LibraryGroup("week", Previous7DaysTitle, weekly));
        if (monthly.Count > 0)
            result.Add(new LibraryGroup("month", Previous30DaysTitle, monthly));
        if (older.Count > 0)
            result.Add(new LibraryGroup("older", OlderTitle, older));

        // With nothing pinned and a single band holding every script, that band carries
        // no heading of its own: the writer sees one flat list.
        if (pinned.Count == 0 && result.Count == 1)
            return [result[0] with { Title = null }];

        var shown = new List<LibraryGroup>();
        // The pinned section always comes first, ahead of every band.
        if (pinned.Count > 0)
            shown.Add(new LibraryGroup("pinned", PinnedTitle, pinned));
        shown.AddRange(result);
        return shown;
    }

    // Whole days from the earlier moment to the later one: the calendar days between the two
    // dates, less one where the time of day has not yet come round again.
    static int WholeDays(DateTime from, DateTime to)
    {
        int days = (to.Date - from.Date).Days;
        // From Monday 22:00 to Wednesday 08:00 the dates differ by 2. The time of day has not come
        // round again, so this gives 1 whole day.
        if (days > 0 && to.TimeOfDay < from.TimeOfDay)
            days--;
        else if (days < 0 && to.TimeOfDay > from.TimeOfDay)
            days++;
        return days;
    }

    /// <summary>
    /// The search after selecting a script: kept while the selection is still visible or
    /// nothing is selected, cleared once the selection is not visible.
    /// </summary>
    public static string SearchAfterSelecting(
        Guid? selectedId, IReadOnlyCollection<Guid> visibleIds, string query)
        => !selectedId.HasValue || visibleIds.Contains(selectedId.Value) ? query : "";

    /// <summary>String-identities form of <see cref="SearchAfterSelecting(Guid?, IReadOnlyCollection{Guid}, string)"/>.</summary>
    public static string SearchAfterSelecting(
        string? selectedId, IReadOnlyCollection<string> visibleIds, string query)
        => selectedId is null || visibleIds.Contains(selectedId) ? query : "";

    /// <summary>
    /// The item that should be selected after <paramref name="item"/> is deleted, using
    /// <paramref name="ordered"/> as the sidebar's visible order. Next in that order if there
    /// is one; otherwise the one before; otherwise nothing. Items are matched by
    /// <paramref name="comparer"/> (default equality when none is given); when the item is
    /// not in the list, the first other item is chosen.
    /// </summary>
    public static T? SelectionAfterDeleting<T>(
        T item, IReadOnlyList<T> ordered, IEqualityComparer<T>? comparer = null) where T : class
    {
        IEqualityComparer<T> cmp = comparer ?? EqualityComparer<T>.Default;
        int index = -1;
        for (int i = 0; i < ordered.Count; i++)
            if (cmp.Equals(ordered[i], item)) { index = i; break; }

        if (index < 0)
            return ordered.FirstOrDefault(other => !cmp.Equals(other, item));
        if (index + 1 < ordered.Count)
            return ordered[index + 1];
        // A list holding only the deleted item leaves nothing to select.
        return index > 0 ? ordered[index - 1] : null;
    }

    /// <summary>
    /// Whether a restored script is kept, and otherwise which script is selected after a
    /// Library load: a preferred one on first launch, else the first visible script.
    /// </summary>
    public static T? RestoredSelection<T>(
        IReadOnlyList<T> scripts, Func<T, string> id, string? lastId,
        bool firstLaunch = true, Func<T, bool>? preferred = null) where T : class
    {
        // A matching restored identity wins over the preferred script, even on first launch. The
        // match is an ordinal string comparison.
        if (lastId is not null)
            foreach (var script in scripts)
                if (id(script) == lastId)
                    return script;
        // On first launch a preferred script beats the list's first row.
        if (firstLaunch && preferred is not null)
            foreach (var script in scripts)
                if (preferred(script))
                    return script;
        // With no match and no preferred script, the first row is chosen. An empty list gives
        // null.
        return scripts.Count > 0 ? scripts[0] : null;
    }

    /// <summary>
    /// Whether a shell that appears with no selection may choose its first script: only
    /// while nothing is selected and the choice has not already been resolved.
    /// </summary>
    public static bool NeedsInitialSelection(bool hasSelection, bool resolved)
        => !hasSelection && !resolved;

    /// <summary>
    /// The selection a shell should move to when a request arrives from outside it. Null
    /// when nothing should change — the request is disabled, names nothing, is already
    /// current, or names an identity no longer present.
    /// </summary>
    public static T? FollowedSelection<T>(
        T? current, IReadOnlyList<T> scripts, Func<T, string> id,
        string? requestedId, bool enabled = true) where T : class
    {
        if (!enabled || requestedId is null) return null;
        // A request for the script already selected returns null, the same as a request that
        // changes nothing.
        if (current is not null && id(current) == requestedId) return null;
        foreach (var script in scripts)
            if (id(script) == requestedId)
                return script;
        return null;
    }

    /// <summary>
    /// Whether duplicating this script names the copy after its first words: true for
    /// every default title.
    /// </summary>
    public static bool CopyReadsByFirstWords(string title) => IsDefaultTitle(title);

    /// <summary>
    /// Whether a title is one of RALVALIA's own — a blank new script in either language or a
    /// numbered default — for which the title box offers the script's first words instead.
    /// </summary>
    public static bool IsDefaultTitle(string title)
        => DefaultTitles.Contains(title.Trim())
            || LibraryTidy.IsNumberedDefault(title);

    /// <summary>
    /// The writer's default titles, for which the title box offers the first words instead.
    /// </summary>
    static readonly string[] DefaultTitles = ["New Script", "Yeni Script"];
}
