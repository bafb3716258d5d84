#nullable enable

using RALVALIA.Core.Prompter;

namespace RALVALIA.Core.Pace;

/// <summary>
/// Follows the talk phases of one script, keeps the target the reading is graded against, and publishes the pace cue the
/// overlay shows.
/// </summary>
public sealed class PaceController
{
    /// <summary>How long a cue stays shown, in seconds of the caller's clock.</summary>
    public const double CueVisibleSeconds = 6;

    private readonly PaceDoneTarget _done = new();

    private PaceBandCoach? _coach;

    /// <summary>When the reading began; <c>null</c> until it has begun, and again once it has ended.</summary>
    private double? _startedAt;

    private Guid? _scriptId;
    private double _cueVisibleUntil;
    private bool _targetIsFrozen;

    /// <summary>The time of the last look; a look at an earlier time withdraws the cue.</summary>
    private double? _lastStepAt;

    private TalkPhase _phase;
    private bool _dirty;

    public PaceController(PaceTargetStore store) => Store = store;

    /// <summary>The store the target of each script is read from.</summary>
    public PaceTargetStore Store { get; }

    /// <summary>What the overlay prints; <c>null</c> when there is nothing to say.</summary>
    public PaceBandCue? Cue { get; private set; }

    /// <summary>Whether the target is locked for a running reading.</summary>
    public bool IsTargetLocked { get; private set; }

    /// <summary>Whether there is a target to grade the reading against at all.</summary>
    public bool HasTarget { get; private set; }

    /// <summary>The requested duration of the active reading, in seconds.</summary>
    public double? TargetSeconds => _coach?.Target;

    public TalkPhase Phase => _phase;

    /// <summary>The target locked for the current run.</summary>
    public double? DoneTargetSeconds => _done.TargetSeconds;

    public event Action? Changed;

    public void Prepare(Guid scriptId)
    {
        _scriptId = scriptId;
        // The coach here is provisional; it is replaced when the target is frozen.
        SetCoach(Store.Target(scriptId) is { } target ? new PaceBandCoach(target) : null);
        _startedAt = null;
        SetCue(null);
        _cueVisibleUntil = 0;
        _targetIsFrozen = false;
        _lastStepAt = null;
        Flush();
    }

    public void PhaseChanged(TalkPhase phase, double now)
    {
        if (phase == _phase)
        {
            return;
        }

        var from = _phase;
        _phase = phase;
        switch (phase)
        {
            case TalkPhase.Idle:
            case TalkPhase.Finished:
                SetLocked(false);
                TakeEndedCore();
                break;
            case TalkPhase.VoiceTracking:
                SetLocked(true);
                TakeStartedCore(now);
                break;
            case TalkPhase.Paused:
                // A pause keeps the target but withdraws the cue.
                SetLocked(true);
                FreezeTargetIfNeeded();
                ClearCue();
                break;
            case TalkPhase.Countdown:
            case TalkPhase.Preparing:
            case TalkPhase.Scrolling:
                SetLocked(true);
                FreezeTargetIfNeeded();
                break;
        }

        // The target is read through a callback so PaceDoneTarget sees the coach as this switch
        // left it.
        _done.PhaseChanged(from, phase, () => TargetSeconds);
        Flush();
    }

    /// <summary>A fresh reading begins.</summary>
    public void TakeStarted(double now)
    {
        TakeStartedCore(now);
        Flush();
    }

    /// <summary>A reading has ended — finished, stopped, or dismissed — and its target is dropped.</summary>
    public void TakeEnded()
    {
        TakeEndedCore();
        Flush();
    }

