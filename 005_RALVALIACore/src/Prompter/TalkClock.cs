namespace RALVALIA.Core.Prompter;

using System.Diagnostics;
using RALVALIA.Core.Reading;

public enum TalkPhase
{
    // The cue has nothing yet worth timing.
    Idle,
    Countdown,
    Preparing,
    Paused,
    VoiceTracking,
    Scrolling,
    Finished,
}

// What the strip says about the time, how far along it is.
public sealed class TalkClock
{
    private TalkPhase _phase;
    private bool _readyStartLoading;

    public double Banked { get; private set; }
    public double? RunningSince { get; private set; }
    public bool Started { get; private set; }
    // Whether prompter time is counting now.
    public bool IsRunning => RunningSince is not null;
    public double ScrollBanked { get; private set; }
    public double? ScrollingSince { get; private set; }
    public bool Scrolled { get; private set; }

    // Monotonic seconds from the high-resolution timer.
    public static double Uptime() =>
        Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public void PhaseChanged(TalkPhase from, TalkPhase to, double at)
    {
        // Only leaving Idle or Finished for a live phase zeroes the counts; pausing and resuming
        // keep adding to the same totals.
        if (IsRest(from) && !IsRest(to))
        {
            // Out of a rest every count returns to zero: one run's
            // measure never opens on the last run's.
            Banked = 0;
            RunningSince = null;
            Started = false;
            ScrollBanked = 0;
            ScrollingSince = null;
            Scrolled = false;
        }
        _phase = to;
        // Settle always runs after the phase is stored, because it reads _phase to decide whether
        // each clock is running.
        Settle(at);
    }

    // From the phase the clock last saw.
    public void PhaseChanged(TalkPhase to, double at) => PhaseChanged(_phase, to, at);

    public void ReadyStartLoadingChanged(bool loading, double at)
    {
        _readyStartLoading = loading;
        Settle(at);
    }

    /// <summary>
    /// A reading taken before the stored start adds nothing rather than going negative.
    /// </summary>
    public double Seconds(double at) =>
        Banked + (RunningSince is { } runningSince ? Math.Max(0, at - runningSince) : 0);

    public double? DoneElapsed(double at) => Started ? Seconds(at) : null;

    // The scrolling time, or null before the first scroll.
    public double? ScrollElapsed(double at) =>
        Scrolled
            ? ScrollBanked + (ScrollingSince is { } scrollingSince ? Math.Max(0, at - scrollingSince) : 0)
            : null;

    public static bool IsRest(TalkPhase phase) =>
        phase is TalkPhase.Idle or TalkPhase.Finished;

    private void Settle(double at)
    {
        var phase = _phase;
        // "Running" is prompter time: following the voice and no
        // longer waiting on the ready-start loading.
        var running = phase == TalkPhase.VoiceTracking && !_readyStartLoading;
        // Started stays true after the clock stops, so DoneElapsed still reports the banked time
        // once the run is Finished.
        if (running && RunningSince is null)
        {
            RunningSince = at;
            Started = true;
        }
        else if (!running && RunningSince is { } runningSince)
        {
            Banked += Math.Max(0, at - runningSince);
            RunningSince = null;
        }
        var scrolling = phase == TalkPhase.Scrolling;
        if (scrolling && ScrollingSince is null)
        {
            ScrollingSince = at;
            Scrolled = true;
        }
        else if (!scrolling && ScrollingSince is { } scrollingSince)
        {
            ScrollBanked += Math.Max(0, at - scrollingSince);
            ScrollingSince = null;
        }
    }
}

public static class TalkClockPhases
{
    // Outside the reading phases the countdown's own stage decides.
    public static TalkPhase From(ReadingPhase phase, CountdownStage countdown) =>
        phase switch
        {
            ReadingPhase.Reading => TalkPhase.VoiceTracking,
            ReadingPhase.Paused => TalkPhase.Paused,
            ReadingPhase.Ended => TalkPhase.Finished,
            ReadingPhase.Starting => TalkPhase.Preparing,
            _ => countdown switch
            {
                CountdownStage.Counting => TalkPhase.Countdown,
                CountdownStage.Preparing => TalkPhase.Preparing,
                _ => TalkPhase.Idle,
            },
        };
}

