namespace RALVALIA.Core.Reading;

/// <summary>
/// What the tier watchdog chooses. A verdict, not an action — the caller that owns
/// the talk decides what this means.
/// </summary>
public enum TierWatchdogAction
{
    /// <summary>
    /// Carry on; nothing changes between answers.
    /// </summary>
    None,

    /// <summary>
    /// The computer cannot keep up: the next talk should start on the light model
    /// rather than visibly step down mid-talk.
    /// </summary>
    PreferLightNextTalk,

    /// <summary>
    /// The computer cannot keep up: step down.
    /// </summary>
    StepDown
}

/// <summary>
/// Lets a talk react when the computer slows down on its own, rather than only when an
/// answer fails outright.
/// </summary>
/// <remarks>
/// Only acts on the Standard model.
/// </remarks>
public sealed class TierWatchdog
{
    /// <summary>
    /// How many seconds behind the real page an answer may land before that is behind.
    /// </summary>
    public const double BehindSeconds = 1.5;

    /// <summary>
    /// The number of consecutive answers that must land behind before something is
    /// chosen — never on a single one.
    /// </summary>
    public const int BehindBeats = 4;

    /// <summary>
    /// How much smaller the lag has to get before it counts as falling at all.
    /// </summary>
    public const double FallingSlack = 0.1;

    /// <summary>
    /// Counts consecutive finite lags above BehindSeconds that were not falling; any other finite
    /// lag sets it back to zero.
    /// </summary>
    private int _beatsOver;
    private double? _lastLag;
    private double _lastDropped;
    private bool _acted;

    /// <summary>
    /// Whether the light model is present. Decides what the action <i>is</i>.
    /// </summary>
    public bool LightModelPresent { get; set; }

    /// <summary>
    /// Whether this has already chosen, so that it is said exactly once.
    /// </summary>
    public bool Acted => _acted;

    /// <summary>
    /// False on the Accurate model, where nothing this class notices should change the
    /// talk. Defaults to true.
    /// </summary>
    public bool OnStandardModel { get; set; } = true;

    /// <summary>
    /// Starts over for a new talk, clearing the counts and the latch.
    /// </summary>
    public void Reset()
    {
        _beatsOver = 0;
        _lastLag = null;
        _lastDropped = 0;
        _acted = false;
    }

    /// <summary>
    /// Record one finished answer and say whether it has become necessary to act.
    /// </summary>
    /// <param name="lagSeconds">
    /// How far behind its page the last answer landed, or null before the first one.
    /// </param>
    /// <param name="droppedSeconds">
    /// How many seconds of photographed page went unanswered in total, or null before
    /// any pass has failed this way.
    /// </param>
    /// <returns>
    /// <see cref="TierWatchdogAction.None"/> while the talk can carry on unchanged; the
    /// action to take the one time it cannot.
    /// </returns>
    public TierWatchdogAction Note(double? lagSeconds, double? droppedSeconds)
    {
        // A smaller dropped total than the last one means the count started over, so everything
        // for this talk is cleared, including the latch, and the watchdog may act again.
        if (droppedSeconds is { } dropped && dropped < _lastDropped)
        {
            Reset();
        }

        // Only a rise in the total counts; the same total repeated, or a null, never triggers a
        // step down by itself.
        var droppedRose = droppedSeconds is { } rose && rose > _lastDropped;
        if (droppedSeconds is { } record)
        {
            _lastDropped = record;
        }

        // NaN and infinities are refused rather than counted.
        if (lagSeconds is { } lag && double.IsFinite(lag))
        {
            // "Falling" has to beat the last reading by FallingSlack, not fall short of
            // it by one bit, so ordinary jitter does not keep the count from finishing.
            var falling = _lastLag is { } last && lag < last - FallingSlack;
            // Example: lags 2.0, 1.95, 1.9, 1.85 each fall by less than FallingSlack, so the count
            // reaches 4 and the watchdog acts; 2.0 then 1.8 resets it.
            _beatsOver = lag > BehindSeconds && !falling ? _beatsOver + 1 : 0;
            _lastLag = lag;
        }

        // The counts above are still kept while latched or off the Standard model, so turning
        // OnStandardModel back on acts on the readings already gathered.
        if (_acted || !OnStandardModel)
        {
            return TierWatchdogAction.None;
        }

        // A rise in dropped seconds acts at once; otherwise BehindBeats consecutive
        // answers far enough behind their page are needed.
        if (!droppedRose && _beatsOver < BehindBeats)
        {
            return TierWatchdogAction.None;
        }

        // Latches until Reset, so the verdict is returned exactly once per talk.
        _acted = true;

        // With the light model present the step can happen now; without it, only the next talk can
        // be steered.
        return LightModelPresent
            ? TierWatchdogAction.StepDown
            : TierWatchdogAction.PreferLightNextTalk;
    }
}
