/*
 * Wraps an inner IRecorder and forwards most calls unchanged. Camera requests, starts, stops and
 * disposal are chained on one task, so each runs after the previous one finishes. A generation
 * counter rises on every start, stop, camera-stopped event and dispose, which lets a queued start
 * see that it was superseded. _acceptingFrames and _hasFrame decide which camera frames count
 * toward liveness. During a take, StartRecording wraps the frame source in CompositionFrames,
 * which sets the inner recorder's BubbleVisible after every drawn frame. StopRecording freezes the
 * last frame before stopping the inner recorder.
 */
using System.Runtime.ExceptionServices;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Record;

/// <summary>
/// Serializes camera requests and composes the camera bubble's visibility into each recorded frame.
/// </summary>
public sealed class RecordCameraCompositionRecorder : IRecorder, IDisposable
{
    /// <summary>
    /// The camera counts as live only if a frame arrived within the last half second.
    /// </summary>
    private static readonly TimeSpan FreshFrameInterval = TimeSpan.FromSeconds(.5);
    private readonly IRecorder _recorder;
    private readonly TimeProvider _clock;
    private readonly object _cameraGate = new();
    private Task _cameraWork = Task.CompletedTask;
    private RecordAccess _cameraAccess = RecordAccess.Undetermined;
    /// <summary>
    /// This holds a _clock timestamp. It is read and written with Interlocked so the 64-bit value
    /// is never torn.
    /// </summary>
    private long _lastFrameTimestamp;
    private int _cameraGeneration;
    private bool _acceptingFrames;
    private bool _hasFrame;
    private bool _desiredBubbleVisible;
    private bool _disposed;
    /// <summary>
    /// StartRecording sets this and StopRecording clears it.
    /// </summary>
    private CompositionFrames? _takeFrames;

    public RecordCameraCompositionRecorder(IRecorder recorder, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        _recorder = recorder;
        _clock = time ?? TimeProvider.System;
        _desiredBubbleVisible = recorder.BubbleVisible;
        _recorder.CameraFrameArrived += OnCameraFrame;
        _recorder.EventRaised += OnRecorderEvent;
    }

    public bool IsOutputBusy => _recorder.IsOutputBusy;

    /// <summary>
    /// All four conditions must hold. Frames must be accepted, at least one must have arrived since
    /// the last clear, the inner recorder must report live, and the newest frame must be at most
    /// half a second old.
    /// </summary>
    public bool CameraIsLive => Volatile.Read(ref _acceptingFrames)
        && Volatile.Read(ref _hasFrame)
        && _recorder.CameraIsLive
        && _clock.GetElapsedTime(Interlocked.Read(ref _lastFrameTimestamp)) <= FreshFrameInterval;

    public CameraBubbleValue Bubble
    {
        get => _recorder.Bubble;
        set => _recorder.Bubble = value;
    }

    /// <summary>
    /// The wanted bubble visibility, held apart from what the inner recorder shows; each
    /// composed frame publishes it only while the camera is live and the frame is not blanked.
    /// </summary>
    public bool BubbleVisible
    {
        get => Volatile.Read(ref _desiredBubbleVisible);
        set => Volatile.Write(ref _desiredBubbleVisible, value);
    }

    public event Action<CameraFrame>? CameraFrameArrived;
    public event Action<RecordEngineEvent>? EventRaised;

    private void OnRecorderEvent(RecordEngineEvent value)
    {
        // When the inner recorder reports the camera stopped, the generation is bumped. A queued
        // or running start then fails its generation checks and does not clear or reopen the
        // camera state.
        if (value is RecordCameraStopped)
        {
            lock (_cameraGate)
            {
                Interlocked.Increment(ref _cameraGeneration);
                ClearCamera();
            }
        }
        EventRaised?.Invoke(value);
    }

    public RecordAccess MicrophoneAccess() => _recorder.MicrophoneAccess();
    public RecordAccess CameraAccess()
    {
        lock (_cameraGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // While a queued camera request is running, answer with the last snapshot
            // instead of probing the recorder.
            if (_cameraWork.IsCompleted)
            {
                // The snapshot is refreshed only when no queued camera work is pending.
                _cameraAccess = _recorder.CameraAccess();
            }
            return _cameraAccess;
        }
    }
    public Task<bool> RequestMicrophoneAsync(CancellationToken cancellationToken = default) =>
        _recorder.RequestMicrophoneAsync(cancellationToken);

