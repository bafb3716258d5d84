/*
 * Drives one Done window through an IDoneWindowSurface. Phase changes decide through
 * DoneWindowRules whether to open or close the page. Reviews are held until Open issues a ticket
 * and are then published against it. A one-shot timer marks a still-pending review as failed.
 * Leave records the close, may call OnDone, and closes the surface. DoneWindowContext supplies the
 * page facts, the guards and the callbacks.
 */
using RALVALIA.Core.Licensing;

namespace RALVALIA.Core.Done;

public sealed class DoneWindowContext
{
    public Func<DoneFacts> Facts { get; init; } = () => new DoneFacts();

    /// <summary>The reader's practice take: no page is shown.</summary>
    public Func<bool> PracticeTake { get; init; } = () => false;

    /// <summary>Guard for the normal page: false keeps the page from showing.</summary>
    public Func<bool> ShouldPresent { get; init; } = () => true;

    /// <summary>Practice guard; defaults true.</summary>
    public Func<bool> PracticeLeave { get; init; } = () => true;
    /// <summary>
    /// Passed to DoneWindowRules.WaitsForHome together with the surface's HomeVisible to decide
    /// whether Open arms the home return.
    /// </summary>
    public Func<bool> AfterHome { get; init; } = () => true;
    public Action OnDone { get; init; } = () => { };

    /// <summary>Records a named event with flat fields.</summary>
    public Action<string, IReadOnlyDictionary<string, string>> Record { get; init; } = (_, _) => { };
}

/// <summary>Ordering for the shown done window, independent of how it is drawn.</summary>
public sealed partial class DoneWindowController : IDisposable
{
    /// <summary>
    /// Inline by default. The missing-review timer callback goes through this, so a window-thread
    /// dispatcher belongs here.
    /// </summary>
    public Action<Action> Post { get; init; } = action => action();

    /// <summary>How long one read waits for the score before saying so.</summary>
    public static readonly TimeSpan ReviewWait = TimeSpan.FromSeconds(2);

    private readonly IDoneWindowSurface _surface;
    private readonly DoneWindowContext _context;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Starting timestamp for Nanos. All monotonic times in this class are measured from
    /// construction.
    /// </summary>
    private readonly long _origin;
    /// <summary>
    /// Null leaves ArmMissingTimer without a timer, so a pending review stays pending.
    /// </summary>
    private readonly TimeSpan? _reviewMissingAfter;

    private ITimer? _missingTimer;
    private DoneLayout? _shownLayout;
    private DonePhase _phase = DonePhase.Idle;
    /// <summary>
    /// Guards Leave against re-entry, for example when _surface.Close raises LeaveRequested again.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// Stops a practice take from calling OnDone twice within one Finished phase. PhaseChanged
    /// clears it for any other phase.
    /// </summary>
    private bool _practiceLeft;

    private readonly ReviewPublication<ReviewSnapshot> _review = new();
    private ReviewTicket? _ticket;
    /// <summary>
    /// A result that arrived before Open issued a ticket. Only the latest one is kept.
    /// </summary>
    private ReviewEvent? _early;

    /// <summary>
    /// Monotonic time the page opened. It is never 0 once set, because Nanos adds 1.
    /// </summary>
    private ulong _endedAtNanos;

    private System.Globalization.CultureInfo _culture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
    private TimeZoneInfo? _zone;

    public DoneWindowController(
        IDoneWindowSurface surface,
        DoneWindowContext context,
        TimeProvider? clock = null,
        TimeSpan? reviewMissingAfter = null)
    {
        _surface = surface;
        _context = context;
        _clock = clock ?? TimeProvider.System;
        _origin = _clock.GetTimestamp();
        _reviewMissingAfter = reviewMissingAfter;
        // Dispose removes this handler.
        _surface.LeaveRequested += Leave;
    }

    /// <summary>How dates and numbers are shown; tests pin a culture and UTC.</summary>
    public void Format(System.Globalization.CultureInfo culture, TimeZoneInfo? zone = null)
    { _culture = culture; _zone = zone; }

    public ReviewStatus ReviewStatus => _review.Status;

    /// <summary>Whether a page is showing now.</summary>
    private bool IsShown => _shownLayout is not null;

    /// <summary>
    /// Finished→Reading or Idle→Starting drops the old ticket, score and timer. Paused→Reading
    /// keeps them, because the previous phase was Paused.
    /// </summary>
    public void PhaseChanged(DonePhase phase)
    {
        var previous = _phase;
        _phase = phase;
        if (phase is not DonePhase.Finished) _practiceLeft = false;
        // A new read drops the previous read's ticket and score.
        if (previous is DonePhase.Idle or DonePhase.Finished
            && phase is DonePhase.Starting or DonePhase.Reading)
        {
            _early = null;
            _ticket = null;
            _review.Reset();
            CancelMissingTimer();
        }

        switch (DoneWindowRules.Move(phase, IsShown))
        {
            case DoneMove.Open: Open(); break;
            case DoneMove.Close: Leave(DoneCloseReason.Phase); break;
        }
    }

    /// <summary>
    /// Before Open there is no ticket, so the result waits in _early. Otherwise it is published and
    /// the shown page rebuilt.
    /// </summary>
    public void ReviewArrived(ReviewEvent review)
    {
        // Only the result lands on the page; the notification is a rail.
        if (review.Event is not ReviewEventKind.Result) return;
        var ticket = _ticket;
        if (ticket is null) { _early = review; return; }   // kept until the page opens
        Publish(review, ticket);
        Refresh();
    }

