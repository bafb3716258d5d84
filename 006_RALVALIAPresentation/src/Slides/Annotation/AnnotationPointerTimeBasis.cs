namespace RALVALIA.Presentation.Slides.Annotation;

/// <summary>A hook timestamp's basis: a boot-clock sample in 100-nanosecond units taken
/// together with a monotonic clock reading in seconds, so an event's raw microsecond time
/// can be converted to the monotonic clock.</summary>
public readonly record struct AnnotationPointerTimeBasis(
    ulong BootHundredNanoseconds,
    double MonotonicSeconds)
{
    /// <summary>Converts a raw microsecond event time to the monotonic clock. An event before
    /// the boundary, or more than 100 ms later than the current time, is rejected. Neither
    /// clock's absolute origin is treated as meaningful.</summary>
    public bool TryTimestamp(
        ulong eventMicroseconds,
        ulong boundaryMicroseconds,
        ulong nowHundredNanoseconds,
        out double timestamp)
    {
        // The out value is 0 whenever the method returns false.
        timestamp = 0;
        if (eventMicroseconds < boundaryMicroseconds || !double.IsFinite(MonotonicSeconds)) return false;
        // Integer division truncates, e.g. 25 hundred-nanosecond units become 2 microseconds.
        var nowMicroseconds = nowHundredNanoseconds / 10;
        // The difference is taken only when the event is later, so the unsigned subtraction cannot
        // wrap.
        if (eventMicroseconds > nowMicroseconds && eventMicroseconds - nowMicroseconds > 100000) return false;
        // Example: boot sample 50,000,000 (5 s), event 6,000,000 µs (6 s), monotonic 100 s gives
        // 101 s.
        timestamp = MonotonicSeconds +
            eventMicroseconds / 1000000d -
            BootHundredNanoseconds / 10000000d;
        return double.IsFinite(timestamp);
    }

    /// <summary>Rounds a count of 100-nanosecond units up to whole microseconds.</summary>
    public static ulong CeilingMicroseconds(ulong hundredNanoseconds) =>
        hundredNanoseconds / 10 + (hundredNanoseconds % 10 == 0 ? 0UL : 1UL);

    /// <summary>Compares Windows' 32-bit millisecond clock circularly against the boundary,
    /// rounded up to whole milliseconds.</summary>
    public static bool MessageAtOrAfterBoundary(uint messageMilliseconds, ulong boundaryMicroseconds)
    {
        // Rounds up: a boundary of 1,001 µs becomes 2 ms, so a message stamped 1 ms is before it.
        var boundaryMilliseconds = boundaryMicroseconds / 1000 + (boundaryMicroseconds % 1000 == 0 ? 0UL : 1UL);
        // A forward distance under 2^31 ms counts as at or after, so a message shortly after the
        // 32-bit wrap still passes.
        return unchecked(messageMilliseconds - (uint)boundaryMilliseconds) < 0x80000000u;
    }
}
