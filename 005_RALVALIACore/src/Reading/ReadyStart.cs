namespace RALVALIA.Core.Reading;

/// <summary>
/// Honest startup progress: script ready, speech model ready, microphone
/// accepted — and <b>then wait for proof that sound reaches the voice pipeline</b>.
///
/// <para>
/// The cue means real audio arrived, not &quot;we asked the microphone to start.&quot;
/// </para>
///
/// <para>
/// <c>StallsDetected</c> counts every first-audio wait that ran out without
/// audio. The supervisor reads it — this type only counts.
/// </para>
/// </summary>
public sealed class ReadyStart : IDisposable
{
    /// <summary>How long the cue stays before reading begins on its own.</summary>
    public static readonly TimeSpan CueDuration = TimeSpan.FromSeconds(0.9);

    /// <summary>
    /// How long we wait for real audio after the microphone has been accepted
    /// before a stall is reported.
    /// </summary>
    public static readonly TimeSpan DefaultFirstAudioTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Counts the Step values; SessionLive sets ReachedCount to this to mark every step done.
    /// </summary>
    public static readonly int StepCount = Enum.GetValues<Step>().Length;

    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;

    /// <summary>
    /// Bumped by every wait, repair and cancel; callbacks capture it and ignore themselves once it
    /// moves on.
    /// </summary>
    private int _generation;
    private ITimer? _deadline;
    private ITimer? _cue;
    private Action? _cancelFirstAudio;
    private bool _repairPauseAllowed;

    public ReadyStart(TimeProvider clock, Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(post);
        _clock = clock;
        _post = post;
    }

    /// <summary>
    /// How long the microphone may stay silent before a stall is reported.
    /// The wait itself goes on.
    /// </summary>
    public TimeSpan FirstAudioTimeout { get; set; } = DefaultFirstAudioTimeout;

    /// <summary>True while a start is in flight — or showing its cue.</summary>
    public bool IsActive => _isActive;
    private bool _isActive;

    /// <summary>How many steps are done, counted from the front (0 = nothing done yet).</summary>
    public int ReachedCount => _reachedCount;
    private int _reachedCount;

    /// <summary>True while the cue is shown; reading starts when it ends.</summary>
    public bool ShowsCue => _showsCue;
    private bool _showsCue;

    /// <summary>True once the wait for first audio ran out without proof audio.</summary>
    public bool AudioStalled => _audioStalled;
    private bool _audioStalled;

    /// <summary>
    /// True while a microphone start is awaiting its own completion. Never
    /// counts as a stall.
    /// </summary>
    public bool WaitingForMicrophone => _waitingForMicrophone;
    private bool _waitingForMicrophone;

    /// <summary>
    /// True while this start is still <b>loading</b>: begun, but the cue has
    /// not been shown yet.
    /// </summary>
    public bool IsLoading => _isActive && !_showsCue;

    /// <summary>
    /// How many stalls this start has seen. Reset by <see cref="Begin"/> and
    /// <see cref="Cancel"/>.
    /// </summary>
    public int StallsThisStart { get; private set; }

    /// <summary>True while a new microphone begins after a failed proof wait.</summary>
    public bool RepairPending => _repairPending;
    private bool _repairPending;

    /// <summary>How many stalls were detected in total.</summary>
    public int StallsDetected { get; private set; }

    /// <summary>
    /// A stall was detected; carries <see cref="StallsThisStart"/>. Raised only
    /// from the posting context.
    /// </summary>
    public event Action<int>? Stalled;

    /// <summary>Any visible state changed (start, step, cue, stall, cancelled).</summary>
    public event Action? Changed;

