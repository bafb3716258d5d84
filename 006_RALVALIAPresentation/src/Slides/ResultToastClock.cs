using System.Threading;

namespace RALVALIA.Presentation.Slides;

/// "Goes away by itself" for result toasts: the countdown is paused while the toast is held
/// (hovered) and starts again at full length when the hold ends. The clock disposes its old timer
/// before arming a new one, and a generation number keeps a stale timer from dismissing a
/// toast shown after it.
///
/// The `TimeProvider` decides when it fires, so a test or a headless run controls the clock.
public sealed class ResultToastClock : IDisposable
{
    // Everything below is touched on the UI thread only — the scheduled callback hops onto it
    // before it acts, and a disposed timer never fires again — so none of it needs a lock.
    private readonly TimeProvider _time;
    private readonly Action<Action> _post;
    private readonly Action _expired;
    private readonly double _seconds;
    private ITimer? _timer;
    private long _generation;
    private bool _shown;
    private bool _goesByItself;
    private bool _held;

    /// `post` marshals the expiry onto the UI thread — the timer's pool thread is not it.
    /// `seconds` is the lifetime of a toast that goes away by itself.
    public ResultToastClock(TimeProvider time, Action<Action> post, Action expired, double seconds = ResultToastCopy.Seconds)
    {
        _time = time;
        _post = post;
        _expired = expired;
        _seconds = seconds;
    }

    public bool IsRunning => _timer is not null;

    /// A toast is on screen: start the countdown at full length, but only when `goesByItself`.
    /// A toast that does not go by itself stays until it is hidden.
    public void Show(bool goesByItself)
    {
        _shown = true;
        _goesByItself = goesByItself;
        _held = false; // a newly shown toast isn't under the pointer
        Rearm();
    }

    /// Holds the countdown while `holding`; releasing it starts the countdown again at full length.
    public void Hold(bool holding)
    {
        if (!_shown) return; // nothing shown, nothing to hold or release
        _held = holding;
        Rearm();
    }

    /// The toast is taken down: the countdown stops, and nothing arms it again until `Show`.
    public void Hide()
    {
        _shown = false;
        Stop();
    }

    private void Rearm()
    {
        Stop();
        if (!_shown || !_goesByItself || _held) return;
        // Each arming takes a fresh generation after Stop bumped it, so only the newest timer's
        // callback can match in Fire.
        var generation = ++_generation;
        var time = _time;
        var post = _post;
        // Period stays infinite: only an explicit Rearm/Stop reschedules.
        _timer = time.CreateTimer(
            static (state) =>
            {
                // The work, the clock included, happens on the UI thread the post marshals onto.
                var (post, clock, gen) = ((Action<Action>, ResultToastClock, long))state!;
                // The callback runs on a pool thread and only posts; every field is read inside
                // Fire on the UI thread.
                post(() => clock.Fire(gen));
            },
            (post, this, generation),
            TimeSpan.FromSeconds(Math.Max(0, _seconds)),
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// Fires the expiry only while still armed: a hold or a re-show that came first both
    /// invalidate this fire — the generation is checked again here, not just at scheduling time.
    private void Fire(long generation)
    {
        // A post queued before a Stop, Hold or Show still arrives, so all the conditions are
        // rechecked rather than trusting the timer.
        if (generation != _generation || !_shown || !_goesByItself || _held) return;
        _timer?.Dispose();
        _timer = null;
        // Marking it hidden before the callback means a later Hold does nothing until the next
        // Show.
        _shown = false;
        _expired();
    }

    private void Stop()
    {
        // The bump happens even with no timer, so a callback already posted to the UI thread finds
        // its generation stale.
        _generation++; // any callback scheduled before this point is now stale
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Disposing only hides, so a Show afterwards would arm a timer again.
    /// </summary>
    public void Dispose() => Hide();
}
