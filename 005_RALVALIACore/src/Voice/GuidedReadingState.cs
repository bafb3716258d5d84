namespace RALVALIA.Core.Voice;

/// <summary>
/// One classified heard line, plus the current progress values needed by the step UI.
/// </summary>
public readonly record struct GuidedReadingState(
    GuidedReadingKind Kind, int OnTime = 0, int Total = 0)
{
    /// <summary>
    /// Only Finished carries counts; the shared idle, listening and failed values keep OnTime and
    /// Total at zero.
    /// </summary>
    public static GuidedReadingState Idle { get; } = new(GuidedReadingKind.Idle);
    public static GuidedReadingState Listening { get; } = new(GuidedReadingKind.Listening);
    public static GuidedReadingState Failed { get; } = new(GuidedReadingKind.Failed);
    public static GuidedReadingState Finished(int onTime, int total) =>
        new(GuidedReadingKind.Finished, onTime, total);
}