    /// <summary>
    /// Open a start: nothing done yet, nothing shown. <see cref="StallsThisStart"/>
    /// resets here.
    /// </summary>
    public void Begin()
    {
        // Cancel first ends any previous start, its timers and its first-audio wait, so only one
        // start is ever in flight.
        Cancel();
        StallsThisStart = 0;
        _isActive = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// A step is done. Only accepted while <see cref="IsActive"/> and before
    /// the cue. The count only ever rises: what is proven holds until the
    /// start ends.
    /// </summary>
    public void Reached(Step step)
    {
        // Steps at or below the reached count are ignored, so a late or repeated report never
        // lowers progress.
        if (!IsActive || ShowsCue || _reachedCount >= (int)step + 1) return;
        _reachedCount = (int)step + 1;
        Changed?.Invoke();
    }

    /// <summary>
    /// The microphone is live and accepting speech: count the step, then wait for proof of audio.
    /// <paramref name="firstAudio"/> begins the wait, calls its argument when
    /// audio arrives, and returns a cancel action.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Reports from <paramref name="firstAudio"/> are generation-gated, so a
    /// stale report can never reach this start.
    /// </para>
    /// <para>
    /// Absent proof, the wait goes on; <see cref="FirstAudioTimeout"/> only
    /// reports a stall.
    /// </para>
    /// <para>
    /// <paramref name="isCurrent"/> is checked before the cue and before a
    /// stall report; when it answers false, the start is cancelled.
    /// </para>
    /// </remarks>
    public void AwaitFirstAudio(Func<Action, Action>? firstAudio, Func<bool> isCurrent)
    {
        ArgumentNullException.ThrowIfNull(isCurrent);
        if (!IsActive || ShowsCue) return;

        // Replaces any earlier wait, including a repair timer, before the generation moves on.
        StopAudioWait();
        _generation++;
        _repairPending = false; // a successful takeover ends the repair window.
        _audioStalled = false;
        // Counts Script, Model and Microphone as reached, since the count is front-based.
        Reached(Step.Microphone);

        if (!isCurrent())
        {
            Cancel();
            return;
        }

        // Without a first-audio path the start goes live at once.
        if (firstAudio is null)
        {
            SessionLive();
            return;
        }

        int started = _generation;
        var cancel = firstAudio(() =>
        {
            // Stale or already-finished reports are dropped: a newer wait or a shown cue moved on.
            if (_generation != started || !IsLoading) return;
            if (!isCurrent())
            {
                Cancel();
                return;
            }
            SessionLive();
        });

        // An effect that answers synchronously can end this start (or open a
        // successor): then this start must not keep its cancel, or a later
        // Cancel would reach into the successor's state.
        if (_generation != started || !IsLoading)
        {
            // This start no longer owns the wait, so its cancel is called at once rather than
            // kept.
            cancel();
            return;
        }

        _cancelFirstAudio = cancel;
        // One-shot: the timer fires once after FirstAudioTimeout and is not renewed, so a start
        // reports at most one stall from this wait.
        _deadline = _clock.CreateTimer(_ =>
        {
            // The timer callback may run on a thread-pool thread. Queue, then
            // recheck inside the closure (Cancel ran, or a newer start opened,
            // in between: no-op).
            _post(() =>
            {
                if (_generation != started || !IsLoading) return;
                if (!isCurrent())
                {
                    Cancel();
                    return;
                }
                // Nothing has arrived within the window: report a stall and
                // keep waiting.
                _audioStalled = true;
                StallsDetected++;
                StallsThisStart++;
                Changed?.Invoke();
                Stalled?.Invoke(StallsThisStart);
            });
        }, null, FirstAudioTimeout, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Reflects a microphone start awaiting completion without consuming stall budget.
    /// </summary>
    public void NoteWaitingForMicrophone(bool waiting)
    {
        // Repeated reports with the same value raise no Changed event.
        if (_waitingForMicrophone == waiting) return;
        _waitingForMicrophone = waiting;
        Changed?.Invoke();
    }

    /// <summary>
    /// Abandon a pending start. Safe when nothing is in flight.
    /// </summary>
    public void Cancel()
    {
        StopAudioWait();
        StopCue();
        StallsThisStart = 0;
        _repairPending = false;
        _repairPauseAllowed = false;
        // Bumping the generation turns every queued timer or audio callback of this start into a
        // no-op.
        _generation++;
        bool wasActive = _isActive;
        _isActive = false;
        _showsCue = false;
        _audioStalled = false;
        _waitingForMicrophone = false;
        _reachedCount = 0;
        // Changed fires only when a start was active, so cancelling an idle instance is silent.
        if (wasActive) Changed?.Invoke();
    }

    /// <summary>
    /// Keep the start open while the microphone is repaired; a stall is
    /// reported if the repair outlasts <see cref="FirstAudioTimeout"/>.
    /// </summary>
    public void SuspendForRepair()
    {
        // Audio is already proven while the cue shows; its timer ends the start.
        if (ShowsCue) return;
        // Drops the current audio wait; its late reports are ignored by the bump below.
        StopAudioWait();
        _generation++;
        _repairPending = true;
        _repairPauseAllowed = true;
        int started = _generation;
        _deadline = _clock.CreateTimer(_ =>
        {
            _post(() =>
            {
                // Only reports while the repair is still pending; AwaitFirstAudio clears the flag
                // when a new microphone takes over.
                if (_generation != started || !_isActive || !_repairPending) return;
                _audioStalled = true;
                StallsDetected++;
                StallsThisStart++;
                Changed?.Invoke();
                Stalled?.Invoke(StallsThisStart);
            });
        }, null, FirstAudioTimeout, Timeout.InfiniteTimeSpan);
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns true at most once per repair: the permission is consumed on read.
    /// </summary>
    public bool TakeRepairPause()
    {
        bool allowed = _repairPauseAllowed;
        _repairPauseAllowed = false;
        return allowed;
    }

    /// <summary>
    /// Stops timers and the audio wait without bumping the generation or raising Changed.
    /// </summary>
    public void Dispose()
    {
        StopAudioWait();
        StopCue();
    }

    private void StopAudioWait()
    {
        _deadline?.Dispose();
        _deadline = null;
        // Timer cleared before the cancel runs, so a cancel that re-enters sees no deadline.
        _cancelFirstAudio?.Invoke();
        _cancelFirstAudio = null;
    }

    private void StopCue()
    {
        _cue?.Dispose();
        _cue = null;
    }

    private void SessionLive()
    {
        // Guards against a second live report once the cue shows.
        if (!IsActive || ShowsCue) return;
        StopAudioWait();
        _reachedCount = StepCount;
        _audioStalled = false;
        _showsCue = true;
        Changed?.Invoke();

        // Any later bump, such as Cancel or Begin, stops this cue from ending a newer start.
        int shown = _generation;
        _cue = _clock.CreateTimer(_ =>
        {
            // The timer callback arrives on a pool thread: queue, then recheck.
            _post(() =>
            {
                if (_generation != shown) return;
                // Cue over: the start ends and reading begins; ReachedCount stays at StepCount
                // until the next cancel.
                _isActive = false;
                _showsCue = false;
                Changed?.Invoke();
            });
        }, null, CueDuration, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The steps, front to back.
    /// </summary>
    public enum Step
    {
        /// <summary>The script is ready.</summary>
        Script,
        /// <summary>The speech model is ready.</summary>
        Model,
        /// <summary>The microphone is live and accepting speech.</summary>
        Microphone,
        /// <summary>Proof of audio has reached the voice pipeline.</summary>
        FirstAudio,
    }
}
