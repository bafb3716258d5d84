using RALVALIA.Core;
using RALVALIA.Engine;

namespace RALVALIA.Presentation;

/// <summary>
/// FF-0532 and FF-0179: sleep, lock, and disconnect suspend a Reading.
///
/// Sleep: suspend at a sleep, and at a wake resume only after a settle and only if the
/// transport is still paused on the generation recorded at the sleep pause.
///
/// Lock and disconnect: the reading is paused, and on return the presenter resumes it by hand.
/// </summary>
public sealed class TalkGuards : IDisposable
{
    /// <summary>FF-0532: after a wake the resume waits this long.</summary>
    public static readonly TimeSpan WakeSettle = TimeSpan.FromSeconds(1.5);

    private const uint WtsConsoleConnect = 0x1;
    private const uint WtsConsoleDisconnect = 0x2;
    private const uint WtsRemoteConnect = 0x3;
    private const uint WtsRemoteDisconnect = 0x4;
    private const uint WtsSessionLock = 0x7;
    private const uint WtsSessionUnlock = 0x8;

    private readonly ITalkTransport _transport;
    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;
    private readonly Action<string>? _log;
    private bool _pausedForSleep;
    private bool _pausedForSessionSwitch;
    private int _generationAtSleepPause;
    private bool _locked;
    private bool _disconnected;
    private ITimer? _wakeTimer;

    public TalkGuards(ITalkTransport transport, TimeProvider clock, Action<Action> post, Action<string>? log = null)
    {
        _transport = transport;
        _clock = clock;
        _post = post;
        _log = log;
    }

    /// <summary>FF-0532: suspended by sleep, the session may resume only while still paused
    /// and on the same transport generation.</summary>
    public static bool WakeResumeAllowed(TalkStage stage, int generation, int atSleepPause) =>
        stage == TalkStage.Paused && generation == atSleepPause;

    /// <summary>Only a reading is put to sleep.</summary>
    public static bool PausesForSleep(TalkStage stage) => stage == TalkStage.Reading;

    public static bool IsOpening(TalkStage stage) => stage == TalkStage.Opening;

    public bool PausedForSleep => _pausedForSleep;

    public bool PausedForSessionSwitch => _pausedForSessionSwitch;

    public void OnSuspend() => PauseForSystemSleep(TalkPauseCause.Sleep);

    /// <summary>FF-0532: only the device resume wakes the read; while locked or disconnected
    /// the presenter resumes by hand.</summary>
    public void OnResumeAutomatic()
    {
        // A wake while locked does not start the settle timer; it clears the sleep flag so nothing
        // resumes on its own.
        if (_locked)
        {
            AwaitPresenterAfterSessionReturn();
            return;
        }

        // While disconnected the sleep flag stays set, so a later connect still clears it through
        // AwaitPresenterAfterSessionReturn.
        if (_disconnected)
        {
            return;
        }

        ResumeAfterSystemWake();
    }

    /// <summary>The lock, unlock, connect, and disconnect WTS session-change codes.</summary>
    public void OnWtsSessionChange(uint code)
    {
        switch (code)
        {
            case WtsSessionLock:
                OnSessionAway(SessionAway.Lock);
                break;
            case WtsConsoleDisconnect:
            case WtsRemoteDisconnect:
                OnSessionAway(SessionAway.Disconnect);
                break;
            case WtsSessionUnlock:
                OnSessionReturn(SessionReturn.Unlock);
                break;
            case WtsConsoleConnect:
            case WtsRemoteConnect:
                OnSessionReturn(SessionReturn.Connect);
                break;
        }
    }

    /// <summary>Split from the WTS events so the rule is testable without one.</summary>
    public void OnSessionAway(SessionAway away)
    {
        if (away == SessionAway.Lock)
        {
            _locked = true;
            // A lock during the opening cancels it, and then no sleep pause is recorded.
            if (CancelOpeningWhileAway())
            {
                return;
            }
            // A lock reuses the sleep path with the Session cause, so a wake that arrives while
            // locked finds _pausedForSleep and hands over to the presenter.
            PauseForSystemSleep(TalkPauseCause.Session);
            return;
        }

        // A disconnect sets its flag before the stage check, so a wake that comes later is ignored
        // even if nothing was paused.
        _disconnected = true;
        PauseForSessionSwitch();
    }

