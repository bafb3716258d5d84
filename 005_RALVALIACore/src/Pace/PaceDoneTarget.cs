using RALVALIA.Core.Prompter;

namespace RALVALIA.Core.Pace;

/// <summary>
/// Owns which target the pace readout holds for the current run. Leaving a rest phase releases it; entering voice
/// tracking other than from a pause takes the current target.
/// </summary>
public sealed class PaceDoneTarget
{
    /// <summary>The target locked for the current run.</summary>
    public double? TargetSeconds { get; private set; }

    /// <summary>A reading has begun: release any previously locked target.</summary>
    public void TakeBegan() => TargetSeconds = null;

    /// <summary>A reading has moved into its timed run: take <paramref name="targetSeconds"/> as this run's target.</summary>
    public void ReadingBegan(double? targetSeconds) => TargetSeconds = targetSeconds;

    /// <summary>Applies one talk-phase transition to this target's lifecycle.</summary>
    public void PhaseChanged(TalkPhase from, TalkPhase to, Func<double?> targetSeconds)
    {
        var was = TalkClock.IsRest(from);
        // The run's target is released only when these phases are entered from a rest phase.
        if (to is TalkPhase.Countdown or TalkPhase.Preparing)
        {
            if (was) TakeBegan();
        }
        else if (to == TalkPhase.VoiceTracking && was)
        {
            TakeBegan();
        }

        // Resuming from a pause keeps the target taken earlier; any other way into voice tracking
        // takes the current one, even after releasing it just above.
        if (to == TalkPhase.VoiceTracking && from != TalkPhase.Paused)
        {
            ReadingBegan(targetSeconds());
        }
    }
}
