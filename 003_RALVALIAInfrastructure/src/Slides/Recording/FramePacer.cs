/*
 * Holds the calling thread until a given Stopwatch timestamp on one high-resolution waitable
 * timer, made with the object and closed on Dispose. If the timer cannot be made or armed, the
 * wait falls back to Thread.Sleep for the same span.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>Sleeps the frame thread until a Stopwatch timestamp on a high-resolution waitable timer.</summary>
internal sealed partial class FramePacer : IDisposable
{
    private const uint HighResolution = 0x2, AllAccess = 0x1F0003, Infinite = 0xFFFFFFFF;
    /// <summary>
    /// Zero when the timer could not be created; WaitUntil then sleeps and Dispose skips the close.
    /// </summary>
    private readonly nint _timer = CreateWaitableTimerExW(0, null, HighResolution, AllAccess);

    public void WaitUntil(long dueQpc)
    {
        long remaining = dueQpc - Stopwatch.GetTimestamp();
        // A due time already passed returns at once, so a late frame is not held any longer.
        if (remaining <= 0) return;
        // A negative due time is relative, in 100 ns units.
        long relative = -(remaining * 10_000_000 / Stopwatch.Frequency);
        if (_timer != 0 && SetWaitableTimer(_timer, in relative, 0, 0, 0, false))
            WaitForSingleObject(_timer, Infinite);
        else
            Thread.Sleep(TimeSpan.FromTicks(-relative));
    }

    public void Dispose()
    {
        if (_timer != 0) CloseHandle(_timer);
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetWaitableTimer(nint timer, in long dueTime, int period, nint completion, nint argument, [MarshalAs(UnmanagedType.Bool)] bool resume);

    [LibraryImport("kernel32.dll")]
    private static partial uint WaitForSingleObject(nint handle, uint milliseconds);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}