    public void OnSessionReturn(SessionReturn kind)
    {
        if (kind == SessionReturn.Unlock)
        {
            _locked = false;
        }
        else
        {
            _disconnected = false;
        }
        AwaitPresenterAfterSessionReturn();
    }

    /// <summary>Only a reading is paused; the generation is recorded after the pause.</summary>
    private void PauseForSystemSleep(TalkPauseCause cause)
    {
        if (!PausesForSleep(_transport.Stage))
        {
            return;
        }
        _pausedForSleep = true;
        _log?.Invoke("FF-0532 pause_for_sleep");
        _transport.Pause(cause);
        // The generation is read after Pause, because the pause itself may advance it; a wake
        // resume then matches only this exact pause.
        _generationAtSleepPause = _transport.TransportGeneration;
    }

    private void PauseForSessionSwitch()
    {
        if (CancelOpeningWhileAway())
        {
            return;
        }
        if (_transport.Stage != TalkStage.Reading)
        {
            return;
        }
        _pausedForSessionSwitch = true;
        _log?.Invoke("FF-0179 pause_for_session_switch");
        _transport.Pause(TalkPauseCause.Session);
    }

    /// <summary>A lock or disconnect during the opening cancels the opening rather than pausing it.</summary>
    private bool CancelOpeningWhileAway()
    {
        if (!IsOpening(_transport.Stage))
        {
            return false;
        }
        _log?.Invoke("FF-0179 cancel_opening_while_away");
        _transport.CancelOpening();
        return true;
    }

    /// <summary>FF-0532: a wake after a sleep pause resumes once the settle has passed.</summary>
    private void ResumeAfterSystemWake()
    {
        if (!_pausedForSleep)
        {
            return;
        }
        // The flag is cleared when the timer is armed, so a second wake inside the settle does not
        // arm another timer.
        _pausedForSleep = false;
        // Copied into a local so the timer compares with the generation at the sleep pause, even
        // if a later pause overwrites the field.
        int atSleepPause = _generationAtSleepPause;
        _wakeTimer?.Dispose();
        _wakeTimer = _clock.CreateTimer(_ => _post(() => ResumeAfterSettle(atSleepPause)), null,
            WakeSettle, Timeout.InfiniteTimeSpan);
    }

    /// <summary>The settle rechecks at fire time: a hand pause, a new generation, or a lock
    /// or disconnect during the interval keeps the session as it is.</summary>
    private void ResumeAfterSettle(int atSleepPause)
    {
        if (!WakeResumeAllowed(_transport.Stage, _transport.TransportGeneration, atSleepPause))
        {
            return;
        }
        // A lock or disconnect that starts during the settle keeps the pause; the timer is not
        // always disposed in that case.
        if (_locked || _disconnected)
        {
            return;
        }
        _log?.Invoke("FF-0532 resume_after_wake");
        _transport.Resume(TalkResumeCause.Wake);
    }

    /// <summary>FF-0179: on return the environment flags clear and the presenter resumes by hand.</summary>
    private void AwaitPresenterAfterSessionReturn()
    {
        if (!_pausedForSleep && !_pausedForSessionSwitch)
        {
            return;
        }
        _pausedForSleep = false;
        _pausedForSessionSwitch = false;
        // A settle timer still pending is disposed, so a return inside the 1.5 s window never
        // resumes on its own.
        _wakeTimer?.Dispose();
        _wakeTimer = null;
        _log?.Invoke("FF-0179 awaits_presenter");
    }

    public void Dispose()
    {
        _wakeTimer?.Dispose();
        _wakeTimer = null;
    }
}
