namespace RALVALIA.Core.Settings;

/// <summary>
/// Watches the fixed double press that confirms stopping reading.
///
/// One press arms it for two seconds; a second press inside that window
/// confirms. The model only keeps the time, so it is a plain object to test
/// and to hold on the window.
/// </summary>
public sealed class StopDoublePressModel
{
    /// <summary>The fixed window, in seconds.</summary>
    public const double WindowSeconds = 2.0;

    /// <summary>
    /// Null means not armed; the time is in the same units the caller passes to Press, read as
    /// seconds.
    /// </summary>
    private double? _armedAt;

    /// <summary>
    /// A press at <paramref name="now"/>: the first arms, a press inside the
    /// window confirms. A confirmation clears the arm so a third press starts
    /// over.
    /// </summary>
    public bool Press(double now)
    {
        // The window includes its edge: armed at 10.0, a press at 12.0 confirms and at 12.01
        // rearms.
        if (_armedAt is double armed && now - armed <= WindowSeconds)
        {
            // Clearing on confirm makes a third press arm again instead of confirming a second
            // time.
            _armedAt = null;
            return true;
        }
        // A late press does not fail outright; it arms a new window from its own time.
        _armedAt = now;
        return false;
    }

    /// <summary>Whether a confirming press at <paramref name="now"/> would land.</summary>
    public bool Armed(double now) =>
        _armedAt is double armed && now - armed <= WindowSeconds;

    /// <summary>Forgets the held press.</summary>
    public void Reset() => _armedAt = null;
}
