using System.Runtime.InteropServices;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// A <see cref="TimeProvider"/> over machine time that does not advance while
/// Windows is asleep or hibernated.
/// </summary>
public sealed partial class UnbiasedClock : TimeProvider
{
    public static UnbiasedClock Instance { get; } = new();

    /// <summary>
    /// 10,000,000 — one unit per 100 ns, the unit of QueryUnbiasedInterruptTime.
    /// </summary>
    public override long TimestampFrequency => 10_000_000;

    public override long GetTimestamp()
    {
        QueryUnbiasedInterruptTime(out var t);
        // The checked cast throws OverflowException instead of wrapping to a negative timestamp
        // when the value exceeds long.MaxValue.
        return checked((long)t);
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);
}
