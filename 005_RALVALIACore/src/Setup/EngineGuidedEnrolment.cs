/*
 * Connects the setup assistant's guided read and microphone calibration to the reading engine. The
 * guided pass forwards begin, finish and cancel to the voice hub's control and relays each guided
 * outcome as a Receipt carrying its state and reason. The calibration session subscribes to the
 * engine's events on Start and queues one request for each Finish call. It pairs each calibration
 * result with the oldest queued request and stores the profile through post. Both types remove
 * their event handlers on Dispose.
 */
using RALVALIA.Core.Reading;
using RALVALIA.Core.Voice;

namespace RALVALIA.Core.Setup;

// the live guided pass: begin, finish and cancel go to the voice control, and
// the engine's guided outcome comes back as the receipt below
public sealed class EngineGuidedEnrolment : IGuidedEnrolment, IDisposable
{
    private readonly VoiceHub _voice;

    public EngineGuidedEnrolment(VoiceHub voice)
    {
        _voice = voice;
        // Subscribing here means receipts flow as soon as the instance exists; Dispose removes
        // this handler again.
        _voice.GuidedOutcomeReported += OnReceipt;
    }

    public event Action<string, string>? Receipt;

    public void ReadingStarted() => _voice.Control?.GuidedRead(GuidedReadAction.Begin, false);

    public void ReadingFinished(FirstReadScore score) => _voice.Control?.GuidedRead(
        GuidedReadAction.Finish,
        score.WordsTotal > 0 && (double)score.WordsLit / score.WordsTotal >= 0.8);

    public void ReadingCancelled() => _voice.Control?.GuidedRead(GuidedReadAction.Cancel, false);

    private void OnReceipt(GuidedOutcome outcome) => Receipt?.Invoke(outcome.State, outcome.Reason);

    public void Dispose() => _voice.GuidedOutcomeReported -= OnReceipt;
}

// the first-read microphone calibration: start, finish and cancel go to the
// engine, and the finished profile reaches the machine store
public sealed class EngineMicCalibrationSession : IMicCalibrationSession, IDisposable
{
    private sealed record FinishRequest(string Device, string Name);

    private readonly IReadingEngine engines;
    private readonly IMicCalibrationStore store;
    private readonly IInputDeviceChoice devices;
    private readonly TimeProvider clock;
    private readonly Action<Action> post;
    private readonly Lock _gate = new();
    /// <summary>
    /// Finish requests in call order; results settle them first in, first out, and the lock is
    /// needed because results arrive on the engine's event path.
    /// </summary>
    private readonly LinkedList<FinishRequest> _pending = new();
    private RALVALIA.Engine.IEngine? _engine;
    private bool _active;
    private bool _disposed;

    public EngineMicCalibrationSession(
        IReadingEngine engines,
        IMicCalibrationStore store,
        IInputDeviceChoice devices,
        TimeProvider clock,
        Action<Action> post)
    {
        this.engines = engines;
        this.store = store;
        this.devices = devices;
        this.clock = clock;
        this.post = post;
    }

    public void Start()
    {
        if (_disposed) return;
        // Start does nothing until the engine task has succeeded, so GetResult below neither
        // blocks nor throws; an engine without calibration support is skipped as well.
        if (!engines.Engine.IsCompletedSuccessfully) return;
        var engine = engines.Engine.GetAwaiter().GetResult();
        if (engine is not RALVALIA.Engine.ICalibrationEngine calibration) return;
        // The handler moves only when the engine instance changes, so repeated starts never attach
        // it twice.
        if (!ReferenceEquals(_engine, engine))
        {
            if (_engine is not null) _engine.EventRaised -= OnEngineEvent;
            _engine = engine;
            _engine.EventRaised += OnEngineEvent;
        }
        calibration.Calibration("start");
        _active = true;
    }

    public void Finish(string fallbackDeviceId, string fallbackDeviceName)
    {
        if (_disposed || !_active || _engine is not RALVALIA.Engine.ICalibrationEngine calibration) return;
        _active = false;
        LinkedListNode<FinishRequest> request;
        // The request is queued before the engine call so that a result raised during the call
        // already finds it.
        using (var _ = _gate.EnterScope()) request = _pending.AddLast(new FinishRequest(fallbackDeviceId, fallbackDeviceName));
        try { calibration.Calibration("finish", fallbackDeviceId, fallbackDeviceName); }
        catch
        {
            using var _ = _gate.EnterScope();
            // A request that a result has already taken has a null List, so only a still-queued
            // request is removed before rethrowing.
            if (request.List is not null) _pending.Remove(request);
            throw;
        }
    }

    public void Cancel()
    {
        if (_disposed || !_active) return;
        _active = false;
        (_engine as RALVALIA.Engine.ICalibrationEngine)?.Calibration("cancel");
    }

    // a result arrives as a calibration event or as a notice that parses as
    // one; each settles the oldest pending finish on the posted thread
    private void OnEngineEvent(RALVALIA.Engine.EngineEvent value)
    {
        RALVALIA.Engine.CalibrationResult result;
        if (value is RALVALIA.Engine.CalibrationResult direct) result = direct;
        else if (value is RALVALIA.Engine.EngineNotice notice
            && RALVALIA.Engine.CalibrationResult.TryParse(notice, out var parsed)) result = parsed;
        else return;
        FinishRequest request;
        using (var _ = _gate.EnterScope())
        {
            if (_disposed || _pending.First is not { } first) return;
            request = first.Value;
            _pending.RemoveFirst();
        }
        post(() =>
        {
            if (_disposed) return;
            // When the device choice has no name for an id, the name passed to Finish is used, but
            // only for the device id passed with it.
            var stored = MicCalibration.ProfileOf(result, request.Device, id => devices.NameOf(id) ?? (id == request.Device ? request.Name : null), clock.GetUtcNow());
            if (stored is not null) store.Store(stored.Value.Profile, stored.Value.Id);
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Cancel runs before the flag is set, because Cancel returns early once disposed.
        Cancel();
        _disposed = true;
        if (_engine is not null) _engine.EventRaised -= OnEngineEvent;
        using (var _ = _gate.EnterScope()) _pending.Clear();
    }
}
