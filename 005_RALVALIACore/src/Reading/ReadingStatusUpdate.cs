namespace RALVALIA.Core.Reading;

/// <summary>
/// A new visible status and, when a position is known, the next text position to reveal.
/// </summary>
public readonly record struct ReadingStatusUpdate(ReadingStatus Status, double? Next);
