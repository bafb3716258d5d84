namespace RALVALIA.Presentation.Slides;

using RALVALIA.Core.Slides.Contracts;

/// <summary>
/// The recording stopped before it was asked to. Carries the problem that ended it when one is known.
/// </summary>
public sealed record RecordStoppedEarly(RecordProblem? Problem) : RecordEngineEvent;

/// <summary>
/// The recording stopped and its movie was finished and is on disk. This is the ordinary way a take ends.
/// </summary>
public sealed record RecordFinished(
    string MoviePath,
    int DroppedVideoFrames,
    int DroppedAudioBuffers) : RecordEngineEvent;

/// <summary>
/// Stopping the engine raised an error of its own, carried as the <see cref="RecordProblem"/> it was classified
/// as rather than as a raw runtime error.
/// </summary>
public sealed record RecordFinishFailed(RecordProblem Problem) : RecordEngineEvent;

/// <summary>
/// The thresholds the record surface settles its countdown, and its own look at the disk, against.
/// </summary>
/// <remarks>
/// It reads the countdown, the polling and grace intervals and the disk limits of a <see cref="RecordPlan"/>;
/// a value that is not positive keeps the default.
/// </remarks>
public sealed record RecordLimits
{
    /// <summary>
    /// One shared instance, used as the fallback for every value a plan leaves unset.
    /// </summary>
    public static RecordLimits Default { get; } = new();

    /// <summary>
    /// Each disk limit is a count of bytes; each interval is in seconds.
    /// </summary>
    public int CountdownSeconds { get; init; } = 3;

    public double DiskPollSeconds { get; init; } = 5;

    public double StartGraceSeconds { get; init; } = 10;

    /// <summary>
    /// Checked only once, before a take starts.
    /// </summary>
    public long RequiredToStart { get; init; } = 1_000_000_000;

    public long WarnWithin { get; init; } = 400_000_000;

    public long StopWithin { get; init; } = 150_000_000;

    public static RecordLimits From(RecordPlan plan)
    {
        // The plan is required; only values that are zero or negative fall back to the defaults.
        ArgumentNullException.ThrowIfNull(plan);
        var fallback = Default;

        return new RecordLimits
        {
            CountdownSeconds = plan.CountdownSeconds > 0 ? plan.CountdownSeconds : fallback.CountdownSeconds,
            DiskPollSeconds = plan.DiskPollSeconds > 0 ? plan.DiskPollSeconds : fallback.DiskPollSeconds,
            StartGraceSeconds = plan.StartGraceSeconds > 0 ? plan.StartGraceSeconds : fallback.StartGraceSeconds,
            RequiredToStart = plan.DiskRequiredToStart > 0 ? plan.DiskRequiredToStart : fallback.RequiredToStart,
            WarnWithin = plan.DiskWarnWithin > 0 ? plan.DiskWarnWithin : fallback.WarnWithin,
            StopWithin = plan.DiskStopWithin > 0 ? plan.DiskStopWithin : fallback.StopWithin,
        };
    }

    /// <summary>Whether there is room to start a take. When the drive cannot be read, starting is allowed.</summary>
    public bool CanStart(long? free) => free is not { } bytes || bytes >= RequiredToStart;

    /// <summary>
    /// How close the free space has come, given how much the take has recorded.
    /// </summary>
    public RecordDiskLevel Level(long free, long recorded)
    {
        // The margin grows with what the take has recorded, so a long take reaches Critical
        // sooner. With 300 MB recorded, free space below 450 MB is Critical.
        if (free < StopWithin + recorded)
        {
            return RecordDiskLevel.Critical;
        }

        // With the defaults and 300 MB recorded, free space from 450 MB up to just under 700 MB is
        // Low.
        return free < WarnWithin + recorded ? RecordDiskLevel.Low : RecordDiskLevel.Fine;
    }
}