    public Task<bool> RequestCameraAsync(CancellationToken cancellationToken = default)
    {
        lock (_cameraGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return QueueCameraAsync(() => _recorder.RequestCameraAsync(cancellationToken));
        }
    }

    public void OpenSettings(RecordSettingsPane pane) => _recorder.OpenSettings(pane);

    public Task<RecordCameraOutcome> StartCameraAsync(CancellationToken cancellationToken = default)
    {
        int generation;
        lock (_cameraGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // This is incremented under the lock before queuing. StartCameraCoreAsync compares
            // against it to learn whether a later start, stop, event or dispose intervened.
            generation = Interlocked.Increment(ref _cameraGeneration);
            ClearCamera();
            return QueueCameraAsync(() => StartCameraCoreAsync(generation, cancellationToken));
        }
    }

    private async Task<RecordCameraOutcome> StartCameraCoreAsync(int generation, CancellationToken cancellationToken)
    {
        lock (_cameraGate)
        {
            // A later call bumped the generation before this queued start ran, so it returns
            // Unavailable without touching the inner recorder.
            if (generation != Volatile.Read(ref _cameraGeneration))
            {
                return RecordCameraOutcome.Unavailable;
            }
            // Frames are accepted before the inner start is awaited, so frames arriving during
            // startup still count.
            Volatile.Write(ref _acceptingFrames, true);
        }
        try
        {
            var outcome = await _recorder.StartCameraAsync(cancellationToken).ConfigureAwait(false);
            // State is cleared only if this is still the current generation, so a failed older
            // start cannot clear a newer start's state.
            if (generation == Volatile.Read(ref _cameraGeneration) && outcome != RecordCameraOutcome.Started)
            {
                ClearCamera();
            }
            return outcome;
        }
        catch
        {
            if (generation == Volatile.Read(ref _cameraGeneration)) ClearCamera();
            throw;
        }
    }

    public void StopCamera()
    {
        lock (_cameraGate)
        {
            if (_disposed) return;
            Interlocked.Increment(ref _cameraGeneration);
            ClearCamera();
            // The inner stop is queued too, so it runs after any pending start has finished.
            _ = QueueCameraAsync(() => { _recorder.StopCamera(); return Task.FromResult(true); });
        }
    }

    private Task<T> QueueCameraAsync<T>(Func<Task<T>> operation)
    {
        // Replacing _cameraWork is safe only because every caller holds _cameraGate, which keeps
        // the chain linear.
        var run = RunCameraOperationAsync(_cameraWork, operation);
        _cameraWork = run;
        return run;
    }

    private static async Task<T> RunCameraOperationAsync<T>(Task previous, Func<Task<T>> operation)
    {
        try
        {
            // A failure of the previous operation is swallowed so the chain keeps going. An
            // OutOfMemoryException propagates instead, and then this operation never runs.
            await previous.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The previous camera request owns its failure and rollback.
        }
        return await operation().ConfigureAwait(false);
    }

    private void ClearCamera()
    {
        Volatile.Write(ref _acceptingFrames, false);
        Volatile.Write(ref _hasFrame, false);
    }

    private void OnCameraFrame(CameraFrame frame)
    {
        if (!Volatile.Read(ref _acceptingFrames)) return;
        // The timestamp is stored before _hasFrame is set.
        Interlocked.Exchange(ref _lastFrameTimestamp, _clock.GetTimestamp());
        Volatile.Write(ref _hasFrame, true);
        CameraFrameArrived?.Invoke(frame);
    }

    public long? FreeBytesForNewTake() => _recorder.FreeBytesForNewTake();
    public bool TryMakeTake(string name, out string moviePath) => _recorder.TryMakeTake(name, out moviePath);
    public long? FreeBytes(string moviePath) => _recorder.FreeBytes(moviePath);
    public long RecordedBytes(string moviePath) => _recorder.RecordedBytes(moviePath);
    public void DiscardEmptyTake(string moviePath) => _recorder.DiscardEmptyTake(moviePath);

