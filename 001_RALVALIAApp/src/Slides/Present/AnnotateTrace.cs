/*
 * Lets callers keep tracing calls in place at no cost: On is false, Start returns zero, and Region
 * returns a default struct whose Dispose does nothing, so a using block around it records nothing.
 */
using Microsoft.UI.Dispatching;

namespace RALVALIA.App.Slides.Present;

// Annotate tracing stubs; every member is a no-op.
internal static class AnnotateTrace
{
    public static bool On => false;

    public static void Write(string line) { }

    public static long Start() => 0L;

    public static void Span(string what, long start,
        double thresholdMs = 0, string detail = "") { }

    public static AnnotateRegion Region(string name, double thresholdMs = 3.0)
        => default;

    public static void WatchUiThread(DispatcherQueue queue) { }
}

internal readonly struct AnnotateRegion : IDisposable
{
    public void Dispose() { }
}

internal sealed class AnnotateFrameStats
{
    public AnnotateFrameStats(string name) { }

    public void Add(long start) { }
}
