namespace RALVALIA.Core.Done;

/// <summary>A row of explanatory copy &#8212; the dashed fallback lines too, which describe rather than measure.</summary>
public sealed record DoneRow(string Label, string Value);

/// <summary>A measured row &#8212; rendered muted, so the card's big calculation reads on top.</summary>
public sealed record DoneMeasuredRow(string Label, string Value, string Glyph);

/// <summary>
/// The finish line's details model: the trust line, the care note, the score text, the
/// calculation rows, the scope line and the measured rows. Immutable, built once at the end.
/// </summary>
/// <param name="TrustLine">The mode line (trust label) &#183; null when there is none.</param>
/// <param name="Note">The quiet one-line care note under the stars &#183; null when there is none.</param>
/// <param name="ScoreText">The score text &#183; null when there is no score to show.</param>
/// <param name="CalculationRows">The score breakdown rows.</param>
/// <param name="ScopeLine">The include/exclude line.</param>
/// <param name="MeasuredRows">The session + finish-metric rows &#183; empty when nothing was measured.</param>
public sealed record DoneDetailsModel(
    string? TrustLine,
    string? Note,
    string? ScoreText,
    IReadOnlyList<DoneRow> CalculationRows,
    string ScopeLine,
    IReadOnlyList<DoneMeasuredRow> MeasuredRows)
{
    /// <summary>True when there is a score to show.</summary>
    public bool HasScore => ScoreText is not null;

    /// <summary>True when the Done window has nothing to show.</summary>
    public bool IsEmpty => TrustLine is null && Note is null && !HasScore && MeasuredRows.Count == 0;
}
