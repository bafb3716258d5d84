namespace RALVALIA.Core.Reading;

/// <summary>
/// Whether the reading is catching up: the engine answers far behind the page, or has just
/// dropped or refused audio. A dropped or refused block holds the line for <see cref="HoldFor"/>,
/// so one sign does not flicker the bar.
/// </summary>
public sealed class CatchUpRule(TimeProvider clock)
{
    /// <summary>How far behind its page an answer may land before the reading is catching up.</summary>
    public const double BehindSeconds = TierWatchdog.BehindSeconds;

    /// <summary>How long a dropped or refused block keeps the line after it was noted.</summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(2);

    private long _refusedBlocks;
    private double _dropped;
    private bool _behind;
    private long _signAt = -1;

    /// <summary>Starts over from the engine's present refused-block total.</summary>
    public void Reset(long refusedBlocks)
    {
        _refusedBlocks = refusedBlocks;
        _dropped = 0;
        _behind = false;
        _signAt = -1;
    }

    public void NoteLag(double lagSeconds) => _behind = double.IsFinite(lagSeconds) && lagSeconds > BehindSeconds;

    /// <summary>Only a rise of the dropped total is a sign; a smaller total means the count started over.</summary>
    public void NoteDropped(double droppedSeconds)
    {
        if (droppedSeconds > _dropped) _signAt = clock.GetTimestamp();
        _dropped = droppedSeconds;
    }

    public void NoteRefusedBlocks(long refusedBlocks)
    {
        if (refusedBlocks > _refusedBlocks) _signAt = clock.GetTimestamp();
        _refusedBlocks = refusedBlocks;
    }

    public bool IsCatchingUp => _behind || Held > TimeSpan.Zero;

    /// <summary>When the line drops by itself: the end of the hold, or null while a lag holds it or nothing does.</summary>
    public TimeSpan? NextChange => !_behind && Held is var held && held > TimeSpan.Zero ? held : null;

    private TimeSpan Held => _signAt < 0 ? TimeSpan.Zero : HoldFor - clock.GetElapsedTime(_signAt);
}
