namespace RALVALIA.Core.Done;

/// Normal-path presentation state for the window opened after one delivered
/// Record ending. A fixed monotonic request clock and draw clock give action
/// → first visible paint without depending on navigation or data timing.
public sealed class FinishSummaryPresentation
{
    public FinishSummaryPresentation(
        Guid generation,
        Guid? runId,
        ulong requestedAtNanos,
        ReviewMetrics? metrics)
    {
        Generation = generation;
        RunId = runId;
        RequestedAtNanos = requestedAtNanos;
        Metrics = metrics;
    }

    public Guid Generation { get; }
    public Guid? RunId { get; }
    public ulong RequestedAtNanos { get; }
    public ReviewMetrics? Metrics { get; }
    public ulong? FirstDrawAtNanos { get; private set; }

    /// <summary>
    /// Null until NoteDraw accepts a paint. NoteDraw rejects draws earlier than the request, so the
    /// unsigned subtraction cannot wrap; 1_500_000 ns after the request gives 1.5 ms.
    /// </summary>
    public double? FirstDrawMilliseconds =>
        FirstDrawAtNanos is { } drawn
            ? (drawn - RequestedAtNanos) / 1_000_000.0
            : null;

    /// Accepts the first paint on the same monotonic timeline as the request.
    /// A different generation or a draw before the request is ignored.
    public bool NoteDraw(Guid generation, ulong atNanos)
    {
        // Only the first accepted draw counts; later paints of the same generation return false
        // and leave the recorded time unchanged.
        if (Generation != generation || FirstDrawAtNanos is not null ||
            atNanos < RequestedAtNanos) { return false; }
        FirstDrawAtNanos = atNanos;
        return true;
    }
}
