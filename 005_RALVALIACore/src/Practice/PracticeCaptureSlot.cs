namespace RALVALIA.Core.Practice;

// The one slot that holds the live practice capture; replacing or
// clearing the holder disposes the one it held.
public sealed class PracticeCaptureSlot<TCapture>
    where TCapture : class, IDisposable
{
    // True while a capture is held.
    public bool IsHolding => _current is not null;

    // Hold `capture` as the one live handle. Holding the same
    // instance again is a no-op; a different one replaces the
    // holder, disposing the displaced handle.
    public void Hold(TCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);
        if (ReferenceEquals(_current, capture))
        {
            return;
        }
        // The new capture is stored before the old one is disposed, so a throwing Dispose still
        // leaves the new handle held.
        var displaced = _current;
        _current = capture;
        displaced?.Dispose();
    }

    // Drop and dispose the holder.
    public void Clear()
    {
        // The slot is emptied before disposing, so it never points at a disposed capture even if
        // Dispose throws.
        var current = _current;
        _current = null;
        current?.Dispose();
    }

    // Clears ONLY when `failed` is still the holder, so a later hold
    // is never released by an earlier failure. Returns true when
    // this call cleared it.
    public bool ReleaseFailed(TCapture failed)
    {
        if (!ReferenceEquals(_current, failed))
        {
            return false;
        }
        Clear();
        return true;
    }

    private TCapture? _current;
}
