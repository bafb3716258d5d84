using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// Counts the skips followed through during a take. A jump into the shown
/// band's range opens a confirming window; it counts only once the cursor then
/// advances word by word for <see cref="ConfirmingWords"/> reports, and any
/// other move cancels it.
/// </summary>
public sealed class FollowedSkipCounter
{
    /// <summary>The chained advances needed to confirm a followed skip.</summary>
    public const int ConfirmingWords = 3;

    // The shown band's range and the last one shown, kept while the band hides.
    private (int Start, int End)? _showing;
    /// <summary>
    /// Kept so that a jump reported just after the band hides can still open a window.
    /// </summary>
    private (int Start, int End)? _lastShown;
    private int? _lastCursor;
    // The confirming window's progress: null while no jump is pending.
    private int? _confirming;

    public int Count { get; private set; }

    /// <summary>
    /// A withdrawn band reports no range; a new band records its range from
    /// the chain start (or the band) through the word after the band.
    /// </summary>
    public void BandChanged(int? band, int? chainStart)
    {
        if (band is { } word)
        {
            var start = Math.Min(chainStart ?? word, word);
            _showing = (start, word + 1);
            _lastShown = _showing;
        }
        else
        {
            _showing = null;
        }
    }

    /// <summary>
    /// The cursor is on this word. True exactly when this report completed a
    /// followed skip.
    /// </summary>
    /// <param name="cursor">The cursor's current position.</param>
    public bool Committed(int cursor)
    {
        // The first report only sets the baseline and cannot count.
        if (_lastCursor is not { } last)
        {
            _lastCursor = cursor;
            return false;
        }
        // A repeated report of the same word neither advances nor cancels the window.
        if (cursor == last)
        {
            return false;
        }

        var counted = false;
        if (_confirming is { } progress)
        {
            // Only a step of exactly one word advances the window; the jump itself counts as 0.
            if (cursor == last + 1)
            {
                // A third chained advance confirms the window.
                if (progress + 1 >= ConfirmingWords)
                {
                    _confirming = null;
                    Count++;
                    counted = true;
                }
                else
                {
                    _confirming = progress + 1;
                }
                // A chained step returns here, so it can never open a new window.
                return Moved(cursor, counted);
            }

            // A leave through a gap clears the window.
            _confirming = null;
        }

        // The range includes End, the word after the band. A step of exactly one word never opens
        // a window.
        if (cursor != last + 1
            && (_showing ?? _lastShown) is { } shown && cursor >= shown.Start && cursor <= shown.End)
        {
            // Another jump into the range while a window is open restarts it at 0.
            _confirming = 0;
        }

        return Moved(cursor, counted);
    }

    /// <summary>
    /// A hold completed: the pending jump must not count across it.
    /// </summary>
    public void Held() => _confirming = null;

    /// <summary>
    /// The chained pair was disturbed: the pending jump is dropped.
    /// </summary>
    public void Undone() => _confirming = null;

    /// <summary>
    /// The session paused: the pending jump is dropped.
    /// </summary>
    public void Paused() => _confirming = null;

    /// <summary>
    /// The take ended: all bookkeeping clears and the next take counts from zero.
    /// </summary>
    public void Reset()
    {
        _showing = null;
        _lastShown = null;
        _lastCursor = null;
        _confirming = null;
        Count = 0;
    }

    /// <summary>
    /// Records the report's position and forgets the last shown range once the
    /// band is gone.
    /// </summary>
    private bool Moved(int cursor, bool confirmed)
    {
        // Once the band is gone, the last shown range survives exactly one further moved report.
        _lastCursor = cursor;
        if (_showing is null)
        {
            _lastShown = null;
        }
        return confirmed;
    }
}
