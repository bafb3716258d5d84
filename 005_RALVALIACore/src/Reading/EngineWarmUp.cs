/*
 * Builds the recognizer on a thread-pool task while a one-shot timer watches a deadline, and
 * publishes the outcome through a task and a Changed event sent through the supplied marshaller.
 * Each attempt takes a new generation number under the lock, and a completion, deadline or retry
 * from an older generation is ignored, so only one of constructor and watchdog can end an attempt.
 * A transient construction error, or a deadline on a warm load, earns one retry per round; a
 * deadline on a cold load is only reported. After Failed, TryAgain starts a new round, and Dispose
 * bumps the generation and releases a ready engine.
 */
using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>
/// REQ-READ-003 headless half: background construction of the recognizer and a 60s watchdog.
/// The single consumer calls Start exactly once.
/// </summary>
public sealed class EngineWarmUp(
    Func<IEngine> create,
    Func<string> key,
    IWarmMarker marker,
    TimeProvider clock,
    Action<Action> post,
    TimeSpan? deadline = null,
    Action<string, string>? row = null,
    Func<Exception, bool>? isTransient = null) : IDisposable
{
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(60);

    private readonly Func<IEngine> _create = create;
    private readonly Func<string> _key = key;
    private readonly IWarmMarker _marker = marker;
    private readonly TimeProvider _clock = clock;
    private readonly Action<Action> _post = post;
    private readonly TimeSpan _deadline = deadline ?? DefaultDeadline;
    private readonly Action<string, string>? _row = row;
    /// <summary>
    /// With no rule supplied, only an EngineException counts as transient and can be retried.
    /// </summary>
    private readonly Func<Exception, bool> _isTransient = isTransient ?? (ex => ex is EngineException);

    private readonly Lock _gate = new();
    private ITimer? _timer;
    private TaskCompletionSource<IEngine> _result = NewResult();
    private int _generation;
    private bool _retried;
    /// <summary>
    /// _ended starts true, so HasPendingCreation reads false before Start.
    /// </summary>
    private bool _disposed, _ended = true, _started;
    private int _activeAttempts;
    private WarmUpState _state;
    private string? _failure;

    public EngineWarmUp(Func<IEngine> create, string key, IWarmMarker marker, TimeProvider clock, Action<Action> post,
        TimeSpan? deadline = null, Action<string, string>? row = null, Func<Exception, bool>? isTransient = null)
        : this(create, () => key, marker, clock, post, deadline, row, isTransient) { }

    public Task<IEngine> Engine
    {
        get { using (_gate.EnterScope()) return _result.Task; }
    }
    public bool Started { get { using (_gate.EnterScope()) return _started; } }
    /// <summary>True while a constructor OR a watchdog delay is live.</summary>
    public bool HasPendingCreation
    {
        get { using (_gate.EnterScope()) return _activeAttempts != 0 || (_started && !_ended && !_disposed); }
    }
    public WarmUpState State { get { using (_gate.EnterScope()) return _state; } }
    public string? Failure { get { using (_gate.EnterScope()) return _failure; } }

    public void Start()
    {
        using (_gate.EnterScope())
        {
            if (_started || _disposed) return;
            _started = true; _ended = false;
        }
        RunAttempt();
    }

    public bool TryAgain()
    {
        using (_gate.EnterScope())
        {
            if (_disposed || _state != WarmUpState.Failed) return false;
            // The faulted task is replaced, so a caller that read Engine before TryAgain keeps the
            // old failure and must read Engine again.
            _result = NewResult(); _state = WarmUpState.Warming; _failure = null;
            _retried = false; _ended = false;
        }
        RaiseChanged();
        RunAttempt();
        return true;
    }

    private static TaskCompletionSource<IEngine> NewResult() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void RunAttempt()
    {
        int current; string key; bool cold; long began;
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            // The generation is taken first; the key and the warm marker are then read outside the
            // lock.
            current = ++_generation;
        }
        key = _key();
        cold = !_marker.IsWarm(key);
        began = _clock.GetTimestamp();
        lock (_gate)
        {
            // Dispose may have bumped the generation while the marker was read; in that case no
            // constructor is launched.
            if (_disposed || _generation != current) return;
            _activeAttempts++; // the pump lives while Create runs AND while the
        }                      // watchdog waits, independently

        _ = Task.Run(() =>
        {
            try
            {
                var engine = _create();
                try { _marker.NoteWarm(key); }
                catch
                {
                    // A warm load is still a recognizer. The lost marker must not discard the handle.
                }
                // End refuses when the watchdog already ended the attempt, a retry replaced it, or
                // the owner disposed, so the orphaned engine is disposed here.
                if (End(current, Succeed, () => _result.TrySetResult(engine))) Row("load_ok", key);
                else engine.Dispose(); // watchdog ended first: nobody holds this handle
            }
            catch (Exception ex)
            {
                if (_isTransient(ex))
                {
                    // The nested RunAttempt bumps the generation, which makes this attempt's timer
                    // callback and its own later End a no-op.
                    if (TakeRetry(current)) { Row("engine_transient", ex.Message); RunAttempt(); return; }
                }
                End(current, () => Fail(ex.Message), () => _result.TrySetException(ex));
            }
            finally
            {
                lock (_gate) _activeAttempts--;
            }
        });

        lock (_gate)
        {
            // If the constructor has already ended the attempt, no watchdog is armed.
            if (_disposed || _ended || _generation != current) return; // owner gone/retry
            _timer?.Dispose();
            _timer = _clock.CreateTimer(_ => OnDeadline(current, cold, began),
                null, _deadline, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void OnDeadline(int current, bool cold, long began)
    {
        using (_gate.EnterScope())
        {
            if (_generation != current || _ended || _disposed) return;
        }
        // Elapsed seconds since the attempt began, one decimal in invariant culture; for example
        // 61.23 s becomes "61.2".
        var waited = _clock.GetElapsedTime(began).TotalSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        if (cold)
        {
            // A cold load may still succeed: it is only reported, and the attempt keeps running.
            Row("load_slow", $"load_deadline {waited} s, cold=true");
            return;
        }
        if (TakeRetry(current))
        {
            Row("load_abandoned", $"load_deadline {waited} s, cold=false");
            RunAttempt();
            return;
        }

        Row("load_abandoned", $"load_deadline {waited} s, cold=false, final=true");
        // With the default deadline, the message reads "no model after 60 s, twice".
        var seconds = (int)_deadline.TotalSeconds;
        var message = $"load-deadline: no model after {seconds} s, twice";
        End(current, () => Fail(message),
            () => _result.TrySetException(new EngineException(EngineStatus.Internal, message)));
    }

    private bool TakeRetry(int attempt)
    {
        using (_gate.EnterScope())
        {
            // One retry per round, shared by transient errors and warm deadlines and reset only by
            // TryAgain. For example, a transient error followed by a warm timeout fails the round,
            // because the second call finds _retried set.
            if (_generation != attempt || _retried || _ended || _disposed) return false;
            _retried = true;
            return true;
        }
    }

    private bool End(int attempt, Action state, Action result)
    {
        lock (_gate)
        {
            // State and _ended change under the lock; the result and the event follow outside it,
            // so continuations and handlers never run while the lock is held.
            if (_generation != attempt || _ended || _disposed) return false;
            state();
            _ended = true; _timer?.Dispose(); _timer = null;
        }
        result();
        RaiseChanged();
        return true;
    }

    // Shared by both ends
    private void Succeed() => _state = WarmUpState.Ready;
    private void Fail(string reason) { _state = WarmUpState.Failed; _failure = reason; }

    public void Dispose()
    {
        Task<IEngine>? completed = null;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; _generation++; _timer?.Dispose(); _timer = null;
            // Only a Ready round owns a finished engine; a failed or pending task has nothing to
            // release.
            if (_state == WarmUpState.Ready) completed = _result.Task;
        }
        // Dispose releases what Create allocated instead of leaving the handle to the finalizer.
        if (completed is { IsCompletedSuccessfully: true }) completed.Result.Dispose();
    }

    public event Action? Changed;

    private void RaiseChanged() => _post(() => Changed?.Invoke());

    private void Row(string name, string detail) => _row?.Invoke(name, detail);
}
