using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>The host's KEEP-TALK reference (REQ-NAV-013): follows the recognizer's recovery reports and
/// presses pause/resume on the host. The dispatcher reads its public properties after <see cref="Changed"/>.</summary>
public sealed partial class KeepTalkPresser : IDisposable
{
    private readonly IKeepTalkHost _host;
    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;
    private readonly Lock _settleGate = new();
    private ITimer? _poll;
    private KeepTalkSettle? _settle;
    private long _recoveryToken, _settleGeneration;
    private int _probing;

    internal KeepTalkPresser(IKeepTalkHost host, TimeProvider clock, Action<Action> post)
    {
        _host = host; _clock = clock; _post = post;
    }

    public KeepTalkRecovery State { get; private set; }
    public KeepTalkCause? Cause { get; private set; }
    public bool IsRecovering => State == KeepTalkRecovery.Recovering;

    /// <summary>Set with <see cref="State"/> == <see cref="KeepTalkRecovery.Held"/> — the cause
    /// that stopped being retried, and the reason the recognizer's state named.</summary>
    public KeepTalkCause? HoldCause { get; private set; }
    public string? HoldReason { get; private set; }

    /// <summary>Raised after every state change.</summary>
    public event Action? Changed;

    public static KeepTalkCause? ParseCause(string name) => name switch
    {
        "audioInputSilent" => KeepTalkCause.AudioInputSilent,
        "engineStopped" => KeepTalkCause.EngineStopped,
        "formatChanged" => KeepTalkCause.FormatChanged,
        "recognizerFailed" => KeepTalkCause.RecognizerFailed,
        "recognizerHung" => KeepTalkCause.RecognizerHung,
        "recognizerSilent" => KeepTalkCause.RecognizerSilent,
        "systemWake" => KeepTalkCause.SystemWake,
        _ => null
    };

    public void OnPauseResume(KeepTalkPauseResume e)
    {
        CancelSettle();
        _recoveryToken = e.Token;
        Cause = ParseCause(e.Cause);
        HoldCause = null; HoldReason = null;
        State = KeepTalkRecovery.Recovering;
        Changed?.Invoke();
        // Outside reading the state is still recorded, but nothing is pressed.
        if (_host.Phase != ReadingPhase.Reading) return;
        // A device change waits for the input shape to settle before pausing and resuming;
        // any other cause presses at once.
        if (e.Settle) StartSettle(e.Token);
        else Press();
    }

    /// <summary>Recovery stops: push Pause once. Nothing more happens before a real resume
    /// (REQ-RVW-023(d), REQ-NAV-013).</summary>
    public void OnHold(KeepTalkHold e)
    {
        // Any pending settle belongs to the previous recovery and must not press anymore.
        CancelSettle();
        // Advancing the token makes a settle finish posted for the earlier recovery fail its token
        // check.
        _recoveryToken++;
        Cause = ParseCause(e.Cause);
        HoldCause = Cause; HoldReason = e.Reason; State = KeepTalkRecovery.Held;
        Changed?.Invoke();
        if (_host.Phase == ReadingPhase.Reading) _host.PressPause();
    }

    /// <summary>A recovery progress report from the recognizer.</summary>
    public void OnProgress(KeepTalkProgress e)
    {
        // Any report that ends recovering drops a settle window that is still open.
        if (e.State != KeepTalkRecovery.Recovering) CancelSettle();
        State = e.State;
        if (e.Cause is not null) Cause = ParseCause(e.Cause);
        if (e.State is KeepTalkRecovery.Idle or KeepTalkRecovery.Degraded) { HoldCause = null; HoldReason = null; }
        else if (e.State == KeepTalkRecovery.Held) HoldCause = Cause;
        Changed?.Invoke();
    }

    /// <summary>The user asked for playback themselves: a later hand-off is a fresh outage, and it names
    /// its own cause.</summary>
    public void NoteUserResume()
    {
        CancelSettle();
        // Only a hold is undone by a user resume.
        if (State == KeepTalkRecovery.Held || HoldCause is not null) Reset();
    }

    /// <summary>Back to no recovery: the settle window, the cause and any hold are dropped.</summary>
    public void Reset()
    {
        CancelSettle();
        State = KeepTalkRecovery.Idle;
        Cause = null;
        HoldCause = null; HoldReason = null;
        Changed?.Invoke();
    }

    public void Dispose() => CancelSettle();

    /// <summary>
    /// Pause then resume restarts capture as a single pass.
    /// </summary>
    private void Press() { _host.PressPause(); _host.PressResume(); }

    private void StartSettle(long token)
    {
        // Without a shape probe there is nothing to wait on, so the press happens at once.
        if (!_host.CanProbeShape)
        {
            Press();
            return;
        }
        var generation = Interlocked.Increment(ref _settleGeneration);
        lock (_settleGate) _settle = new(Seconds(_clock.GetTimestamp()));
        // The first poll fires at once, and later polls follow every 50 ms.
        _poll = _clock.CreateTimer(_ => Poll(token, generation), null,
            TimeSpan.Zero, TimeSpan.FromSeconds(KeepTalkSettle.PollSeconds));
    }

    private void Poll(long token, long generation)
    {
        // Exactly one invocation may read the OS and marshal its decision; overlapping ticks
        // would otherwise double a pause/resume pass.
        if (Interlocked.CompareExchange(ref _probing, 1, 0) != 0) return;
        try
        {
            // A tick left over from a cancelled settle stops here before touching the OS.
            if (Volatile.Read(in _settleGeneration) != generation) return;
            var shape = _host.ProbeShape();
            var now = Seconds(_clock.GetTimestamp());
            KeepTalkSettle.Decision decision;
            lock (_settleGate)
            {
                if (_settle is null) return;
                decision = _settle.Note(shape, now);
            }
            if (decision == KeepTalkSettle.Decision.Wait) return;
            // The decision is carried out on the owner's thread, and Finish checks the generation
            // again there.
            _post(() => Finish(token, generation, decision, shape));
        }
        finally
        {
            Volatile.Write(ref _probing, 0);
        }
    }

    private void Finish(long token, long generation, KeepTalkSettle.Decision decision, MicShape? shape)
    {
        // The host state may have moved between the poll and the posted call, so every condition
        // is checked again.
        if (Volatile.Read(in _settleGeneration) != generation || token != _recoveryToken || !IsRecovering
            || _host.Phase != ReadingPhase.Reading)
            return;
        CancelSettle();
        if (shape is null)
        {
            // A device that is still gone when the window closes is reported as a stopped capture.
            _host.ReportCaptureStopped(new CaptureStop(CaptureStopCause.EndpointFault,
                "device_gone_during_settle", false));
            _host.PressPause();
            return;
        }
        Press();
    }

    private void CancelSettle()
    {
        // Bumping the generation first means a tick already running sees itself as stale.
        Interlocked.Increment(ref _settleGeneration);
        _poll?.Dispose(); _poll = null;
        lock (_settleGate) _settle = null;
    }

    private double Seconds(long timestamp) => timestamp / (double)_clock.TimestampFrequency;
}
