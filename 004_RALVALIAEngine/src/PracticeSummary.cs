namespace RALVALIA.Engine;

/// <summary>A passage-summary snapshot: its kind and the span end it covers.</summary>
public sealed record PracticeSnapshot(string Kind, int SpanEnd);

/// <summary>The <c>practice_summary</c> payload (PassageSummary §3): the RALVALIA-View
/// highlight spans.</summary>
public sealed record PracticeSpan(int From, int To, string Class);

/// <summary>
/// A practice pass's summary event: the last word index reached and the highlight spans; Measured
/// defaults to true.
/// </summary>
public sealed record PracticeSummaryEvent(
    int LastReachedWordIndex,
    IReadOnlyList<PracticeSpan> Spans,
    bool Measured = true) : EngineEvent;
