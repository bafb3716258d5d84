/*
 * Runs one guided reading as a small state machine over a feed. Start collects the script's
 * counted words and launches BeginAsync, which subscribes to feed events and awaits the feed's own
 * start. Handle then tracks lit counted words until the feed reports the end or Stop is called,
 * and Finish then scores them. A private phase decides which calls and events take effect, and a
 * generation counter lets a pending start tell that it was superseded. State changes reach Updated
 * only when the new state differs by value from the current one.
 */
using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>The guided session's public state. Equality is by value.</summary>
public abstract record GuidedSessionState
{
    protected GuidedSessionState() { }
}

/// <summary>Not listening (before a start, while starting, or after a cancelled start).</summary>
public sealed record GuidedIdle : GuidedSessionState
{
    /// <summary>The single idle instance.</summary>
    public static GuidedIdle Instance { get; } = new();
}

/// <summary>Microphone permission was lost; the reading was abandoned.</summary>
public sealed record GuidedMicrophoneBlocked : GuidedSessionState
{
    /// <summary>The single blocked instance.</summary>
    public static GuidedMicrophoneBlocked Instance { get; } = new();
}

/// <summary>Listening. <c>LitWords</c> of <c>TotalWords</c> counted words are lit.</summary>
public sealed record GuidedListening(int LitWords, int TotalWords) : GuidedSessionState;

/// <summary>The scored result of a completed reading.</summary>
public sealed record GuidedFinished(GuidedReadingResult Result) : GuidedSessionState;

/// <summary>The script had no words, the start was refused or the reading was
/// interrupted; <c>Reason</c> names why.</summary>
public sealed record GuidedFailed(string Reason) : GuidedSessionState;

/// <summary>Drives one guided reading over a feed: starts it, tracks the lit
/// counted words and hands on the scored result.</summary>
public sealed class GuidedReadingSession : IGuidedSession
{
    private readonly IGuidedReadingFeed _feed;
    private readonly IGuidedEnrolmentSink? _sink;
    private readonly GuidedScorer _scorer;
    private readonly Action<GuidedFeedEvent> _onFeedEvent;
    private Phase _phase;
    /// <summary>
    /// Incremented by Start, by Stop while starting, by Finish and by Abandon; BeginAsync compares
    /// its captured copy against this to detect a cancelled start.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Keyed by word index; only indexes in _counted are stored, so its count never exceeds
    /// _words.Count.
    /// </summary>
    private readonly Dictionary<int, GuidedWordLight> _lit = new();
    private List<int> _words = new();
    private HashSet<int> _counted = new();

