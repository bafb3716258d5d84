/*
 * Pairs a Windows interrupt-time reading with a Stopwatch reading so that pointer event times can
 * be turned into Stopwatch-based timestamps. A basis is captured on construction and again on
 * every CaptureBoundary call. TryTimestamp reads the current interrupt time and passes it, with
 * the event and boundary microseconds, to the most recently captured basis.
 */
using System.Runtime.InteropServices;
using RALVALIA.Presentation.Slides.Annotation;

namespace RALVALIA.App.Slides.Annotation;

internal sealed class AnnotationPointerClock
{
    /// <summary>
    /// Replaced by every CaptureBasis call, so TryTimestamp always uses the latest pairing.
    /// </summary>
    AnnotationPointerTimeBasis _basis;

    [DllImport("user32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetMessageTime();

    [DllImport("api-ms-win-core-realtime-l1-1-1.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void QueryInterruptTimePrecise(out ulong interruptTime);

    public AnnotationPointerClock()
    {
        CaptureBasis();
    }

    public ulong CaptureBoundary()
        => AnnotationPointerTimeBasis.CeilingMicroseconds(CaptureBasis());

    public bool TryTimestamp(
        ulong eventMicroseconds,
        ulong boundaryMicroseconds,
        out double timestamp)
    {
        QueryInterruptTimePrecise(out var currentInterruptTime);
        return _basis.TryTimestamp(
            eventMicroseconds,
            boundaryMicroseconds,
            currentInterruptTime,
            out timestamp);
    }

    public static bool MessageAtOrAfterBoundary(ulong boundaryMicroseconds)
        => AnnotationPointerTimeBasis.MessageAtOrAfterBoundary(
            (uint)GetMessageTime(),
            boundaryMicroseconds);

    private ulong CaptureBasis()
    {
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        QueryInterruptTimePrecise(out var interruptTime);
        var end = System.Diagnostics.Stopwatch.GetTimestamp();
        // Taking the midpoint of the Stopwatch reads on either side of the interrupt-time query
        // estimates when that query ran, for example start 1000 and end 1010 give 1005.
        var qpcMidpoint = start + ((end - start) / 2.0);
        _basis = new AnnotationPointerTimeBasis(
            interruptTime,
            qpcMidpoint / System.Diagnostics.Stopwatch.Frequency);
        return interruptTime;
    }
}
