using System.Globalization;
using System.Text.Json;

namespace RALVALIA.Core.Done;

/// <summary>Whether a review message only says a review is coming, or carries its result.</summary>
public enum ReviewEventKind
{
    Notification,
    Result,
}

/// <summary>The score and its parts; a null Score comes with the reason it is unavailable.</summary>
public sealed record ReviewScore(
    int? Score,
    double? Completion,
    double? Continuity,
    double? VerbalFlow,
    ScoreUnavailableReason? UnavailableReason);

/// <summary>One weighted part of the score as the details show it.</summary>
public sealed record ComponentRow(string Label, string Value, string Weight);

/// <summary>What the engine measured of one take.</summary>
public sealed record ReviewSnapshot(ReviewScore Score, ReviewMetrics? Metrics, int? WordsRead, bool? WholeScript);

/// <summary>
/// One review message from the engine: the take it belongs to, whether it is the result, and
/// the snapshot or the failure that took its place.
/// </summary>
public sealed record ReviewEvent(ReviewKind Kind, ReviewEventKind Event, ReviewSnapshot? Snapshot, ReviewFailure? Failure);

/// <summary>Identifies one opened page, so a late result or timer of an earlier page is refused.</summary>
public sealed record ReviewTicket(Guid Id);

/// <summary>
/// The review of the current page: Idle until a ticket is begun, Pending until a value is
/// published or the review fails for that same ticket.
/// </summary>
public sealed class ReviewPublication<T> where T : class
{
    ReviewTicket? _current;

    public ReviewStatus Status { get; private set; } = ReviewStatus.Idle;

    public ReviewFailure? Failure { get; private set; }

    public T? Value { get; private set; }

    public ReviewTicket Begin(Guid id)
    {
        Reset();
        _current = new ReviewTicket(id);
        Status = ReviewStatus.Pending;
        return _current;
    }

    public bool Publish(T value, ReviewTicket ticket)
    {
        if (ticket != _current || Status != ReviewStatus.Pending) return false;
        Value = value;
        Status = ReviewStatus.Ready;
        return true;
    }

    /// <summary>True only when the ticket is current and still pending.</summary>
    public bool Fail(ReviewFailure failure, ReviewTicket ticket)
    {
        if (ticket != _current || Status != ReviewStatus.Pending) return false;
        Failure = failure;
        Status = ReviewStatus.Unavailable;
        return true;
    }

    public void Reset()
    {
        _current = null;
        Value = null;
        Failure = null;
        Status = ReviewStatus.Idle;
    }
}

/// <summary>
/// Reads the engine's review notice, <c>{"t":"review","kind":"talk|practice","status":…}</c>:
/// "ready" carries the score and metrics, "unavailable" a failure, anything else is the
/// notification that a review is coming.
/// </summary>
public static class ReviewParser
{
    public static bool TryParse(string json, out ReviewEvent? review)
    {
        review = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "t") != "review") return false;
            var kind = Text(root, "kind") == "practice" ? ReviewKind.Practice : ReviewKind.Talk;
            review = Text(root, "status") switch
            {
                "ready" => new ReviewEvent(kind, ReviewEventKind.Result, Snapshot(root), null),
                "unavailable" => new ReviewEvent(kind, ReviewEventKind.Result, null,
                    Text(root, "failure") == "incompleteCapture" ? ReviewFailure.IncompleteCapture : ReviewFailure.UnreadableRecord),
                _ => new ReviewEvent(kind, ReviewEventKind.Notification, null, null),
            };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            review = null;
            return false;
        }
    }

    static ReviewSnapshot Snapshot(JsonElement root)
    {
        ReviewScore score = new(null, null, null, null, null);
        if (root.TryGetProperty("score", out var s) && s.ValueKind == JsonValueKind.Object)
            score = new ReviewScore(
                Number(s, "value") is { } value ? (int)Math.Round(value, MidpointRounding.AwayFromZero) : null,
                Number(s, "completion"),
                Number(s, "continuity"),
                Number(s, "verbalFlow"),
                Text(s, "unavailable") is { Length: > 0 } reason
                    && Enum.TryParse<ScoreUnavailableReason>(reason, ignoreCase: true, out var why) ? why : null);
        ReviewMetrics? metrics = null;
        if (root.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Object)
            metrics = new ReviewMetrics(
                Number(m, "currentWpm") ?? 0,
                (int)(Number(m, "estimatedWords") ?? 0),
                (int)(Number(m, "fillerWords") ?? 0),
                (int)(Number(m, "longPauses") ?? 0),
                Number(m, "duration") ?? 0);
        return new ReviewSnapshot(score, metrics,
            Number(root, "wordsRead") is { } words ? (int)words : null,
            root.TryGetProperty("wholeScript", out var whole) && whole.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? whole.GetBoolean() : null);
    }

    static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}

