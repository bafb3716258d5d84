using System;
using System.IO;

namespace RALVALIA.Presentation;

/// <summary>
/// Saves when Windows asks whether the session may end, and again when it does end. A save that fails on
/// the way out is let go.
/// </summary>
public sealed class SessionEndGuard
{
    private readonly Action _save;
    private readonly Func<bool>? _canEnd;

    public SessionEndGuard(Action save, Func<bool>? canEnd = null)
    {
        _save = save;
        _canEnd = canEnd;
    }

    public bool QueryEndSession()
    {
        // Save runs before the answer, so the settings are written even when the session end is
        // refused.
        Save();
        // With no callback the session may always end.
        return _canEnd?.Invoke() ?? true;
    }

    public void EndSession(bool ending)
    {
        // A cancelled end was already saved by the query, so only a real end saves again.
        if (ending) Save();
    }

    private void Save()
    {
        try
        {
            // Only IO, access and invalid-operation failures are swallowed; any other exception
            // still propagates.
            _save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }
}
