namespace RALVALIA.Presentation.Slides;

/// Hides an element while it is captured and restores what was there before on release, so an
/// element that was already hidden stays hidden. Holding twice or releasing without a hold does
/// nothing.
public sealed class SlidesCaptureHold
{
    private readonly Func<bool> _isHidden;
    private readonly Action<bool> _setHidden;
    private bool _before;

    public SlidesCaptureHold(Func<bool> isHidden, Action<bool> setHidden)
    {
        _isHidden = isHidden ?? throw new ArgumentNullException(nameof(isHidden));
        _setHidden = setHidden ?? throw new ArgumentNullException(nameof(setHidden));
    }

    public bool IsHolding { get; private set; }

    public void Hold()
    {
        if (IsHolding)
        {
            return;
        }
        // Captured before hiding so Release restores the prior state, not just "shown".
        _before = _isHidden();
        IsHolding = true;
        _setHidden(true);
    }

    public void Release()
    {
        if (!IsHolding)
        {
            return;
        }
        // Cleared before the callback, so a re-entrant Release does nothing.
        IsHolding = false;
        _setHidden(_before);
    }
}
