using System.Threading;

namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// Counts of hitches, stalls and hangs.
/// </summary>
public sealed class HangCounters
{
    private int _hitches;
    private int _stalls;
    private int _hangs;

    /// <summary>
    /// Volatile reads let any thread see the latest Interlocked increments.
    /// </summary>
    public int HitchesOver300Ms => Volatile.Read(ref _hitches);
    public int StallsOver1S   => Volatile.Read(ref _stalls);
    public int HangsOver10S   => Volatile.Read(ref _hangs);

    public void Count(HangEvent hangEvent)
    {
        // A declared heavy step is deliberate, and is not on the scoreboard.
        if (hangEvent.DeclaredStep is not null)
            return;

        // A kind not listed here is dropped without counting.
        switch (hangEvent.Kind)
        {
            case HangEventKind.Hitch:
                // Count may run on several threads at once, so increments are atomic.
                Interlocked.Increment(ref _hitches);
                break;

            case HangEventKind.Stall:
                Interlocked.Increment(ref _stalls);
                break;

            case HangEventKind.Hang:
                Interlocked.Increment(ref _hangs);
                break;
        }
    }
}
