namespace RALVALIA.Presentation;

/// <summary>
/// FF-0561 stop requests. The rows, timings, and rules live in StopConfirmModel; this
/// layer owns only timers, posting, and raising. The clock is injected so the six-second
/// lapse and the 1.5 s kept confirmation run under a fake time provider.
/// </summary>
public sealed class StopRequests : IDisposable
{
    public const double KeptSeconds = 1.5;

    /// <summary>A reading or paused session asks first; any other stage stops at once.</summary>
    public static StopRoute RouteFor(TalkStage stage) =>
        stage is TalkStage.Reading or TalkStage.Paused ? StopRoute.Ask : StopRoute.Immediate;

    private readonly StopConfirmModel _model;
    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;
    private readonly Action _stop;
    private readonly Action _changed;
    private readonly Func<bool>? _assistiveTechnologyOn;
    private readonly long _origin;
    private ITimer? _lapse;
    private ITimer? _kept;
    private int _generation;

    public StopRequests(
        TimeProvider clock,
        Action<Action> post,
        Action stop,
        Action changed,
        Func<bool>? assistiveTechnologyOn = null)
    {
        _clock = clock;
        _post = post;
        _stop = stop;
        _changed = changed;
        _assistiveTechnologyOn = assistiveTechnologyOn;
        _model = new StopConfirmModel();
        _origin = _clock.GetTimestamp();
    }

    /// <summary>True while the question is open.</summary>
    public bool IsAsking => _model.IsAsking;
    public bool KeptVisible { get; private set; }

    /// <summary>One stop. A stage that does not ask stops now; a reading or paused session
    /// is asked, unless the question is already open.</summary>
    public void Request(TalkStage stage, bool wingVisible = true)
    {
        if (RouteFor(stage) == StopRoute.Immediate)
        {
            _stop();
            return;
        }

        if (_model.IsAsking)
        {
            return;
        }

        // Clearing the kept confirmation first means a stop pressed while "kept" is showing opens
        // a fresh question instead of leaving the old confirmation up.
        ClearKept();   // a second stop during the confirmation asks again
        _model.Ask(Now());
        // Each timer captures the generation it was armed under; bumping it here makes any earlier
        // lapse or kept callback a no-op when it finally runs.
        int generation = ++_generation;
        // Disposing the old timer alone is not enough, because a callback may already be posted;
        // the generation check in OnLapseDue covers that case.
        _lapse?.Dispose();
        if (Lapses())
        {
            // FF-0561: six seconds with no answer counts as no.
            _lapse = _clock.CreateTimer(_ => _post(() => OnLapseDue(generation)), null,
                TimeSpan.FromSeconds(6), Timeout.InfiniteTimeSpan);
        }
        else
        {
            _lapse = null;   // an assistive technology is on: the question stays until answered
        }
        _changed();
    }

    /// <summary>FF-0561: Keep Reading resumes; Stop Reading stops.</summary>
    public void Answer(bool stopReading, TalkStage stage)
    {
        bool stop = _model.Answer(stopReading);
        // A lapse already queued through _post would otherwise run after the answer and show the
        // kept confirmation for a question that is closed.
        _generation++;        // the lapse must not also fire
        _lapse?.Dispose();
        _lapse = null;
        _changed();
        // The stage is checked again so a Stop answer given after the session has left Reading or
        // Paused does not stop anything.
        if (stop && RouteFor(stage) == StopRoute.Ask)
        {
            _stop();
        }
    }

    /// <summary>Escape answers Keep Reading while the question is open, and does nothing otherwise.</summary>
    public void EscapeTapped(TalkStage stage)
    {
        if (_model.IsAsking)
        {
            Answer(false, stage);
        }
    }

    /// <summary>A new read: no question left open, and the kept confirmation removed.</summary>
    public void Reset()
    {
        // Answering no closes any open question without stopping; the generation bump then voids
        // both pending timers.
        _model.Answer(false);
        _generation++;
        _lapse?.Dispose();
        _lapse = null;
        ClearKept();
        _changed();
    }

    /// <summary>
    /// Seconds since construction, taken from the injected clock so the model's timing follows fake
    /// time in tests.
    /// </summary>
    private double Now() => _clock.GetElapsedTime(_origin).TotalSeconds;

    /// <summary>Whether the question lapses on its own, given whether an assistive technology is on.</summary>
    private bool Lapses() => StopConfirmModel.Lapses(_assistiveTechnologyOn?.Invoke() ?? false);

    private void OnLapseDue(int generation)
    {
        // A stale generation or a model that says the question has not lapsed yet both leave
        // everything as it is.
        if (generation != _generation || !_model.Tick(Now()))
        {
            return;
        }
        KeptVisible = true;
        // The kept timer gets its own generation, so a later Request, Answer or Reset hides
        // nothing early and is not undone by this timer.
        int keptGeneration = ++_generation;
        _kept?.Dispose();
        _kept = _clock.CreateTimer(_ => _post(() => OnKeptDue(keptGeneration)), null,
            TimeSpan.FromSeconds(KeptSeconds), Timeout.InfiniteTimeSpan);
        _changed();
    }

    private void OnKeptDue(int generation)
    {
        if (generation != _generation)
        {
            return;
        }
        KeptVisible = false;
        _changed();
    }

    private void ClearKept()
    {
        KeptVisible = false;
        _kept?.Dispose();
        _kept = null;
    }

    public void Dispose()
    {
        _lapse?.Dispose();
        _kept?.Dispose();
    }
}
