/*
 * Holds back an open request while a talk runs, and grants it once when the talk ends.
 */
namespace RALVALIA.Core.Readiness;
public sealed class RepairKitOpenRequests
{
    private bool _pending;
    public bool Request(bool talkRunning) => !(_pending = talkRunning);
    public bool TalkChanged(bool talkRunning) { if (talkRunning || !_pending) { return false; } _pending = false; return true; }
}
