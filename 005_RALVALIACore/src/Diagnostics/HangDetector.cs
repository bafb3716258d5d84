using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// Turns a stream of "did that timer actually fire?" answers into hang events.
/// </summary>
/// <remarks>
/// It has no UI, no timer and no clock of its own, so it can be driven entirely
/// by its caller.
/// <para>
/// Gaps in the Hitch–Stall band are <see cref="HangEventKind.Hitch"/>; at or above
/// Stall, one continuous stall is <see cref="HangEventKind.Stall"/> when it ends,
/// and reports <see cref="HangEventKind.Hang"/> once when it crosses
/// <c>HangSeconds</c>. Unset <c>HitchSeconds</c> (infinity) reports no hitches.
/// </para>
/// </remarks>
public sealed class HangDetector
{
    /// <summary>
    /// Answer runs on the UI thread and Tick on the monitor thread, so one lock guards every field
    /// below.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Non-null means a ping is outstanding. Tick sets it when it asks for a ping, and Answer
    /// clears it.
    /// </summary>
    private double? _pingSentAt;
    /// <summary>
    /// Set by Answer and taken by the next Tick, so each answered gap is judged once.
    /// </summary>
    private double? _answeredGap;

    private string? _declaredStep;
    private IReadOnlyDictionary<string, string> _lastContext = NoContext;

    /// <summary>
    /// There is at most one open stall, from the moment it crosses the stall threshold until the
    /// ping is answered.
    /// </summary>
    private OpenStall? _openStall;

    private static readonly IReadOnlyDictionary<string, string> NoContext =
        new Dictionary<string, string>();

    public HangDetector(HangThresholds thresholds) => Thresholds = thresholds;

    public HangThresholds Thresholds { get; }

    /// <summary>
    /// Declares a heavy, deliberate step; events raised while it runs carry its name.
    /// </summary>
    public void BeginLongStep(string name)
    {
        using (_gate.EnterScope())
            _declaredStep = name;
    }

    public void EndLongStep()
    {
        using (_gate.EnterScope())
            _declaredStep = null;
    }

    /// <summary>
    /// The main thread answered the ping. Record how late it was, and the
    /// context it sampled.
    /// </summary>
    public void Answer(double now, IReadOnlyDictionary<string, string> context)
    {
        using (_gate.EnterScope())
        {
            // An answer with no outstanding ping records no gap but still refreshes the context.
            if (_pingSentAt is { } sentAt)
                _answeredGap = now - sentAt;

            _pingSentAt = null;
            _lastContext = context;
        }
    }

    /// <summary>
    /// One tick. Called on the monitor thread, once per
    /// <see cref="HangThresholds.PingSeconds"/>.
    /// </summary>
    /// <returns>
    /// The event is null when nothing is reportable yet; the flag is true when
    /// the caller should send a new ping.
    /// </returns>
    public (HangEvent? Event, bool SendPing) Tick(double now)
    {
        using (_gate.EnterScope())
        {
            var answered = _answeredGap;
            var declared = _declaredStep;
            var context  = _lastContext;
            // Cleared here so a later tick without a new answer can't report the same gap again.
            _answeredGap = null;

            double gap;

            if (_pingSentAt is { } sentAt)
            {
                // Still waiting on the answer. Once the gap crosses the stall
                // threshold, open the stall episode.
                gap = now - sentAt;

                // The episode keeps the ping's send time, so its length counts from the ping, not
                // from when the threshold was crossed.
                if (_openStall is null && gap >= Thresholds.StallSeconds)
                    _openStall = new OpenStall(SentAt: sentAt, declared, context);

                var stall = _openStall;
                if (stall is null)
                    return (null, false);

                HangEvent? reported = null;
                // HangReported makes Hang fire once per stall. The same episode still reports
                // Stall when it ends.
                if (!stall.HangReported && gap >= Thresholds.HangSeconds)
                {
                    stall = stall with { HangReported = true };
                    reported = Make(HangEventKind.Hang, gap, stall);
                }
                _openStall = stall;

                return (reported, false);
            }

            // The ping DID come back, so whatever was wrong has ended.
            HangEvent? ended = null;

            if (_openStall is { } open)
            {
                _openStall = null;
                // With no measured answer, the length runs to this tick. For example, a ping sent
                // at 2.0 gives 3.4 s at now = 5.4.
                ended = Make(HangEventKind.Stall, answered ?? (now - open.SentAt), open);
            }
            else if (answered is { } stallGap && stallGap >= Thresholds.StallSeconds)
            {
                // Answered past the stall threshold before any tick opened the episode.
                ended = Make(HangEventKind.Stall, stallGap,
                    new OpenStall(0, declared, context));
            }
            else if (answered is { } hitchGap &&
                     hitchGap >= Thresholds.HitchSeconds &&
                     hitchGap < Thresholds.StallSeconds)
            {
                // Hitches only need the step and context, so the send time is not used.
                ended = Make(HangEventKind.Hitch, hitchGap,
                    new OpenStall(0, declared, context));
            }

            // The tick that sees an answer starts the next ping and asks the caller to send it.
            _pingSentAt = now;
            return (ended, true);
        }
    }

    /// <summary>
    /// The app is quitting. If the last ping was answered, run one final tick so
    /// an episode that has already ended is reported.
    /// </summary>
    public HangEvent? Flush(double now)
    {
        using (_gate.EnterScope())
        {
            // While a ping is still outstanding, an unfinished episode is not reported.
            if (_pingSentAt is not null)
                return null;
        }

        // The lock is released before Tick, which takes it again itself.
        return Tick(now).Event;
    }

    private static HangEvent Make(HangEventKind kind, double gap, OpenStall stall) =>
        new(kind, gap, stall.DeclaredStep, stall.Context);

    private sealed record OpenStall(
        double SentAt,
        string? DeclaredStep,
        IReadOnlyDictionary<string, string> Context,
        bool HangReported = false);
}