public static partial class DonePageModelBuilder
{
    /// <summary>
    /// The whole page for a layout: title and subtitle from the facts, the tiles from the review
    /// when it has come (the finish facts otherwise), the review line while no score stands, and
    /// the details behind the Pro toggle.
    /// </summary>
    public static DonePageModel Build(
        DoneLayout layout,
        DoneFacts facts,
        ReviewStatus status,
        ReviewFailure? failure,
        ReviewSnapshot? review,
        DateTimeOffset ended,
        CultureInfo culture,
        TimeZoneInfo? zone)
    {
        var metrics = review?.Metrics ?? facts.FinishMetrics;
        var note = ReviewStatusMessage(status, failure);
        var tiles = DoneWindowRules.Tiles(layout, review?.Metrics?.Duration, facts.TalkSeconds, facts.TargetSeconds,
            metrics, review?.WordsRead, review?.WholeScript, culture);
        var details = Details(facts, review, metrics, note, culture);
        return new DonePageModel(
            layout,
            DoneWindowRules.Title(facts.ScriptTitle),
            DoneCopy.Headline,
            DonePageRules.Subtitle(facts.ScriptTitle, ended, culture, zone) ?? "",
            tiles,
            QuietProLine.Shows(facts.Claims),
            SessionSummaryPresentation.LearnedPaceLine(facts.PaceObservations, facts.PacePersonalized, facts.PaceLearningKept),
            layout == DoneLayout.Pro,
            facts.OffersSetupCheck,
            note,
            status == ReviewStatus.Pending,
            details,
            details.HasScore);
    }

    static DoneDetailsModel Details(DoneFacts facts, ReviewSnapshot? review, ReviewMetrics? metrics, string? note, CultureInfo culture)
    {
        var trust = DoneSummaryPresentation.TrustLine(facts.FollowedSkips);
        if (review is null)
            return new DoneDetailsModel(trust, note, null, [], DoneCopy.ScoreScope, []);
        var summary = SessionSummaryPresentation.Make(
            review.Score,
            metrics?.CurrentWpm ?? 0,
            metrics?.EstimatedWords ?? 0,
            metrics?.FillerWords ?? 0,
            metrics?.LongPauses ?? 0,
            metrics?.Duration ?? 0,
            culture,
            note,
            measurementsAvailable: metrics is not null,
            paceObservations: facts.PaceObservations,
            pacePersonalized: facts.PacePersonalized,
            paceLearningKept: facts.PaceLearningKept,
            includesVerbalFlow: review.Score.VerbalFlow is not null,
            offersSetupCheck: facts.OffersSetupCheck);
        return new DoneDetailsModel(
            trust,
            review.Score.Score is null ? summary.InsufficientText : null,
            ProDonePage.ScoreText(review.Score.Score),
            [.. summary.ComponentRows.Select(row => new DoneRow(row.Label, row.Value + " · " + row.Weight))],
            DoneCopy.ScoreScope,
            metrics is null ? [] : [.. ProDonePage.DetailRows(summary.MetricRows).Select(row => new DoneMeasuredRow(row.Label, row.Value, ProDonePage.IconFor(row.Label)))]);
    }
}
