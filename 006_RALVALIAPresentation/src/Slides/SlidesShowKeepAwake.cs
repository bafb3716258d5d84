namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Holds the platform keep awake request for presenting and for recording, which can run from idle.
/// Playback observes the same recorder as a live show, so the one check covers every screen.
/// </summary>
public sealed class SlidesShowKeepAwake : IDisposable
{
    private readonly Action _begin;
    private readonly Action _end;
    private readonly bool _enabled;
    private bool _holding;
    private bool _disposed;

    public SlidesShowKeepAwake(Action begin, Action end, bool enabled = true)
    {
        _begin = begin;
        _end = end;
        _enabled = enabled;
    }

    /// <summary>
    /// Begin and end are called only on state change, so repeated updates never stack or
    /// double-release the request.
    /// </summary>
    public void Update(bool holds)
    {
        if (_disposed) return;
        if (holds)
        {
            // When disabled, holding is never recorded, so a later release does not call end.
            if (!_enabled || _holding) return;
            _begin();
            _holding = true;
        }
        else if (_holding)
        {
            _holding = false;
            _end();
        }
    }

    /// <summary>
    /// Recording phases hold even when not presenting, since recording can run from idle.
    /// </summary>
    public static bool Holds(bool presenting, RecordPhaseKind recordPhase, bool recording) =>
        presenting || recording
        || recordPhase is RecordPhaseKind.Counting or RecordPhaseKind.Recording
            or RecordPhaseKind.Finishing or RecordPhaseKind.Paused;

    public void Dispose()
    {
        if (_disposed) return;
        // The request is released before disposal is marked, because Update does nothing once
        // disposed.
        try { Update(false); }
        finally { _disposed = true; }
    }
}