    public GuidedReadingSession(IGuidedReadingFeed feed, GuidedScorer scorer, IGuidedEnrolmentSink? sink = null)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(scorer);
        _feed = feed;
        _scorer = scorer;
        _sink = sink;
        State = GuidedIdle.Instance;
        StartTask = Task.CompletedTask;
        // One cached delegate instance is used for every subscribe and unsubscribe on the feed.
        _onFeedEvent = Handle;
    }

    public GuidedSessionState State { get; private set; }

    public event Action<GuidedSessionState>? Updated;

    public Task StartTask { get; private set; }

    public void Start(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // A Start made while any phase other than None is active is ignored, and StartTask is set
        // to a completed task rather than the pending start.
        if (_phase != Phase.None)
        {
            StartTask = Task.CompletedTask;
            return;
        }
        _generation++;
        var current = _generation;
        // Negative indexes are dropped and duplicates removed, then the rest are sorted: a feed
        // result of [3, -1, 0, 3] becomes [0, 3].
        _words = _feed.CountedWords(script).Where(word => word >= 0).Distinct().Order().ToList();
        _counted = [.. _words];
        _lit.Clear();
        // An empty script fails without entering Starting, so the phase stays None and Start may
        // be called again.
        if (_words.Count == 0)
        {
            StartTask = Task.CompletedTask;
            Transition(new GuidedFailed("no-words"));
            return;
        }
        _phase = Phase.Starting;
        Transition(GuidedIdle.Instance);
        StartTask = BeginAsync(script, current);
    }

    public GuidedReadingResult Stop()
    {
        switch (_phase)
        {
            // The generation bump makes the pending BeginAsync treat itself as stale. Cancelling
            // blocks a new Start until that start settles back to None.
            case Phase.Starting:
                _sink?.ReadingCancelled();
                _generation++;
                _phase = Phase.Cancelling;
                _feed.Event -= _onFeedEvent;
                _feed.End();
                Transition(GuidedIdle.Instance);
                return GuidedReadingResult.Empty;
            case Phase.Listening:
                return Finish();
            default:
                // In the remaining phases, Stop returns the last finished result if there is one,
                // and otherwise Empty.
                return State is GuidedFinished finished ? finished.Result : GuidedReadingResult.Empty;
        }
    }

    private async Task BeginAsync(string script, int current)
    {
        if (current != _generation)
        {
            SettleCancelledStart();
            return;
        }
        // Subscribing before awaiting lets lights that arrive during Starting be recorded.
        // PublishProgress stays silent until Listening, and the first Listening state reports what
        // was gathered.
        _feed.Event += _onFeedEvent;
        _sink?.ReadingWillBegin();
        var start = await _feed.BeginAsync(script).ConfigureAwait(true);
        _sink?.ReadingBeginSettled();
        if (current != _generation)
        {
            // If the feed came up after the cancel, it is ended here so it is not left running.
            if (start.Started) _feed.End();
            SettleCancelledStart();
            return;
        }
        if (start.Started)
        {
            _phase = Phase.Listening;
            _sink?.ReadingStarted();
            Transition(new GuidedListening(_lit.Count, _words.Count));
            return;
        }
        // On a refused start the phase returns to None so Start can be retried; the reason
        // defaults to "reading-refused".
        _feed.Event -= _onFeedEvent;
        _phase = Phase.None;
        Transition(new GuidedFailed(start.Reason ?? "reading-refused"));
    }

    private void Handle(GuidedFeedEvent e)
    {
        // Events that arrive in None or Cancelling are dropped.
        if (_phase is not (Phase.Starting or Phase.Listening)) return;
        switch (e)
        {
            case GuidedWordLit lit:
                if (!_counted.Contains(lit.Light.Index)) return;
                _lit[lit.Light.Index] = lit.Light;
                PublishProgress();
                break;
            case GuidedWordDark dark:
                // A dark event for an index that is not lit publishes nothing.
                if (!_lit.Remove(dark.Index)) return;
                PublishProgress();
                break;
            case GuidedReadingEnded:
                // An end that is reported while still Starting is ignored.
                if (_phase != Phase.Listening) return;
                Finish();
                break;
            case GuidedInterrupted interrupted:
                Abandon(new GuidedFailed(interrupted.Reason));
                break;
            case GuidedPermissionLost:
                Abandon(GuidedMicrophoneBlocked.Instance);
                break;
        }
    }

    private void PublishProgress()
    {
        if (_phase != Phase.Listening) return;
        Transition(new GuidedListening(_lit.Count, _words.Count));
    }

    private GuidedReadingResult Finish()
    {
        _feed.Event -= _onFeedEvent;
        // A non-null snapshot from End replaces the tracked lights with its counted entries. A
        // null snapshot keeps the lights gathered from events.
        var snapshot = _feed.End();
        if (snapshot != null)
        {
            _lit.Clear();
            foreach (var (index, light) in snapshot)
            {
                if (_counted.Contains(index))
                    _lit[index] = light;
            }
        }
        _generation++;
        _phase = Phase.None;
        var result = _scorer.Result(_words, _lit);
        _sink?.ReadingFinished(GuidedEnrolmentRule.Accepts(result));
        Transition(new GuidedFinished(result));
        return result;
    }

    private void Abandon(GuidedSessionState next)
    {
        _sink?.ReadingCancelled();
        _feed.Event -= _onFeedEvent;
        _feed.End();
        _generation++;
        // Abandoning while Starting leaves Cancelling for the pending BeginAsync to settle.
        // Abandoning from Listening returns straight to None.
        _phase = _phase == Phase.Starting ? Phase.Cancelling : Phase.None;
        _lit.Clear();
        Transition(next);
    }

    private void SettleCancelledStart()
    {
        if (_phase == Phase.Cancelling)
            _phase = Phase.None;
    }

    private void Transition(GuidedSessionState next)
    {
        // Records compare by value, so a second GuidedListening(2, 5) raises no duplicate Updated
        // event.
        if (next == State) return;
        State = next;
        Updated?.Invoke(next);
    }

    private enum Phase
    {
        None,
        Starting,
        Cancelling,
        Listening,
    }
}