    /// <summary>No review arrived for this read's ticket. Only a pending page changes.</summary>
    public void ReviewMissing()
    {
        var ticket = _ticket;
        if (ticket is null) return;   // the timer arrived late or after a page switch
        // Refresh runs only when Fail returns true.
        if (_review.Fail(ReviewFailure.UnreadableRecord, ticket)) Refresh();
    }

    public void Refresh()
    {
        // Rebuilds the whole model, so facts and the end date are read again on each refresh.
        if (_shownLayout is { } shown) _surface.Update(Page(shown));
    }

    public void Leave(DoneCloseReason reason)
    {
        // A second Leave, or one with no page shown, does nothing.
        if (_shownLayout is not { } layout || _leaving) return;
        _leaving = true;
        try
        {
            // Cleared first, so a re-entrant Leave or a Refresh during the close sees no page.
            _shownLayout = null;
            _context.Record("done_window_close", DoneWindowRules.CloseFields(reason));
            // Only closes other than phase-driven ones, made while Finished, count as completing
            // the take.
            if (reason != DoneCloseReason.Phase && _phase is DonePhase.Finished) _context.OnDone();
            // For Close, the surface is the one already closing, so Close is not called back on
            // it.
            if (reason != DoneCloseReason.Close) _surface.Close();
        }
        finally { _leaving = false; }
    }

    /// <summary>
    /// Even when the rules let the key through, it passes only while the phase is Finished.
    /// </summary>
    public bool StopKeyPassesThrough(bool doneWindowIsForeground) => DoneWindowRules.StopKeyPassesThrough(doneWindowIsForeground, IsShown) && _phase is DonePhase.Finished;

    public void Dispose()
    {
        _surface.LeaveRequested -= Leave;
        CancelMissingTimer();
    }

    private void Open()
    {
        // A practice take never shows a page. It may only call OnDone, once per Finished phase.
        if (_context.PracticeTake())
        {
            if (DoneWindowRules.PracticeLeaves(_context.PracticeLeave(), _practiceLeft))
            {
                _practiceLeft = true;
                _context.OnDone();
            }
            return;
        }
        if (!_context.ShouldPresent()) return;
        _endedAtNanos = Nanos();
        // A fresh Guid per open, so results tied to an older ticket no longer match.
        _ticket = _review.Begin(Guid.NewGuid());
        // An early result is published before the first Show, so the page can open already scored.
        if (_early is { } early) { _early = null; Publish(early, _ticket); }
        var facts = _context.Facts();
        var layout = DoneWindowRules.LayoutFor(ProFeatureGate.IsOpen(facts.Claims, facts.SecondCheck));
        _shownLayout = layout;
        var page = Page(layout, facts);
        // Recorded before Show, with whether the page built here carries a score.
        _context.Record("done_window_open", DoneWindowRules.OpenFields(layout, page.HasScore));
        _surface.Show(page);
        if (DoneWindowRules.WaitsForHome(_context.AfterHome(), _surface.HomeVisible)) _surface.ArmHomeReturn();
        // Armed last. ArmMissingTimer skips the timer if an early result already settled the
        // status.
        ArmMissingTimer();
    }

    private void Publish(ReviewEvent review, ReviewTicket ticket)
    {
        // A receipt without a snapshot still says one thing: this read has nothing
        // to rank against.
        if (review.Snapshot is { } snapshot) _review.Publish(snapshot, ticket);
        else _review.Fail(review.Failure ?? ReviewFailure.UnreadableRecord, ticket);
        // A published or failed review settles the status, so the pending timer is no longer
        // needed.
        if (_review.Status != ReviewStatus.Pending) CancelMissingTimer();
    }

    /// <summary>
    /// Open passes the facts it already fetched, so Facts is called once per build.
    /// </summary>
    private DonePageModel Page(DoneLayout layout, DoneFacts? facts = null)
    {
        var current = facts ?? _context.Facts();
        // EndDate subtracts the monotonic time since opening from now. If the page opened 3 s ago,
        // the date is now minus 3 s.
        var ended = DonePageRules.EndDate(_endedAtNanos, Nanos(), _clock.GetUtcNow());
        return DonePageModelBuilder.Build(layout, current,
            _review.Status, _review.Failure, _review.Value, ended, _culture, _zone);
    }

    private ulong Nanos()
    {
        var elapsed = _clock.GetElapsedTime(_origin).TotalNanoseconds;
        // Negative elapsed time clamps to 0 and 1 is added, so the result is at least 1 and
        // EndDate, which treats 0 as missing, accepts it.
        return (ulong)Math.Max(0.0, elapsed) + 1;
    }

    private void ArmMissingTimer()
    {
        CancelMissingTimer();
        if (_reviewMissingAfter is not { } due || _review.Status != ReviewStatus.Pending) return;
        // A one-shot timer, since its period is infinite. The static lambda takes the controller
        // as its state rather than capturing it.
        _missingTimer = _clock.CreateTimer(static state => ((DoneWindowController)state!).ReviewMissingNow(),
            this, due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The timer may fire on another thread, so ReviewMissing runs through Post.
    /// </summary>
    private void ReviewMissingNow() => Post(ReviewMissing);
    private void CancelMissingTimer() { _missingTimer?.Dispose(); _missingTimer = null; }
}
