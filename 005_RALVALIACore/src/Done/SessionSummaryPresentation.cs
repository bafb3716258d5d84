/*
 * Builds the display strings for a session summary from a ReviewScore and raw talk counters. Make
 * gets review weights from Weights and formats the component rows with Percent and WeightText.
 * Metric rows show "—" when measurements are unavailable, and the filler-word row is dropped
 * unless filler counting is on. The unavailable text and the pace-learning line come from
 * UnavailableText and LearnedPaceLine.
 */
using System.Globalization;

namespace RALVALIA.Core.Done;

public sealed record SessionSummaryPresentation(
    string ScoreText,
    string InsufficientText,
    IReadOnlyList<ComponentRow> ComponentRows,
    IReadOnlyList<MetricRow> MetricRows,
    string LearnedLine,
    bool OffersSetupCheck
)
{
    /// <summary>
    /// Defaulting to false hides the filler-word row unless a caller passes true.
    /// </summary>
    public const bool CountsFillerWords = false;
    /// <summary>
    /// Shown as the target count in the learning line, as in "2 of 3".
    /// </summary>
    public const int MinPaceObservations = 3;

    public static SessionSummaryPresentation Make(
        ReviewScore score,
        double currentWpm,
        int totalWords,
        int fillerWords,
        int longPauses,
        double duration,
        CultureInfo culture,
        string? reviewStatusMessage = null,
        bool measurementsAvailable = true,
        int paceObservations = 0,
        bool pacePersonalized = false,
        bool paceLearningKept = true,
        bool includesVerbalFlow = false,
        bool countsFillerWords = CountsFillerWords,
        bool offersSetupCheck = false)
    {
        // Without flow, completion is 0.40/0.75 ≈ 0.533, shown as "53%", and continuity is
        // 0.35/0.75 ≈ 0.467, shown as "47%".
        var (completionWeight, continuityWeight, flowWeight) = Weights(includesVerbalFlow);
        var components = new List<ComponentRow>
        {
            new("Script completion", Percent(score.Completion), WeightText(completionWeight)),
            new("Following continuity", Percent(score.Continuity), WeightText(continuityWeight)),
        };
        // The flow weight is non-null only when includesVerbalFlow is true, so the verbal-flow row
        // appears only then.
        if (flowWeight is { } weight)
            components.Add(new("Verbal flow", Percent(score.VerbalFlow), WeightText(weight)));
        // Negative inputs are clamped to 0. Pace rounds half away from zero, so 142.5 becomes "143
        // words/min".
        var allMetrics = new MetricRow[]
        {
            new("Pace (last 15 s)", measurementsAvailable ? $"{(int)Math.Round(Math.Max(0, currentWpm), MidpointRounding.AwayFromZero)} words/min" : "—"),
            new("Words heard (estimate)", measurementsAvailable ? DoneFormat.Number(Math.Max(0, totalWords), culture) : "—"),
            new("Filler words", measurementsAvailable ? Math.Max(0, fillerWords).ToString(CultureInfo.InvariantCulture) : "—"),
            new("Long pauses", measurementsAvailable ? Math.Max(0, longPauses).ToString(CultureInfo.InvariantCulture) : "—"),
            new("Duration", measurementsAvailable ? Clock(Math.Max(0, duration)) : "—"),
        };
        // The row is matched by its label text, so this string must stay equal to the label above.
        var metrics = allMetrics.Where(row => countsFillerWords || row.Label != "Filler words");

        // An explicit reviewStatusMessage wins even when a score exists. Otherwise the text is
        // null whenever a score is present.
        return new SessionSummaryPresentation(
            ScoreText: score.Score?.ToString(CultureInfo.InvariantCulture) ?? "—",
            InsufficientText: reviewStatusMessage ?? (score.Score is null ? UnavailableText(score.UnavailableReason) : null),
            ComponentRows: components,
            MetricRows: [.. metrics],
            LearnedLine: LearnedPaceLine(paceObservations, pacePersonalized, paceLearningKept),
            OffersSetupCheck: offersSetupCheck);
    }

    /// <summary>Review weights with the optional flow dimension.</summary>
    public static (double Completion, double Continuity, double? Verbal) Weights(bool includesVerbalFlow)
    {
        // With flow included, the three weights already sum to 1.
        if (includesVerbalFlow)
            return (0.40, 0.35, 0.25);

        // Without flow, the remaining weights are renormalized to sum to one.
        const double baseSum = 0.40 + 0.35;
        return (0.40 / baseSum, 0.35 / baseSum, null);
    }

    /// <summary>
    /// 0.25 gives "25%"; 0.125 gives 12.5, which rounds to "13%".
    /// </summary>
    public static string WeightText(double weight) =>
        ((int)Math.Round(weight * 100, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Returns null when there are no observations or learning was not kept. Before personalization
    /// it shows progress; after, "talk" is singular only for exactly one observation.
    /// </summary>
    public static string? LearnedPaceLine(int observations, bool personalized, bool kept = true) =>
        observations <= 0 || !kept ? null : !personalized
            ? DoneCopy.Fill("RALVALIA is learning your pace: {0} of {1} complete talks so far.", observations, MinPaceObservations)
            : DoneCopy.Fill("RALVALIA remembers your pace from {0} complete {1}; the next duration estimate uses it.", observations, observations == 1 ? "talk" : "talks");

    /// <summary>
    /// A null or unlisted reason falls to the default text.
    /// </summary>
    public static string UnavailableText(ScoreUnavailableReason? reason) =>
        reason switch
        {
            ScoreUnavailableReason.InvalidSessionStructure => "No score this time: RALVALIA couldn’t measure this talk.",
            ScoreUnavailableReason.MissingScript or ScoreUnavailableReason.ConflictingScript
                => "No score this time: RALVALIA couldn’t measure this talk.",
            ScoreUnavailableReason.InvalidContinuityTimeline => "No score this time: RALVALIA couldn’t measure this talk.",
            ScoreUnavailableReason.InvalidSpeechMeasurements => "No score this time: not enough speech was measured.",
            _ => "No score this time: RALVALIA couldn’t measure this talk.",
        };

    /// <summary>
    /// The value is clamped to [0, 1] first, so 1.2 shows "100%" and 0.995 rounds from 99.5 to
    /// "100%".
    /// </summary>
    private static string Percent(double? value) =>
        value is { } v
            ? ((int)Math.Round(Math.Min(1, Math.Max(0, v)) * 100, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture) + "%"
            : "—";

    /// <summary>
    /// Fractional seconds are truncated, so 125.9 seconds shows "2:05".
    /// </summary>
    private static string Clock(double seconds)
    {
        var whole = (int)seconds;
        return string.Create(CultureInfo.InvariantCulture, $"{whole / 60}:{whole % 60:00}");
    }
}
