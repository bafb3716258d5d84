using RALVALIA.Core.Session;

namespace RALVALIA.Presentation;

/// <summary>
/// The offer to resume a talk that closed early: whether it is up, what its two answers do, and
/// the position Continue staged for the next start of that script.
/// </summary>
public sealed class TalkResumeOfferState
{
    private Action? _continueTalk;
    private Action? _startOver;
    private TalkMarkerRecord? _pending;
    private TalkMarkerRecord? _taken;

    /// <summary>Raised when the offer appears or goes.</summary>
    public event Action? Changed;

    public bool IsPresented { get; private set; }

    /// <summary>Whether the licence let "Continue Where You Left Off" be offered.</summary>
    public bool CanContinue { get; private set; }

    /// <summary>A staged position that no start has taken yet.</summary>
    public bool HoldsUntouchedStagedRecord => _pending is not null;

    public void Present(Guid scriptId, bool canContinue, Action continueTalk, Action startOver)
    {
        CanContinue = canContinue;
        _continueTalk = continueTalk;
        _startOver = startOver;
        IsPresented = true;
        Changed?.Invoke();
    }

    /// <summary>The offer goes before its answer runs.</summary>
    public void ContinueTalk()
    {
        if (IsPresented && CanContinue) Answer(_continueTalk);
    }

    public void StartOver()
    {
        if (IsPresented) Answer(_startOver);
    }

    /// <summary>A genuine start supersedes the offer; a staged position stays.</summary>
    public void Dismiss()
    {
        if (!IsPresented) return;
        IsPresented = false;
        _continueTalk = _startOver = null;
        Changed?.Invoke();
    }

    public void SetPendingResume(TalkMarkerRecord? previous)
    {
        _pending = previous;
        _taken = null;
    }

    /// <summary>The staged position when it belongs to this script; it is held until settled or restored.</summary>
    public TalkMarkerRecord? TakePendingResume(Guid scriptId)
    {
        if (_pending is null || _pending.ScriptId != scriptId) return null;
        (_taken, _pending) = (_pending, null);
        return _taken;
    }

    /// <summary>A start that failed puts the taken position back.</summary>
    public void RestoreTakenResume()
    {
        if (_taken is null) return;
        (_pending, _taken) = (_taken, null);
    }

    /// <summary>A confirmed start uses the position up.</summary>
    public void SettleTakenResume() => _taken = null;

    /// <summary>A talk that closed forgets any position.</summary>
    public void ClearForStop() => _pending = _taken = null;

    private void Answer(Action? answer)
    {
        Dismiss();
        answer?.Invoke();
    }
}
