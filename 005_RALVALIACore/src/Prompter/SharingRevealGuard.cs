namespace RALVALIA.Core.Prompter;

/// <summary>
/// Revealing the hidden script to capture needs a confirming second request close behind
/// the first, so a single stray click cannot lay the script out with its real text.
/// Hiding it again is granted at once; Reset retracts an unanswered ask.
/// </summary>
public sealed class SharingRevealGuard
{
    public static readonly TimeSpan ConfirmationWindow = TimeSpan.FromSeconds(4);

    private TimeSpan? _askedAt;

    public bool Request(bool hidden, TimeSpan now)
    {
        // Hiding always succeeds; revealing succeeds only for a second ask within 4 s, and a clock
        // that went backwards never confirms.
        if (!hidden || (_askedAt is { } askedAt && now >= askedAt && now - askedAt < ConfirmationWindow))
        {
            Reset();
            return true;
        }

        // A late or first ask restarts the window rather than confirming.
        _askedAt = now;
        return false;
    }

    public void Reset()
    {
        _askedAt = null;
    }
}
