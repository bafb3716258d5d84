using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Engine;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Share;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>One take: a 30 fps frame thread (drawing into the pool), the microphone callback
/// (PCM straight into the queue), and a mux thread - the only place that writes the file.
/// Finish closes the movie and writes the caption file beside it.</summary>
internal sealed class RecordingTake : IDisposable
{
    public const int FramesPerSecond = 30, AudioRate = 48000, VideoBitsPerSecond = 4_000_000;
    /// <summary>
    /// 333_333 hundred-nanosecond units is one 30 fps frame rounded down, so frame times drift by
    /// 1/30 hns per frame against the tick clock, which keeps exact QPC ratios.
    /// </summary>
    private const long FrameHns = 333_333; // 1e7 / 30
    /// <summary>
    /// An audio block whose stamp is more than 50 ms (500_000 hns) away from the running sample
    /// count restarts the count at the stamp; smaller drift is absorbed.
    /// </summary>
    private const long AudioRebaseHns = 500_000;

    private readonly RecordStart _start;
    private readonly FramePool _pool;
    private readonly RecordVideoCompositor _compositor;
    private readonly Func<string, IAudioSource> _microphone;
    private readonly Func<CameraFrame?> _camera;
    private readonly Func<CameraBubbleValue> _bubble;
    private readonly Func<bool> _bubbleVisible;
    private readonly BlockingCollection<Packet> _queue = new();
    private readonly Action<RecordEngineEvent> _raise;
    private readonly Action<string> _log;
    private readonly List<ScriptSpan> _spans = [];
    private ISlideCommittedCaptionSource? _captionSource;
    private bool _captionsStopped;
    private readonly CommittedCaptionTrack _committedCaptions = new();
    private readonly object _captionGate = new();

    private Mp4Writer? _writer;
    private IAudioSource? _mic;
    private PcmConverter? _pcm;
    private Thread? _frameThread, _muxThread;
    /// <summary>
    /// Written last in Begin, after the file and microphone are open, so callbacks arriving during
    /// startup are ignored until the origin exists.
    /// </summary>
    private long _startQpc = long.MaxValue; // MaxValue = not started/closed; a cheap gate for the audio callback
    private volatile bool _stopFrames, _stopAudio;
    private int _faulted;
    private Exception? _fault;
    private int _droppedVideo, _droppedAudio;
    // Timing instrumentation, logged at Finish - a take that loses frames must say where the time went.
    private int _ticks, _poolMisses, _drawFailures, _lateEvents;
    private long _maxBehind, _writeTicks, _maxWriteTicks;
    private int _maxQueue, _writes;
    private bool _firstFrameWritten;

    private long _lastVideoHns;
    private long _audioOriginHns, _audioFrames;
    private string? _lastSlideId, _lastScript;
    private int _finished, _stopRequested;
    private bool _abandoned;
    private readonly object _lifecycle = new();

    /// <summary>One queued unit. Video carries Length = Width*Height*4 bytes to return to the pool;
    /// audio carries the converted PCM bytes rented from the shared array pool.</summary>
    private readonly record struct Packet(bool Video, byte[] Buffer, int Length, long TimeHns, long DurationHns);

    internal sealed class MicrophoneStartException(bool denied, Exception inner) : Exception("The microphone could not be opened.", inner)
    {
        public bool Denied { get; } = denied;
    }

    public RecordingTake(RecordStart start, FramePool pool, RecordVideoCompositor compositor, Func<string, IAudioSource> microphone,
        Func<CameraFrame?> camera, Func<CameraBubbleValue> bubble, Func<bool> bubbleVisible,
        Action<RecordEngineEvent> raise, Action<string> log)
    {
        _start = start;
        _pool = pool;
        _compositor = compositor;
        _microphone = microphone;
        _camera = camera;
        _bubble = bubble;
        _bubbleVisible = bubbleVisible;
        _raise = raise;
        _log = log;
    }