    public void StartRecording(RecordStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        // The take's own frame source is wrapped and sized to the take's width and height.
        var frames = new CompositionFrames(start.Frames, this, start.Width, start.Height);
        _takeFrames = frames;
        _recorder.StartRecording(start with { Frames = frames });
    }

    public void StopRecording()
    {
        // The field is cleared first, so a second StopRecording finds nothing left to freeze.
        var frames = _takeFrames;
        _takeFrames = null;
        try
        {
            frames?.Freeze();
        }
        finally
        {
            // The inner recorder stops even if Freeze throws.
            _recorder.StopRecording();
        }
    }

    public void Reveal(string path) => _recorder.Reveal(path);
    public void Watch(string path) => _recorder.Watch(path);

    public void Dispose()
    {
        lock (_cameraGate)
        {
            if (_disposed) return;
            _disposed = true;
            ClearCamera();
            Interlocked.Increment(ref _cameraGeneration);
            _recorder.CameraFrameArrived -= OnCameraFrame;
            _recorder.EventRaised -= OnRecorderEvent;
            // Events are detached first so no more frames arrive. The inner dispose waits behind
            // any pending camera work.
            _ = QueueCameraAsync(() => { _recorder.Dispose(); return Task.FromResult(true); });
        }
    }

    private sealed class CompositionFrames : IRecordFrameSource
    {
        private readonly object _frameGate = new();
        private readonly IRecordFrameSource _frames;
        private readonly RecordCameraCompositionRecorder _owner;
        private readonly int _takeWidth;
        private readonly int _takeHeight;
        private byte[]? _frozenPixels;
        private RecordSlide? _frozenSlide;
        private bool _frozenBlackedOut;
        private ExceptionDispatchInfo? _frozenFailure;

        public CompositionFrames(
            IRecordFrameSource frames,
            RecordCameraCompositionRecorder owner,
            int takeWidth, int takeHeight)
        {
            _frames = frames;
            _owner = owner;
            _takeWidth = takeWidth;
            _takeHeight = takeHeight;
        }

        // Captures the last composed frame so every frame drawn after Stop repeats it; a failure
        // while capturing is rethrown to later draws.
        public void Freeze()
        {
            lock (_frameGate)
            {
                // Freezing happens at most once, whether the capture succeeded or failed.
                if (_frozenPixels is not null || _frozenFailure is not null) return;
                try
                {
                    // checked makes an oversized take throw OverflowException, which is captured
                    // below and rethrown on later draws.
                    var pixels = new byte[checked(_takeWidth * _takeHeight * 4)];
                    // One more live frame is drawn into this private buffer, which also publishes
                    // the bubble state for it.
                    _frozenSlide = DrawLiveFrame(pixels, _takeWidth, _takeHeight);
                    _frozenBlackedOut = _frames is IRecordFrameVisibility visibility && visibility.LastFrameBlackedOut;
                    _frozenPixels = pixels;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    _frozenFailure = ExceptionDispatchInfo.Capture(exception);
                }
            }
        }

        public RecordSlide DrawFrame(Span<byte> bgra, int width, int height)
        {
            lock (_frameGate)
            {
                // After a failed freeze, every draw rethrows the captured exception with its
                // original stack.
                _frozenFailure?.Throw();
                if (_frozenPixels is null)
                {
                    return DrawLiveFrame(bgra, width, height);
                }

                // CopyTo throws if bgra is shorter than the frozen buffer, which has the take's
                // size.
                _frozenPixels.AsSpan().CopyTo(bgra);
                // The bubble is still republished on each frozen frame, so a camera that goes
                // stale hides it.
                PublishBubble(_frozenBlackedOut);
                return _frozenSlide!.Value;
            }
        }

        private RecordSlide DrawLiveFrame(Span<byte> bgra, int width, int height)
        {
            var slide = _frames.DrawFrame(bgra, width, height);
            var blackedOut = _frames is IRecordFrameVisibility visibility && visibility.LastFrameBlackedOut;
            PublishBubble(blackedOut);
            return slide;
        }

        private void PublishBubble(bool blackedOut) =>
            _owner._recorder.BubbleVisible = _owner.BubbleVisible && !blackedOut && _owner.CameraIsLive;
    }
}
