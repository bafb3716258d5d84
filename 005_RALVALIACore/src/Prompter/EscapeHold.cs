using RALVALIA.Core.Reading;
namespace RALVALIA.Core.Prompter;
/// <summary>Decides whether holding Escape long enough stops reading.</summary>
/// <remarks>Possession follows presses started while reading or waiting. The hold is anchored at KeyDown and measured by the monotonic clock at each Tick or KeyDown.</remarks>
public sealed partial class EscapeHold
{
    public static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(0.8);
    public static readonly TimeSpan HintDuration = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1d / 30);
    private readonly Func<bool> _escapeIsDown;
    private readonly TimeProvider _clock;
    private long? _heldSince;
    private bool _stopped;
    public EscapeHold(Func<bool> escapeIsDown, TimeProvider? clock = null) { _escapeIsDown = escapeIsDown; _clock = clock ?? TimeProvider.System; }
    public bool PressOwned { get; private set; }
    /// <summary>Whether a hold is anchored and not yet released.</summary>
    public bool IsHolding => _heldSince is not null;
    public static bool HoldsIn(ReadingPhase phase) => phase is ReadingPhase.Reading or ReadingPhase.Starting;
    /// <summary>Handles a KeyDown of Escape. Auto-repeat advances an existing hold.</summary>
    public bool KeyDown(bool isRepeat, bool holdPhase, out EscapeHoldAction action)
    {
        action = EscapeHoldAction.None;
        // A repeat of a press owned from the hold phase is still consumed after that phase ends,
        // so it does not leak to other handlers.
        if (isRepeat && PressOwned && !holdPhase) { return true; }
        if (!holdPhase) { PressOwned = false; return false; }
        PressOwned = true;
        // Only the first KeyDown anchors the hold; repeats keep the original start time.
        if (_heldSince is null) { _heldSince = _clock.GetTimestamp(); _stopped = false; }
        action = Elapsed();
        return true;
    }
    /// <summary>Handles release or focus loss for a press this control owns.</summary>
    public bool KeyUp(out EscapeHoldAction action)
    {
        action = EscapeHoldAction.None;
        // Also handles a hold whose ownership was cleared, so its timer is still reset.
        if (!PressOwned && !IsHolding) { return false; }
        PressOwned = false;
        action = Release();
        return true;
    }
    /// <summary>Advances a held press. Leaving the hold phase ends the hold; Escape no longer down lets go.</summary>
    public EscapeHoldAction Tick(bool holdPhase)
    {
        if (!IsHolding) { return EscapeHoldAction.None; }
        if (!holdPhase) { Reset(); return EscapeHoldAction.None; }
        // Catches a release that sent no KeyUp, for example after focus loss.
        if (!_escapeIsDown()) { PressOwned = false; return Release(); }
        return Elapsed();
    }
    /// <summary>Clears the hold and the press ownership.</summary>
    public void Cancel()
    {
        Reset();
        PressOwned = false;
    }
    private EscapeHoldAction Elapsed()
    {
        // Stop is returned only once per hold, even though Tick keeps running until release.
        if (_heldSince is not { } heldSince || _stopped) { return EscapeHoldAction.None; }
        if (_clock.GetElapsedTime(heldSince) < HoldDuration) { return EscapeHoldAction.None; }
        _stopped = true;
        return EscapeHoldAction.Stop;
    }
    private EscapeHoldAction Release()
    {
        // Letting go before Stop fired shows the hint; letting go after Stop shows nothing.
        var wasHolding = _heldSince is not null && !_stopped;
        Reset();
        return wasHolding ? EscapeHoldAction.ShowHint : EscapeHoldAction.None;
    }
    private void Reset() { _heldSince = null; _stopped = false; }
}
