/*
 * Finds words a reader struggles with from timestamped commit logs of reading sessions. Signals
 * scans one session: jumps forward mark the words in between as skipped, and single-word steps
 * record dwell times that are compared with that session's median step. Rank runs Signals on every
 * session, sums a score per word index, keeps words that meet the score and session thresholds,
 * and returns the highest scoring up to a cap.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.LearnWords;

public sealed record TroubleSignal(
    int Index,
    int SkippedSessions,
    double MaxWaitRatio,
    int Sessions,
    double Score);

public sealed record TroubleCommitRow(
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("atNanos")] long AtNanos,
    [property: JsonPropertyName("previous")] int? Previous,
    [property: JsonPropertyName("committed")] int? Committed,
    [property: JsonPropertyName("outcome")] string Outcome);

public sealed record TroubleSessionSignals(
    IReadOnlySet<int> Skipped,
    IReadOnlyDictionary<int, double> Waits);

public static class TroubleWordRanker
{
    /// <summary>
    /// Fewer single-word steps than this give no wait signals, because the median would be
    /// unreliable.
    /// </summary>
    public const int MinimumSteps = 8;
    public const double WaitRatioThreshold = 3.0;
    public const double WaitRatioCap = 6.0;
    public const double MaxDwellSeconds = 12.0;
    public const int Cap = 8;
    const string AlignedOutcome = "aligned";

    public static TroubleSessionSignals Signals(IReadOnlyList<TroubleCommitRow> rows, int wordCount)
    {
        // Rows are processed by Seq, not list order.
        var ordered = rows.OrderBy(row => row.Seq).ToArray();
        var skipped = new HashSet<int>();
        var steps = new List<(int Target, double Dwell)>(ordered.Length);
        long? previousAt = null;
        foreach (var row in ordered)
        {
            var atNanos = row.AtNanos;
            if (row.Outcome == AlignedOutcome
                && row.Committed is { } committed
                && row.Previous is { } previous
                && committed > previous
                && previous >= 0
                && committed <= wordCount)
            {
                // A step of exactly one word credits its dwell to the previous index. A longer
                // jump, for example previous 3 and committed 6, marks indices 3 and 4 as skipped.
                if (committed - previous == 1)
                {
                    if (previousAt is { } prior && row.AtNanos >= prior)
                    {
                        // Nanoseconds become seconds. Dwells that are zero or longer than 12
                        // seconds are dropped as pauses rather than struggles.
                        var dwell = (row.AtNanos - prior) / 1_000_000_000.0;
                        if (dwell > 0 && dwell <= MaxDwellSeconds) steps.Add((previous, dwell));
                    }
                }
                else for (var index = previous; index < committed - 1; index++) skipped.Add(index);
            }
            // The timestamp is taken from every row, including rows that are not aligned, so a
            // dwell always runs from the row just before it.
            previousAt = atNanos;
        }

        var waits = new Dictionary<int, double>();
        if (steps.Count >= MinimumSteps)
        {
            var sorted = steps.Select(item => item.Dwell).Order().ToArray();
            // With an even count this picks the upper middle value, for example sorted[4] of 8
            // dwells.
            var median = sorted[sorted.Length / 2];
            if (median > 0)
                foreach (var (target, dwell) in steps)
                {
                    // Example: with a median of 0.5 s, a 2 s dwell gives ratio 4, which passes
                    // 3.0. Only the largest ratio per word is kept.
                    var ratio = dwell / median;
                    if (ratio >= WaitRatioThreshold) waits[target] = Math.Max(waits.GetValueOrDefault(target), ratio);
                }
        }
        return new(skipped, waits);
    }

    public static IReadOnlyList<TroubleSignal> Rank(
        IReadOnlyList<IReadOnlyList<TroubleCommitRow>> readings,
        int wordCount,
        int cap = Cap)
    {
        // Empty input or a non-positive word count or cap yields no signals.
        if (readings.Count == 0 || wordCount <= 0 || cap <= 0) return Array.Empty<TroubleSignal>();
        var skippedCount = new Dictionary<int, int>();
        var maxRatio = new Dictionary<int, double>();
        var sessionCount = new Dictionary<int, int>();
        var score = new Dictionary<int, double>();
        foreach (var reading in readings)
        {
            var signals = Signals(reading, wordCount);
            var touched = new HashSet<int>();
            foreach (var index in signals.Skipped)
            {
                skippedCount[index] = skippedCount.GetValueOrDefault(index) + 1;
                score[index] = score.GetValueOrDefault(index) + 1.0;
                touched.Add(index);
            }
            foreach (var (index, ratio) in signals.Waits)
            {
                maxRatio[index] = Math.Max(maxRatio.GetValueOrDefault(index), ratio);
                // Each skip adds 1.0. A wait adds its ratio capped at 6 and divided by 3, so ratio
                // 3 adds 1.0 and ratio 9 adds 2.0.
                score[index] = score.GetValueOrDefault(index) + Math.Min(ratio, WaitRatioCap) / WaitRatioThreshold;
                touched.Add(index);
            }
            // A word both skipped and slow in one session still counts as one session.
            foreach (var index in touched) sessionCount[index] = sessionCount.GetValueOrDefault(index) + 1;
        }
        // When there are two or more readings, trouble must recur in at least two sessions. Every
        // kept word also needs a score of at least 1.0, and ties are broken by the lower index.
        var needed = readings.Count >= 2 ? 2 : 1;
        return score
            .Where(entry => entry.Value >= 1.0 && entry.Key >= 0 && entry.Key < wordCount
                && sessionCount.GetValueOrDefault(entry.Key) >= needed)
            .Select(entry => new TroubleSignal(
                entry.Key,
                skippedCount.GetValueOrDefault(entry.Key),
                maxRatio.GetValueOrDefault(entry.Key),
                sessionCount.GetValueOrDefault(entry.Key),
                entry.Value))
            .OrderByDescending(signal => signal.Score)
            .ThenBy(signal => signal.Index)
            .Take(cap)
            .ToArray();
    }
}