    /// <summary>Opens the file, starts the microphone and the two threads. Throws if the file,
    /// codec or device cannot be opened - the caller refuses to start the take.</summary>
    public void Begin()
    {
        var r = _start;
        if (r.Width < 16 || r.Height < 16 || r.Width > 4096 || r.Height > 4096 || r.Width % 2 != 0 || r.Height % 2 != 0)
            throw new ArgumentException("Choose an even video size between 16 and 4096 pixels.");
        if (_pool.Bytes != r.Width * r.Height * 4) throw new ArgumentException("The frame pool does not match the video size.");
        if (!string.Equals(Path.GetExtension(r.MoviePath), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a local .mp4 file.");
        if (File.Exists(r.MoviePath)) throw new IOException("The movie already exists. Choose a new filename.");
        try
        {
            _writer = new Mp4Writer(r.MoviePath, r.Width, r.Height, FramesPerSecond, VideoBitsPerSecond,
                r.IncludeMicrophone ? AudioRate : 0, r.Title);
            if (r.IncludeMicrophone) StartMicrophone();
            // Audio blocks, captions and frame ticks all measure from this one timestamp, so it
            // must be set before the threads start and before captions subscribe.
            Volatile.Write(ref _startQpc, Stopwatch.GetTimestamp());
            lock (_captionGate)
            {
                if (!_captionsStopped && r.CaptionMode == RecordCaptionMode.CommittedWords && r.CommittedCaptions is { } captions)
                {
                    _captionSource = captions;
                    captions.CaptionCommitted += OnCaptionCommitted;
                }
            }
            // The mux thread starts first so it is already draining when the first frame is
            // queued.
            _muxThread = new Thread(MuxLoop) { Name = "RALVALIA record mux", IsBackground = true };
            _muxThread.Start();
            _frameThread = new Thread(FrameLoop) { Name = "RALVALIA record frames", IsBackground = true, Priority = ThreadPriority.AboveNormal };
            _frameThread.Start();
        }
        catch
        {
            Abandon();
            throw;
        }
    }

    private void StartMicrophone()
    {
        var first = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        Exception? failure = null;
        _mic = _microphone(_start.MicrophoneId);
        // Completing on the first block or the first failure lets Start wait for whichever happens
        // first.
        _mic.BlockReady += (block, format, qpc) => { OnAudio(block, format, qpc); first.TrySetResult(); };
        // A failure before the origin is set is reported by StartMicrophone throwing; after it,
        // the take faults instead.
        _mic.Failed += ex => { failure = ex; first.TrySetResult(); if (Volatile.Read(ref _startQpc) != long.MaxValue) Fault(ex, RecordProblem.MicrophoneUnavailable); };
        _mic.Start();
        var timely = first.Task.Wait(TimeSpan.FromSeconds(3));
        if (failure is Exception startupFailure)
            throw new RecordingTake.MicrophoneStartException(startupFailure is UnauthorizedAccessException ||
                startupFailure is COMException { HResult: -2147024891 }, startupFailure);
        if (!timely) _log("microphone: no block within 3 s of Start; the take goes on and the voice track will be silent until it speaks");
    }

    // --- frame thread ---------------------------------------------------------------------------

    private void FrameLoop()
    {
        using var mmcss = new MmcssScope("Capture");
        using var pacer = new FramePacer();
        var r = _start;
        int area = r.Width * r.Height * 4;
        long clock = Stopwatch.Frequency / FramesPerSecond;
        long startQpc = Volatile.Read(ref _startQpc);
        // Due times are derived from the tick count rather than from the last wake-up, so late
        // wake-ups do not accumulate drift.
        long due = startQpc; // tick N is due at startQpc + N * clock
        int drawRetries = 0;
        while (!_stopFrames && Volatile.Read(ref _faulted) == 0)
        {
            pacer.WaitUntil(due);
            if (_stopFrames) break;
            if (Volatile.Read(ref _faulted) != 0) return;
            // A tick that runs two or more periods late skips the missed ticks and counts them as dropped.
            long now = Stopwatch.GetTimestamp();
            // Whole periods late, rounded down: a tick 2.5 periods late gives behind = 2, drops
            // one tick and moves due forward one period.
            long behind = (now - due) / clock;
            _ticks++;
            if (behind > _maxBehind) _maxBehind = behind;
            if (behind >= 2)
                { _lateEvents++; Interlocked.Add(ref _droppedVideo, (int)(behind - 1)); due += (behind - 1) * clock; }
            // Frame time in 100 ns units comes from the scheduled due time, not from now, so late
            // ticks keep evenly spaced timestamps.
            long at = (due - startQpc) * 10_000_000 / Stopwatch.Frequency;

            byte[]? buffer = _pool.TryRent();
            // The pool has no free buffer only while every buffer waits in the queue, so the tick
            // is dropped rather than waiting for the mux.
            if (buffer is null) { _poolMisses++; Interlocked.Increment(ref _droppedVideo); due += clock; /* all buffers are queued: the mux is behind */ continue; }
            RecordSlide shown;
            try { shown = r.Frames.DrawFrame(buffer.AsSpan(0, area), r.Width, r.Height); drawRetries = 0; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed draw gives its buffer back and drops the tick; a full second of
                // consecutive failures ends the take.
                _pool.Return(buffer);
                _drawFailures++;
                Interlocked.Increment(ref _droppedVideo);
                // 30 consecutive failures is one second at 30 fps; any successful draw resets the
                // count.
                if (++drawRetries >= FramesPerSecond) { Fault(ex); return; }
                due += clock;
                continue;
            }
            if (_bubbleVisible()) _compositor.Compose(buffer.AsSpan(0, area), r.Width, r.Height, _camera(), _bubble(), r.Layout);
            // In script mode a caption span starts at the tick that first shows a new slide or script.
            if (r.CaptionMode == RecordCaptionMode.EstimatedScript && (_spans.Count == 0
                 || shown.SlideId != _lastSlideId || shown.Script != _lastScript))
            {
                // Span start in seconds from the frame time; at is in 100 ns units, hence the
                // division by 1e7.
                _spans.Add(new ScriptSpan(shown.Script, at / 1e7));
                _lastSlideId = shown.SlideId;
                _lastScript = shown.Script;
            }
            // Ownership of the buffer passes to the mux thread here; the mux returns it to the
            // pool after writing.
            try { _queue.Add(new Packet(true, buffer, area, at, FrameHns)); }
            catch (InvalidOperationException) { _pool.Return(buffer); Interlocked.Increment(ref _droppedVideo); return; } // the take is closing
            if (_queue.Count > _maxQueue) _maxQueue = _queue.Count;
            due += clock;
        }
    }

    // --- audio callback thread ------------------------------------------------------------------

    private void OnCaptionCommitted(string text)
    {
        lock (_captionGate)
        {
            var origin = Volatile.Read(ref _startQpc);
            // Commits after frames stop or before the origin exists are dropped, so no caption
            // lands past the last written picture.
            if (_captionsStopped || _stopFrames || origin == long.MaxValue || _start.CanCommitCaption?.Invoke() == false) return;
            _committedCaptions.Append(text, (Stopwatch.GetTimestamp() - origin) * 1.0 / Stopwatch.Frequency);
        }
    }

    public void StopAcceptingCaptions()
    {
        lock (_captionGate)
        {
            _captionsStopped = true;
            var source = _captionSource;
            _captionSource = null;
            if (source is not null) source.CaptionCommitted -= OnCaptionCommitted;
        }
    }

    private void OnAudio(System.ReadOnlySpan<float> block, AudioFormat format, long qpcFirstFrame)
    {
        var origin = Volatile.Read(ref _startQpc);
        // Stamped blocks captured before the origin are discarded; unstamped blocks (stamp 0) are
        // placed below instead.
        if (_stopAudio || origin == long.MaxValue || qpcFirstFrame > 0 && qpcFirstFrame < origin) return;
        // The block's buffer belongs to the source and may be recycled the moment this returns:
        // convert it, copy once and hand the copy to the mux thread.
        _pcm ??= new PcmConverter(format.SampleRate, format.Channels, AudioRate);
        int inputFrames = block.Length / Math.Max(1, format.Channels);
        if (inputFrames == 0) return;
        int estimate = _pcm.MaxOutputFrames(inputFrames);
        // Rented size is a minimum; the pool may hand back a larger array, so Length carries the
        // real byte count.
        var rented = ArrayPool<byte>.Shared.Rent(estimate * 2);
        int frames = _pcm.Convert(block, MemoryMarshal.Cast<byte, short>(rented.AsSpan(0, estimate * 2)));
        if (frames == 0)
        {
            ArrayPool<byte>.Shared.Return(rented);
            return;
        }
        // Expected start of this block from frames already sent: 48 000 frames past the origin is
        // 10_000_000 hns later.
        long at = _audioOriginHns + _audioFrames * 10_000_000 / AudioRate;
        if (qpcFirstFrame > 0 || _audioFrames == 0)
        {
            // A block without a QPC stamp is placed by the wall clock at this instant minus its own length.
            long firstFrame = qpcFirstFrame > 0 ? qpcFirstFrame
                : Math.Max(origin, Stopwatch.GetTimestamp() - inputFrames * Stopwatch.Frequency / format.SampleRate);
            long ideal = (firstFrame - origin) * 10_000_000 / Stopwatch.Frequency;
            // The first block always sets the origin; later ones rebase only beyond the 50 ms
            // tolerance.
            if (_audioFrames == 0 || Math.Abs(ideal - at) > AudioRebaseHns)
            { _audioOriginHns = ideal; _audioFrames = 0; at = ideal; }
        }
        long duration = (long)frames * 10_000_000 / AudioRate;
        _audioFrames += frames;
        try { _queue.Add(new Packet(false, rented, frames * 2, at, duration)); }
        catch (InvalidOperationException) { ArrayPool<byte>.Shared.Return(rented); Interlocked.Increment(ref _droppedAudio); }
    }

    // --- mux thread -----------------------------------------------------------------------------

    private void MuxLoop()
    {
        using var mmcss = new MmcssScope("Capture");
        foreach (var packet in _queue.GetConsumingEnumerable())
        {
            try
            {
                // After a fault nothing more is written, but packets are still consumed so the
                // finally returns every buffer.
                if (Volatile.Read(ref _faulted) != 0) continue; // keep draining so every buffer is returned
                if (packet.Video)
                {
                    var stopwatch = Stopwatch.GetTimestamp();
                    _writer!.WriteVideo(packet.Buffer.AsSpan(0, packet.Length), packet.TimeHns, packet.DurationHns);
                    var spent = Stopwatch.GetTimestamp() - stopwatch;
                    _writeTicks += spent;
                    _writes++;
                    if (spent > _maxWriteTicks) _maxWriteTicks = spent;
                    _lastVideoHns = packet.TimeHns;
                    if (!_firstFrameWritten) { _firstFrameWritten = true; _raise(new RecordStarted()); }
                }
                else _writer!.WriteAudio(packet.Buffer.AsSpan(0, packet.Length), packet.TimeHns, packet.DurationHns);
            }
            catch (Exception ex) when (ex is COMException or IOException or InvalidOperationException or ArgumentException)
            {
                Fault(ex);
            }
            finally
            {
                if (packet.Video) _pool.Return(packet.Buffer);
                else ArrayPool<byte>.Shared.Return(packet.Buffer);
            }
        }
    }

    // --- lifecycle ------------------------------------------------------------------------------

    /// <summary>A device or disk failure ends the take from any thread; what is already on disk
    /// finishes. <paramref name="problem"/> names the cause; without it a full disk is recognised
    /// from the exception.</summary>
    private void Fault(Exception ex, RecordProblem? problem = null)
    {
        // Exchange makes exactly one caller record the fault and raise the event, even when the
        // frame, mux and audio threads fail together.
        if (Interlocked.Exchange(ref _faulted, 1) == 1) return; // the first fault wins; any paths that race lose here
        _fault = ex;
        _stopFrames = true;
        _stopAudio = true;
        _log($"take fault: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
        _raise(new RecordStoppedEarly(problem ?? (RecordDisk.IsOutOfSpace(ex) ? RecordProblem.DiskFull : null)));
    }

    /// <summary>Marks the take stopping once; true for the caller allowed to drive the stop.</summary>
    public bool RequestStop()
    {
        // Only the first caller gets true; later callers leave the stop to it.
        if (Interlocked.Exchange(ref _stopRequested, 1) != 0) return false;
        StopAcceptingCaptions();
        return true;
    }

    public void Finish()
    {
        RecordEngineEvent done;
        double ticksToMs;
        lock (_lifecycle)
        {
        // Finish after Abandon, or a second Finish, does nothing.
        if (_abandoned || Interlocked.Exchange(ref _finished, 1) == 1) return;
        _stopFrames = true;
        StopAcceptingCaptions(); // no commit after the frame thread stops and before the movie closes
        // The frame thread is joined before the queue is completed, so its last Add cannot be
        // refused for a live frame.
        _frameThread?.Join();
        _stopAudio = true;
        StopMicrophone(); // no callback is running once this returns; the backlog is still queued
        // Completion comes after the microphone stops, so no audio block meets a closed queue; the
        // mux then drains the backlog and exits.
        _queue.CompleteAdding();
        _muxThread?.Join();
        // Captions are no longer accepted, so the committed-caption track is stable to read.
        try
        {
            if (!_firstFrameWritten) done = new RecordFinishFailed(RecordProblem.NothingRecorded);
            else
            {
                _writer!.Finish();
                // The duration covers the last picture's frame duration, not just its drawing time.
                var durationSeconds = (_lastVideoHns + FrameHns) / 1e7;
                var vtt = _start.CaptionMode == RecordCaptionMode.CommittedWords
                    ? _committedCaptions.Build(durationSeconds)
                    : CaptionWriter.Build(_spans, durationSeconds);
                File.WriteAllText(Path.ChangeExtension(_start.MoviePath, ".vtt"), vtt, new System.Text.UTF8Encoding(false));
                done = new RecordFinished(_start.MoviePath, Volatile.Read(ref _droppedVideo), Volatile.Read(ref _droppedAudio));
            }
        }
        catch (Exception ex) when (ex is COMException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            _log($"finish failed: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}");
            // A disk-full fault that ended the take earlier is still reported as disk full even
            // when the finish error looks different.
            done = new RecordFinishFailed(RecordDisk.IsOutOfSpace(ex) || RecordDisk.IsOutOfSpace(_fault)
                ? RecordProblem.DiskFull : RecordProblem.FinishFailed);
        }
        finally
        {
            // Releases the writer, the queue and any buffers still held.
            Abandon();
        }
        ticksToMs = 1000.0 / Stopwatch.Frequency;
        }
        // Logged and raised outside the lock so event handlers cannot block or re-enter the
        // lifecycle lock.
        _log($"take finished: video drops {Volatile.Read(ref _droppedVideo)}, audio drops {Volatile.Read(ref _droppedAudio)}, last frame {_lastVideoHns / 1e7:F2} s; " +
             $"ticks {_ticks}, pool misses {_poolMisses}, draw failures {_drawFailures}, late events {_lateEvents} (max {_maxBehind} slots behind), max queue {_maxQueue}, " +
             $"writes {_writes} avg {(_writes == 0 ? 0 : _writeTicks * ticksToMs / _writes):F1} ms max {_maxWriteTicks * ticksToMs:F1} ms");
        _raise(done);
    }

    /// <summary>Stops the device and releases it, once.</summary>
    private void StopMicrophone()
    {
        // Exchange lets Finish and Abandon both call this while the device is stopped and disposed
        // once.
        var device = Interlocked.Exchange(ref _mic, null);
        if (device is null) return;
        device.Stop();
        device.Dispose();
    }

    /// <summary>Frees everything without writing a trailer: stops both threads and the microphone,
    /// completes and drains the queue, returns every buffer and disposes the writer. Idempotent.</summary>
    private void Abandon()
    {
        lock (_lifecycle)
        {
            if (_abandoned) return;
            _abandoned = true;
            _stopFrames = true;
            StopAcceptingCaptions();
            var frames = _frameThread;
            if (frames is not null && frames.IsAlive)
                frames.Join(); // the only writer into the pool is gone before the drain
            _stopAudio = true;
            StopMicrophone(); // the source must never run into a queue that is being torn down
            if (!_queue.IsAddingCompleted) _queue.CompleteAdding(); // wakes the mux loop, then the drain
            _muxThread?.Join(); // after this the queue holds no rented buffers
            // Packets left after the mux exits, such as any not consumed before it returned, are
            // returned here.
            while (_queue.TryTake(out var packet))
            {
                if (packet.Video) _pool.Return(packet.Buffer);
                else ArrayPool<byte>.Shared.Return(packet.Buffer);
            }
            _queue.Dispose();
            _writer?.Dispose();
            _writer = null;
        }
    }

    public void Dispose() => Abandon();

    /// <summary>Takes the half-written movie off disk: a movie without its trailer is an unplayable file.</summary>
    public void DeleteMovie()
    {
        try { if (File.Exists(_start.MoviePath)) File.Delete(_start.MoviePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
