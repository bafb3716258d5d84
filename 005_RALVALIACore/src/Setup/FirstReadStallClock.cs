namespace RALVALIA.Core.Setup;

/// <summary>When a first-read take has stopped hearing, its rule in one place; the screen shows
/// it and the test suite proves it, and neither states the numbers of its own.</summary>
public static class FirstReadStallRule
{
    /// <summary>How long a take keeps listening after a lit word before it nudges.</summary>
    public const double Seconds = 6;

    /// <summary>How long the very first light may take, because reaching for the microphone and
    /// drawing breath cost more than turning a known word.</summary>
    public const double BeforeFirstLightSeconds = 12;

    /// <summary>How long after the start with never a word heard, before the calm nudge worth
    /// giving. A person who has not begun this page yet is not a stalled take.</summary>
    public const double NotHeardSeconds = 6;

    /// <summary>How much recent trustworthy mouth sound a take must show after its last light to
    /// be called listening now. An arriving packet with no voice in it is the room's noise or
    /// the mic cable, and must not keep a stuck take "Listening ..." as though it still minds a
    /// word.</summary>
    public const double SoundWindowSeconds = 0.5;

    /// <summary>How often the screen re-reads.</summary>
    public const double TickSeconds = 0.25;

    /// <summary>Whether the new lit-word set is new picture rather than an echo of the last one.
    /// An unchanged turned-word set may arrive as a new object, so reference equality cannot tell
    /// a movement from an echo and this can: any word not lit before is movement.
    /// </summary>
    public static bool Progressed(IReadOnlySet<int> previous, IReadOnlySet<int> lights)
        => lights.Any(word => !previous.Contains(word));

    /// <summary>Whether the room carried mouth sound recently enough to call this take listening
    /// now: input is arriving and a share of it was voiced. An arriving packet with no voice is
    /// steady noise or a mic cable, so it cannot keep the take "Listening ...".</summary>
    public static bool Sounding(bool arriving, double? voicedShare)
        => arriving && voicedShare is > 0;
}

/// <summary>
/// The clock the first-read screen's coaching lane and hearing line run on: every second that
/// passes here changes nothing already lit, nothing owned elsewhere, and nothing persisted, because
/// a nudge is not a correction and shifts no cursor, reveals no word, and starts nothing. It tells
/// the screen which line to say and when its one patience runs out, nothing more.
/// </summary>
/// <remarks>
/// The owning screen remains the only heartbeat: it drives
/// <see cref="Tick(double, bool)"/> on whatever cadence it already owns and reads <see cref="Hint"/>
/// back, so there is one timer in the flow and no engine call can appear here. Every input is a
/// fact other code has already decided: <see cref="Progressed"/> is the reading session's lit-word
/// set growing, and <c>sounding</c> is the share the meter already computes.
/// </remarks>
public struct FirstReadStallClock
{
    /// <summary>Whether the passage has lit at all, which ends the patience for the very first
    /// light and ends the hint outright: a known word is already turning, so nothing is asked.</summary>
    public bool Lit { get; private set; }

    /// <summary>How long this take has had mouth sound in it since it last progressed.</summary>
    public double SoundingSinceProgress { get; private set; }

    /// <summary>How long this take has run in total, which decides when silence from the start
    /// has gone on long enough to say so.</summary>
    public double Elapsed { get; private set; }

    /// <summary>Whether this take has heard a person at any point, which separates "waiting for you
    /// to say the start" from the flat room that can never hear one.</summary>
    public bool HeardSinceStart { get; private set; }

    /// <summary>Whether the clock has already said its one nudge, which ends it: a take that has
    /// asked once and gone on is one stall, not a second prompt for the same thing.</summary>
    public bool Ended { get; private set; }

    /// <summary>The lit-word set moved; the sounding time spent so far proved nothing was wrong,
    /// so it starts again.</summary>
    public void Progressed()
    {
        Lit = true;
        SoundingSinceProgress = 0;
    }

    /// <summary>One heartbeat from the screen's own timer: advances the clock by the seconds that
    /// passed and reports whether the patience has just run out.</summary>
    /// <param name="seconds">How much real time passed since the last tick; never a synthesized
    /// number, so a paused clock simply passes nothing.</param>
    /// <param name="sounding">Whether trustworthy mouth sound is in this sample, which is the only
    /// fact that counts against the take: the room has to be heard to be waited on.</param>
    public bool Tick(double seconds, bool sounding)
    {
        // After the single nudge the clock is inert. Zero or negative time, such as a paused take,
        // changes nothing.
        if (Ended || seconds <= 0) { return false; }

        Elapsed += seconds;
        if (sounding)
        {
            // Only time with mouth sound counts toward patience, so a silent room never triggers
            // the nudge. The NotHeard hint covers that case instead.
            SoundingSinceProgress += seconds;
            HeardSinceStart = true;
        }

        // Patience is 12 seconds of sounding before the first light and 6 after. For example, 24
        // ticks of 0.25 seconds with sound and no progress ends the clock once something has lit.
        var patience = Lit ? FirstReadStallRule.Seconds : FirstReadStallRule.BeforeFirstLightSeconds;
        // The 1e-9 tolerance keeps summed quarter seconds from falling just short of a whole
        // patience through floating rounding.
        if (SoundingSinceProgress + 1e-9 < patience) { return false; }

        Ended = true;
        return true;
    }

    /// <summary>What the screen's lane is allowed to say from this clock, or nothing at all when a
    /// turned word is the whole truth already.</summary>
    public readonly FirstReadHint Hint
    {
        get
        {
            // Once anything has lit, or the single nudge has been given, the lane says nothing.
            if (Lit || Ended) { return FirstReadHint.None; }

            // NotHeard appears only after 6 seconds of total time with no sound ever heard. Any
            // sound, even before the first light, keeps it at Listening.
            return HeardSinceStart || Elapsed + 1e-9 < FirstReadStallRule.NotHeardSeconds
                ? FirstReadHint.Listening
                : FirstReadHint.NotHeard;
        }
    }
}
