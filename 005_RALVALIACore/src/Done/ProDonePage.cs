namespace RALVALIA.Core.Done;

/// Pro Profile tiles and disclosed rows; free earns none of these.
/// Language-neutral tile/row composition rules shared by Swift's pure tests
/// and the Linux GTK Done page. Copy and views remain in each native shell.
public sealed record MetricRow(string Label, string Value);

/// Four Pro metric tiles. WPM and long pauses borrow the finished delivery data
/// — WPM is an estimate over the script's own vocabulary, long pauses are
/// clean gaps past three seconds.
public static class ProDonePage
{
    public const double TileMinWidth = 120;
    public const double LongPauseSeconds = 3;

    /// Estimated words over Record-only seconds. At five seconds or less the
    /// rate is not meaningful, so it is absent rather than shown as noise.
    public static int? WordsPerMinute(int? estimatedWords, double? duration)
    {
        // Five seconds or less, a missing count or a non-finite duration gives no rate. Example:
        // 150 words over 75 s is 150 / 1.25 = 120 WPM.
        if (estimatedWords is not { } words ||
            duration is not { } seconds ||
            !double.IsFinite(seconds) || seconds <= 5) { return null; }
        return (int)Math.Round(
            Math.Max(0, words) / (seconds / 60.0),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Whole values print without a decimal, so 3 becomes "3" and 2.5 stays "2.5", in every
    /// culture.
    /// </summary>
    public static string SecondsText(double seconds) =>
        seconds == Math.Round(seconds)
            ? ((int)seconds).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static IReadOnlyList<DoneTile> Tiles(
        double? reviewDuration,
        double? finishDuration,
        double? targetSeconds,
        ReviewMetrics? metrics,
        int? wordsRead,
        bool? wholeScript,
        System.Globalization.CultureInfo culture)
    {
        // Tile order is fixed: time, pace, words read, long pauses. Each tile is skipped when its
        // fact is absent, so the list may be empty.
        var tiles = new List<DoneTile>();
        if (DonePageRules.TimeTile(reviewDuration, finishDuration, targetSeconds) is { } time)
        { tiles.Add(new DoneTile(time.Value, "Time", time.Detail)); }
        if (WordsPerMinute(metrics?.EstimatedWords, metrics?.Duration) is { } wpm)
        {
            tiles.Add(new DoneTile(
                DoneFormat.Number(wpm, culture),
                "Words per minute",
                "Estimated"));
        }
        if (SummaryTilesPage.WordsReadTile(wordsRead, wholeScript, culture) is { } words)
        { tiles.Add(new DoneTile(words.Value, "Words read", words.Detail)); }
        // Negative pause counts are shown as zero; a null metrics record leaves the tile out.
        if (metrics?.LongPauses is { } pauses)
        {
            tiles.Add(new DoneTile(
                DoneFormat.Number(Math.Max(0, pauses), culture),
                "Long pauses",
                DoneCopy.Fill("Over {0} seconds", SecondsText(LongPauseSeconds))));
        }
        return tiles;
    }

    /// Everything except duration and long pauses, which are tiles, and the
    /// recent pace — the disclosed detail rows beneath the tiles.
    public static IReadOnlyList<MetricRow> DetailRows(
        IReadOnlyList<MetricRow> rows) =>
        [.. rows.Where(row =>
            row.Label != "Duration" &&
            row.Label != "Long pauses" &&
            row.Label != "Pace (last 15 s)")];

    /// Segoe Fluent Icons (PUA code points) on Windows.
    public static string IconFor(string label) => label switch
    {
        "Pace (last 15 s)" => "\uEC4A",
        "Words heard (estimate)" => "\uE8D2",
        "Filler words" => "\uE8BD",
        "Long pauses" => "\uE769",
        "Duration" => "\uE916",
        _ => ""
    };

    public static string? ScoreText(int? score) =>
        score?.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// Shared geometry for the Pro Profile tiles. Swift and GTK render these
/// exact container names; finished-result truth remains here, visual shell
/// details remain native.
public static class DoneTileLayouts
{
    public const double Spacing = 16;

    /// <summary>
    /// Try one row first, then rows of two, then a single column. Example: widths 200, 200, 200
    /// need 632 in one row; the widest pair needs 416.
    /// </summary>
    public static DoneTileLayout Choose(
        IReadOnlyList<double> idealWidths,
        double available)
    {
        // No tiles always picks Row.
        if (idealWidths.Count == 0) { return DoneTileLayout.Row; }
        var row = idealWidths.Sum() + Spacing * (idealWidths.Count - 1);
        if (row <= available) { return DoneTileLayout.Row; }
        var grid = 0.0;
        for (var start = 0; start < idealWidths.Count; start += 2)
        {
            var pair = idealWidths.Skip(start).Take(2).ToArray();
            // An odd last tile is measured alone with no spacing.
            grid = Math.Max(grid, pair.Sum() + Spacing * (pair.Length - 1));
        }
        return grid <= available ? DoneTileLayout.Grid : DoneTileLayout.Column;
    }

    public static string Identifier(DoneTileLayout layout) => layout switch
    {
        DoneTileLayout.Row => "proDonePage.tiles.row",
        DoneTileLayout.Grid => "proDonePage.tiles.grid",
        _ => "proDonePage.tiles.column",
    };
}

/// Shared source of the restrained active-Pro product line on finished Done
/// pages. Platform shells own typography and navigation; this file owns the
/// exact public URL and the active-Pro/non-active-Pro truth table.
public static class QuietProLine
{
    public const string LearnMoreUrl = "https://www.product.example/pricing";

    /// <summary>
    /// Only the Individual tier shows the line; null and every other tier hide it.
    /// </summary>
    public static bool Shows(
        RALVALIA.Core.Licensing.CommercialTier? tier) =>
        tier == RALVALIA.Core.Licensing.CommercialTier.Individual;

    public static bool Shows(RALVALIA.Core.Licensing.LicenseClaims? claims) =>
        Shows(RALVALIA.Core.Licensing.ProFeatureGate.TierOf(claims));
}

public sealed record ReviewMetrics(
    double CurrentWpm,
    int EstimatedWords,
    int FillerWords,
    int LongPauses,
    double Duration);

/// Finished-summary word-read facts shared by both Done pages. Absence means
/// the fact was unavailable, never zero or incomplete.
public static class SummaryTilesPage
{
    public static (string Value, string? Detail)? WordsReadTile(
        int? wordsRead,
        bool? wholeScript,
        System.Globalization.CultureInfo culture) => wordsRead is { } words
        ? (DoneFormat.Number(words, culture), wholeScript == true ? "All of the script" : null)
        : null;
}