// The readout and its spoken twin.
public static class TalkClockFormat
{
    // Whole elapsed seconds, truncated.
    public static long WholeSeconds(double seconds) =>
        !double.IsFinite(seconds) || seconds <= 0
            ? 0
            : (long)Math.Min(Math.Floor(seconds), 4.611686018427388E18);

    public static string Text(double seconds)
    {
        var whole = WholeSeconds(seconds);
        var hours = whole / 3600;
        var minutes = whole % 3600 / 60;
        var secs = whole % 60;
        // 3725 s reads 1:02:05; under an hour minutes are not padded, so 65 s reads 1:05.
        return hours > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{hours}:{minutes:D2}:{secs:D2}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{minutes}:{secs:D2}");
    }

    public static string Spoken(double seconds)
    {
        var whole = WholeSeconds(seconds);
        var hours = whole / 3600;
        var minutes = whole % 3600 / 60;
        var secs = whole % 60;
        var parts = new List<string>(3);
        if (hours > 0)
        {
            parts.Add(TalkClockCopy.Hours(hours));
        }
        if (minutes > 0)
        {
            parts.Add(TalkClockCopy.Minutes(minutes));
        }
        // Zero-valued parts are dropped, but zero time still says "0 seconds"; 3605 s says "1 hour
        // 5 seconds".
        if (secs > 0 || parts.Count == 0)
        {
            parts.Add(TalkClockCopy.Seconds(secs));
        }
        return string.Join(' ', parts);
    }

    public static string FinishedLabel(double? elapsed) =>
        elapsed is { } value && double.IsFinite(value) && value >= 0
            ? TalkClockCopy.Done + " — " + Text(value)
            : "Done";
}

// When the timer wing shows, and its readout's size.
public static class TalkClockWing
{
    public const bool CustomerCountUp = true;

    public const double ReadoutFactor = 0.4;
    public const double ReadoutMinimum = 14;
    public const double ReadoutMaximum = 22;

    // The timer shows while counting up, with the ETA wing off, no
    // target armed, and a started clock that is tracking or scrolling.
    public static bool Shows(
        bool countUp,
        bool etaWingOn,
        bool targetArmed,
        TalkPhase phase,
        bool started
    ) =>
        countUp
        && !etaWingOn
        && !targetArmed
        && started
        && phase is TalkPhase.VoiceTracking or TalkPhase.Scrolling;

    /// <summary>
    /// Bad sizes fall back to the 14 px minimum; a 40 px body gives 16 px and anything from 55 px
    /// up gives 22.
    /// </summary>
    public static double ReadoutSize(double bodyFontSize) =>
        !double.IsFinite(bodyFontSize) || bodyFontSize <= 0
            ? ReadoutMinimum
            : Math.Min(ReadoutMaximum, Math.Max(ReadoutMinimum, bodyFontSize * ReadoutFactor));
}

// The wing's row names and its captions.
public static class TalkClockCopy
{
    public const string PrompterTime = "Prompter time";
    public const string PrompterHelp
        = "Time while the prompter is following your voice. "
            + "Excludes setup and pauses.";
    public const string PresentationTime = "Presentation time";
    public const string PresentationHelp
        = "Time since the presentation started. It "
            + "continues while the prompter is paused.";

    public const string Done = "Done";

    public static string Hours(long count) =>
        count == 1 ? "1 hour" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{count} hours");

    public static string Minutes(long count) =>
        count == 1 ? "1 minute" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{count} minutes");

    public static string Seconds(long count) =>
        count == 1 ? "1 second" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{count} seconds");

    public static string Capsule(double seconds) =>
        $"{PrompterTime}, {TalkClockFormat.Spoken(seconds)}";
}
