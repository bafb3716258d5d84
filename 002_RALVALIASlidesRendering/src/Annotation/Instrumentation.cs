/*
 * Accumulates per-frame timing, allocation, garbage-collection, missed-frame and input-to-visible
 * latency figures, then reports them with process CPU and memory as an immutable snapshot.
 * StartMeasurement resets everything and records the wall-clock and process-CPU baselines that
 * Snapshot divides by. Each frame is bracketed by BeginFrame and EndFrame, which share the
 * baseline fields. InputReceived parks one input timestamp that the next visible EndFrame consumes
 * as a latency sample. Only the pending-input slot uses interlocked operations.
 */
using System.Diagnostics;

namespace RALVALIA.Slides.Rendering.Annotation;

/// <summary>Immutable diagnostic sample.</summary>
public readonly record struct AnnotationPerformanceSnapshot(
    long Frames,
    long VisibleFrames,
    double MaximumInputToSubmissionMilliseconds,
    double MaximumFrameIntervalMilliseconds,
    double TotalCallbackMilliseconds,
    double MaximumCallbackMilliseconds,
    long AllocatedBytes,
    int GarbageCollections,
    long EstimatedMissedFrames,
    double ProcessOneCoreCpuPercent,
    long PrivateMemoryBytes,
    long InputLatencySamples,
    bool HasMeasurement);

/// <summary>Small, allocation-free measurement accumulator for UI diagnostics and benchmarks.</summary>
public sealed class AnnotationPerformanceCounters
{
    private long _frames;
    private long _visibleFrames;
    private long _lastFrame;
    private long _begin;
    private long _allocatedBegin;
    private long _allocated;
    private long _cpuTicks;
    private long _maxCpuTicks;
    private long _maxIntervalTicks;
    private long _missedFrames;
    private long _firstVisibleTicks;
    private long _latencySamples;
    private long _pendingInput;
    private int _gc0;
    private int _gc1;
    private int _gc2;
    private int _collections;
    private long _measurementStart;
    private TimeSpan _processCpuStart;

    /// <summary>
    /// Reset runs first so the new baselines are not cleared afterwards.
    /// </summary>
    public void StartMeasurement()
    {
        Reset();
        using Process process = Process.GetCurrentProcess();
        _processCpuStart = process.TotalProcessorTime;
        _measurementStart = Stopwatch.GetTimestamp();
    }

    public void InputReceived(long stopwatchTimestamp)
    {
        // CompareExchange against zero keeps only the earliest input since the last visible frame;
        // later inputs are ignored until that one is consumed.
        if (stopwatchTimestamp > 0)
            Interlocked.CompareExchange(ref _pendingInput, stopwatchTimestamp, 0);
    }

    /// <summary>Cancels correlation without discarding rasterization counters.</summary>
    public void CancelPendingInput() => Interlocked.Exchange(ref _pendingInput, 0);

    public void BeginFrame()
    {
        _begin = Stopwatch.GetTimestamp();
        // Counts only the calling thread's allocations, so the delta measures the frame only when
        // EndFrame runs on the same thread.
        _allocatedBegin = GC.GetAllocatedBytesForCurrentThread();
        _gc0 = GC.CollectionCount(0);
        _gc1 = GC.CollectionCount(1);
        _gc2 = GC.CollectionCount(2);
    }

    public void EndFrame(bool visible, double refreshHz)
    {
        long end = Stopwatch.GetTimestamp();
        // Wall-clock ticks between BeginFrame and EndFrame, not processor time.
        long cpu = end - _begin;
        _cpuTicks += cpu;
        _maxCpuTicks = Math.Max(_maxCpuTicks, cpu);
        // Clamped at zero so a negative difference never reduces the total.
        _allocated += Math.Max(0, GC.GetAllocatedBytesForCurrentThread() - _allocatedBegin);
        _collections += GC.CollectionCount(0) - _gc0 +
                      GC.CollectionCount(1) - _gc1 +
                      GC.CollectionCount(2) - _gc2;

        // The first frame after a reset has no predecessor, so it records no interval.
        if (_lastFrame != 0)
        {
            long delta = end - _lastFrame;
            _maxIntervalTicks = Math.Max(_maxIntervalTicks, delta);
            if (double.IsFinite(refreshHz) && refreshHz > 0)
            {
                double expected = Stopwatch.Frequency / refreshHz;
                // A gap counts as missed only beyond 1.5 expected intervals. At 60 Hz a 50 ms gap
                // gives Round(3) - 1 = 2 missed frames, and a 30 ms gap gives Round(1.8) - 1 = 1;
                // Max keeps any late gap at one or more.
                if (delta > expected * 1.5)
                    _missedFrames += Math.Max(1, (long)Math.Round(delta / expected) - 1);
            }
        }
        _lastFrame = end;
        _frames++;
        if (visible)
        {
            _visibleFrames++;
            // Consuming the input clears the slot so the next input can be recorded.
            long input = Interlocked.Exchange(ref _pendingInput, 0);
            if (input > 0 && input <= end)
            {
                _latencySamples++;
                // Despite the field name, this keeps the largest latency seen, not the first.
                _firstVisibleTicks = Math.Max(_firstVisibleTicks, Math.Max(0, end - input));
            }
        }
    }

    public AnnotationPerformanceSnapshot Snapshot()
    {
        using Process process = Process.GetCurrentProcess();
        double elapsed = _measurementStart == 0
            ? 0
            : (Stopwatch.GetTimestamp() - _measurementStart) / (double)Stopwatch.Frequency;
        // Percent of one core, so it can exceed 100 on several cores: 0.5 s of CPU over 2 s
        // elapsed gives 25. NaN means StartMeasurement has not run.
        double cpu = elapsed <= 0
            ? double.NaN
            : (process.TotalProcessorTime - _processCpuStart).TotalSeconds / elapsed * 100;
        return new AnnotationPerformanceSnapshot(
            _frames,
            _visibleFrames,
            Milliseconds(_firstVisibleTicks),
            Milliseconds(_maxIntervalTicks),
            Milliseconds(_cpuTicks),
            Milliseconds(_maxCpuTicks),
            _allocated,
            _collections,
            _missedFrames,
            cpu,
            process.PrivateMemorySize64,
            _latencySamples,
            _measurementStart != 0 && _frames > 0);
    }

    public void Reset()
    {
        _frames = _visibleFrames = _lastFrame = _begin = _allocatedBegin = _allocated = 0;
        _cpuTicks = _maxCpuTicks = _maxIntervalTicks = _missedFrames = _firstVisibleTicks = 0;
        _latencySamples = _pendingInput = _measurementStart = 0;
        _gc0 = _gc1 = _gc2 = _collections = 0;
        _processCpuStart = TimeSpan.Zero;
    }

    private static double Milliseconds(long ticks) => ticks * 1000d / Stopwatch.Frequency;
}