    /// <summary>
    /// One look at the reading at <paramref name="now"/>, with both band marks' remaining seconds. A look before the reading
    /// began, before the last look, or with an unusable band withdraws the cue. A new cue is shown for
    /// <see cref="CueVisibleSeconds"/>; one that has been shown that long clears once no new cue replaces it.
    /// </summary>
    public void Step(double now, double? p50Remaining, double? p90Remaining)
    {
        // Going backwards on the caller's clock withdraws the cue but keeps the last look time, so
        // the next look must not be earlier either.
        if (_startedAt is not { } startedAt || !double.IsFinite(now) || now < startedAt || (_lastStepAt is { } lastStepAt && now < lastStepAt))
        {
            ClearCue();
            Flush();
            return;
        }

        _lastStepAt = now;
        // No point remaining is supplied here, so every agreement check below allows the cue
        // whenever its target inputs are finite.
        double? pointRemaining = null;

        if (!PaceBandCoach.IsUsableBand(now - startedAt, p50Remaining, p90Remaining) || _coach is not { } coach)
        {
            ClearCue();
            Flush();
            return;
        }

        var targetRemaining = coach.Target - (now - startedAt);

        // A cue already shown that no longer agrees with the point tier is withdrawn.
        if (Cue is { } existing && !PaceWordRateAgreement.Allows(existing, pointRemaining, targetRemaining, coach.Threshold))
        {
            ClearCue();
        }

        // The coach is stepped on a copy so that a cue refused by the agreement check leaves Last
        // unchanged and may be offered again.
        var candidate = coach.Clone();
        var next = candidate.Step(now, now - startedAt, p50Remaining, p90Remaining);
        if (next is not null)
        {
            if (PaceWordRateAgreement.Allows(next, pointRemaining, targetRemaining, coach.Threshold))
            {
                SetCue(next);
                _cueVisibleUntil = now + CueVisibleSeconds;
                // Only an accepted cue commits the copy's Last and OnTime.
                coach = candidate;
            }
            else
            {
                ClearCue();
            }
        }
        else
        {
            // Without a cue the copy is still committed, since it may have recorded OnTime.
            coach = candidate;

            // The caller's clock decides when a cue has been shown long enough.
            if (Cue is not null && now >= _cueVisibleUntil)
            {
                ClearCue();
            }
        }

        // A refused cue leaves _coach as it was.
        _coach = coach;
        Flush();
    }

    /// <summary>Starts the reading at <paramref name="now"/>; a reading already started is left as it is.</summary>
    private void TakeStartedCore(double now)
    {
        // A negative or infinite start is ignored, as is a second start, leaving the first start
        // time in place.
        if (_startedAt is not null || !double.IsFinite(now) || now < 0)
        {
            return;
        }

        // Freezing before setting the start keeps one target for the whole reading even if the
        // store changes later.
        FreezeTargetIfNeeded();
        _startedAt = now;
        ClearCue();
        _lastStepAt = null;
    }

    /// <summary>Ends the reading and drops its target.</summary>
    private void TakeEndedCore()
    {
        _startedAt = null;
        ClearCue();
        // Dropping the coach means the next run has no target until it is frozen again or Prepare
        // runs.
        SetCoach(null);
        _targetIsFrozen = false;
        _lastStepAt = null;
    }

    /// <summary>Remembers the script's target once, the first time it is needed.</summary>
    private void FreezeTargetIfNeeded()
    {
        if (_targetIsFrozen)
        {
            return;
        }

        // The freeze flag is set even when no target is found, so a target added later is not
        // picked up in this run.
        SetCoach(_scriptId is { } scriptId && Store.Target(scriptId) is { } target ? new PaceBandCoach(target) : null);
        _targetIsFrozen = true;
    }

    /// <summary>Clears the published cue without touching measurement.</summary>
    private void ClearCue()
    {
        SetCue(null);
        _cueVisibleUntil = 0;
    }

    private void SetCue(PaceBandCue? cue)
    {
        // Record equality compares values, so an identical cue raises no Changed event.
        if (Equals(Cue, cue))
        {
            return;
        }

        Cue = cue;
        _dirty = true;
    }

    private void SetLocked(bool locked)
    {
        if (IsTargetLocked == locked)
        {
            return;
        }

        IsTargetLocked = locked;
        _dirty = true;
    }

    /// <summary>Replaces the target-backed coaching state.</summary>
    private void SetCoach(PaceBandCoach? coach)
    {
        _coach = coach;
        var hasTarget = coach is not null;
        if (HasTarget == hasTarget)
        {
            return;
        }

        HasTarget = hasTarget;
        _dirty = true;
    }

    private void Flush()
    {
        if (!_dirty)
        {
            return;
        }

        // The flag is cleared before invoking so that a handler calling back in sees a clean
        // state.
        _dirty = false;
        Changed?.Invoke();
    }
}
