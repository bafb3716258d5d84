namespace RALVALIA.Core.Reading;

/// <summary>
/// The brain of the reading status sentence: which status truth is current, and
/// which pending promotion (resume listening, finding place, checking audio)
/// deserves the next wake.
///
/// The app feeds it one <see cref="ReadingStatusInput"/> snapshot per change or
/// wake; it tracks the enter times behind debounced states (hold debouncing,
/// release hold-off, progress grace). It never sees a recognizer, a timer, or
/// UI — only numbers. Times are seconds on one monotonic clock, caller's.
/// </summary>
public sealed class ReadingStatusTimeline
{
    /// <summary>The sentence currently to show (settles to <see cref="ReadingStatus.Ready"/> or <see cref="ReadingStatus.Waiting"/>).</summary>
    public ReadingStatus Status { get; private set; } = ReadingStatus.Ready;

    /// <summary>
    /// The snapshot before this one; progress and "was reading" are judged against it, so it is
    /// replaced only after both are read.
    /// </summary>
    private ReadingStatusInput? _previous;
    private double? _lastProgress;
    private double? _holdSince;
    private double? _releaseSince;
    private double? _uncertainSince;
    private double? _interruptionSince;
    private double? _recoverySince;
    private double? _findingSince;

    /// <summary>
    /// Evaluate a snapshot taken at monotonic time <paramref name="now"/>.
    /// </summary>
    public ReadingStatusUpdate Update(ReadingStatusInput input, double now)
    {
        // A condition is a pending promotion the moment it becomes true; when it
        // clears, its pending time is dropped — the next enter starts a fresh
        // clock.
        double? Since(bool active, double? old) => active ? (old ?? now) : null;
        // True once the condition has held for at least delay seconds; a null since never matures.
        // Example: entered at 10.0 with delay 1.2 matures at 11.2.
        bool Mature(double? since, double delay) => since is { } at && now >= at + delay;

        ArgumentNullException.ThrowIfNull(input);
        bool live = input.Phase == ReadingStatusPhase.Reading;
        bool liveBefore = _previous?.Phase == ReadingStatusPhase.Reading;

        // Progress only counts between two reading snapshots.
        bool progressed = live && liveBefore && input.Progress > (_previous?.Progress ?? input.Progress);

        // A new reading session clears every old timer.
        if (!live || !liveBefore)
        {
            _lastProgress = null;
            _holdSince = null;
            _releaseSince = null;
            _uncertainSince = null;
            _interruptionSince = null;
            _recoverySince = null;
            _findingSince = null;
        }
        // Progress resets every pending promotion, so a condition still true in this snapshot
        // starts a fresh clock at now just below.
        if (progressed)
        {
            _lastProgress = now;
            _holdSince = null;
            _releaseSince = null;
            _uncertainSince = null;
            _interruptionSince = null;
            _recoverySince = null;
            _findingSince = null;
        }
        // Stored before the Since calls so the next snapshot compares against this one whatever
        // status is chosen.
        _previous = input;

        // Each clock keeps its first enter time while the condition stays true and live; outside
        // reading every clock is null.
        _holdSince = Since(live && input.Holding, _holdSince);
        _uncertainSince = Since(live && input.UncertainInput, _uncertainSince);
        _interruptionSince = Since(live && input.Interrupted, _interruptionSince);
        _recoverySince = Since(live && input.Reconnecting, _recoverySince);
        _findingSince = Since(live && input.FindingPlace is not null, _findingSince);

        // Recent progress stands in for a fix: a just-located mark is credible
        // for two seconds.
        bool fix = _lastProgress is { } lastProgress && now < lastProgress + 2;

        // The sentence.
        if (input.Phase == ReadingStatusPhase.Stopping)
        {
            // Phase checks come first, so the pause, finish and start lines win over every live
            // condition below.
            Status = new ReadingStatus(ReadingStatusKind.Stopping, ReadingStatusCopy.SessionReviewPreparing, "hourglass");
        }
        else if (input.Phase == ReadingStatusPhase.Paused &&
                 input.PausedBlockLine is null && input.FailureLine is null && input.VoiceRevokedLine is not null)
        {
            // A revoked voice is only the headline when no block or failure line would otherwise
            // fill the detail.
            Status = new ReadingStatus(ReadingStatusKind.Paused, input.VoiceRevokedLine, "pause.fill");
        }
        else if (input.Phase == ReadingStatusPhase.Paused)
        {
            Status = new ReadingStatus(ReadingStatusKind.Paused,
                                       ReadingStatusCopy.Paused,
                                       "pause.fill",
                                       input.PausedBlockLine ?? input.FailureLine ?? (input.ResumeKey is { } key ? ReadingStatusCopy.PressToResume(key) : ReadingStatusCopy.ChooseResume));
        }
        else if (input.Phase == ReadingStatusPhase.Finished)
        {
            Status = new ReadingStatus(ReadingStatusKind.Done, ReadingStatusCopy.Done, "checkmark");
        }
        else if (input.Phase == ReadingStatusPhase.Starting)
        {
            Status = new ReadingStatus(ReadingStatusKind.Starting, input.StartingTitle, "ellipsis");
        }
        else if (input.Phase != ReadingStatusPhase.Scrolling &&
                 input.Permission is MicrophoneAccess.Denied or MicrophoneAccess.Restricted)
        {
            // Scrolling needs no microphone, so only the other phases report it.
            Status = new ReadingStatus(ReadingStatusKind.MicrophoneOff,
                                       ReadingStatusCopy.MicrophoneOff,
                                       "mic.slash",
                                       input.Permission == MicrophoneAccess.Restricted ? ReadingStatusCopy.MicrophoneRestricted : null,
                                       ReadingStatusTone.Critical);
        }
        else if (input.DisplayIssue is { } displayIssue)
        {
            // An explicit per-display failure beats every reading-phase truth.
            Status = new ReadingStatus(ReadingStatusKind.DisplayIssue,
                                       ReadingStatusCopy.DisplayIssue,
                                       "exclamationmark.circle",
                                       displayIssue,
                                       ReadingStatusTone.Attention);
        }
        else if (input.Phase == ReadingStatusPhase.Idle && (input.StartFailed || input.BlockReason is not null))
        {
            // BlockReason may be null when only StartFailed is set; the detail line is then empty.
            Status = new ReadingStatus(ReadingStatusKind.UnableToStart,
                                       ReadingStatusCopy.UnableToStart,
                                       "exclamationmark.circle",
                                       input.BlockReason,
                                       ReadingStatusTone.Attention);
        }
        else if (input.Phase == ReadingStatusPhase.Idle && input.IdleModels is { } idleModel)
        {
            // Voice following cannot run yet: say why.
            Status = idleModel.Kind switch
            {
                IdleModelsKind.NeedsPro  => new ReadingStatus(ReadingStatusKind.NeedsPro,
                                                              ReadingStatusCopy.NeedsPro,
                                                              "lock"),
                IdleModelsKind.NotSetUp  => new ReadingStatus(ReadingStatusKind.VoiceNotSetUp,
                                                              ReadingStatusCopy.VoiceNotSetUp,
                                                              "waveform"),
                _                        => new ReadingStatus(ReadingStatusKind.VoiceNotSetUp,
                                                              ReadingStatusCopy.VoiceNotSetUp,
                                                              "waveform",
                                                              idleModel.Cause,
                                                              ReadingStatusTone.Attention)
            };
        }
        else if (live && !fix && _interruptionSince is not null && (input.BlockReason is not null || !input.Reconnecting))
        {
            // Shown immediately; the tone turns to attention once the gap is no longer brief.
            Status = new ReadingStatus(ReadingStatusKind.Interrupted,
                                       ReadingStatusCopy.Interrupted,
                                       "waveform.slash",
                                       input.BlockReason ?? input.FailureLine,
                                       Mature(_interruptionSince, 1.5)
                                           ? ReadingStatusTone.Attention : ReadingStatusTone.Neutral);
        }
        else if (live && !fix && _recoverySince is not null)
        {
            // No detail line here; the tone turns to attention after 1.5 seconds of reconnecting.
            Status = new ReadingStatus(ReadingStatusKind.Reconnecting,
                                       input.ReconnectingMicrophone ? ReadingStatusCopy.StripReconnectingMicrophone : ReadingStatusCopy.Reconnecting,
                                       "arrow.triangle.2.circlepath",
                                       null,
                                       Mature(_recoverySince, 1.5)
                                           ? ReadingStatusTone.Attention : ReadingStatusTone.Neutral);
        }
        else if ((live || input.Phase == ReadingStatusPhase.Scrolling) && input.LinesCovered)
        {
            // Also shown while scrolling, unlike the other live-only lines, since covered lines
            // matter without a microphone too.
            Status = new ReadingStatus(ReadingStatusKind.LinesCovered,
                                       ReadingStatusCopy.LinesCovered,
                                       "macwindow.on.rectangle",
                                       null,
                                       ReadingStatusTone.Attention);
        }
        else if (live && !fix && (input.NoAudioReached || Mature(_uncertainSince, 4)))
        {
            // Naming the selected microphone points at the likely failure.
            Status = new ReadingStatus(ReadingStatusKind.CheckingAudio,
                                       ReadingStatusCopy.CheckingAudio,
                                       "waveform",
                                       ReadingStatusCopy.CheckingAudioDetail);
        }
        else if (live && !fix && input.FindingPlace is { } searching && Mature(_findingSince, 1.2))
        {
            // The 1.2 second delay keeps brief searches from flashing this line; recent progress
            // suppresses it.
            Status = new ReadingStatus(ReadingStatusKind.FindingPlace, searching, "text.magnifyingglass");
        }
        else if (live && input.VoiceRevokedLine is { } revoked)
        {
            Status = new ReadingStatus(ReadingStatusKind.VoiceRevoked, revoked, "exclamationmark.circle", null, ReadingStatusTone.Attention);
        }
        else if (live && input.Holding && !progressed &&
                 (Mature(_holdSince, 1.2) || Status.Kind == ReadingStatusKind.Waiting || input.OwnOtherSpeakerPress))
        {
            // A fresh hold clears the release hold-off: an old release arm
            // must not promote a later brief hold into a premature line.
            Status = ReadingStatus.Waiting;
            // Leaving release unset here means the next non-holding snapshot starts a full 0.3
            // second hold-off.
            _releaseSince = null;
        }
        else if (live && !input.Holding && Status.Kind == ReadingStatusKind.Waiting && !progressed)
        {
            // The release clock starts on the first non-holding snapshot after Waiting and is kept
            // until Waiting is left. Example: released at 20.0, Waiting holds until 20.3.
            double release = _releaseSince ?? now;
            _releaseSince = release;
            // Stays Waiting inside the hold-off so a brief gap in holding does not flicker the
            // sentence.
            Status = Mature(release, 0.3)
                ? (input.CatchingUp ? ReadingStatus.CatchingUp : ReadingStatus.Listening)
                : ReadingStatus.Waiting;
        }
        else if (live && input.InputKept)
        {
            // The system input moved while the selected microphone stayed put.
            Status = new ReadingStatus(ReadingStatusKind.InputKept,
                                       ReadingStatusCopy.InputKept,
                                       "mic");
        }
        else if (live && input.CatchingUp)
        {
            Status = ReadingStatus.CatchingUp;
        }
        else if (live && input.LightModelNote)
        {
            Status = ReadingStatus.LightModel;
        }
        else if (live)
        {
            Status = ReadingStatus.Listening;
        }
        else if (input.Phase == ReadingStatusPhase.Scrolling)
        {
            // Uses a literal equal to ReadingStatusCopy.Scrolling.
            Status = new ReadingStatus(ReadingStatusKind.Scrolling, "Scrolling", "text.alignleft");
        }
        else
        {
            Status = ReadingStatus.Ready;
        }

        // The release deadline exists only while its sentence is owned.
        if (Status.Kind != ReadingStatusKind.Waiting) _releaseSince = null;

        // One wake per pending promotion — the soonest one still ahead.
        double? wake = null;
        // Outside reading every clock is cleared, so no wake is asked for.
        if (live)
        {
            // Delays here must match the Mature delays above, or the wake would arrive before or
            // after the promotion it serves.
            double?[] promotions =
            {
                _holdSince is { } owned ? owned + 1.2 : null,
                _releaseSince is { } released ? released + 0.3 : null,
                _uncertainSince is { } heard ? heard + 4 : null,
                _interruptionSince is { } lost ? lost + 1.5 : null,
                _recoverySince is { } restarting ? restarting + 1.5 : null,
                _findingSince is { } searching ? searching + 1.2 : null,
                _lastProgress is { } shown ? shown + 2 : null,
            };
            // Only deadlines still ahead count; one already passed has been promoted and would
            // cause an immediate re-wake. Example: now 5.0, hold at 4.5 (5.7) and progress at 3.5
            // (5.5) give a wake of 5.5.
            foreach (var promotion in promotions)
                if (promotion is { } at && at > now && (wake is not { } other || at < other))
                    wake = at;
        }
        // A null wake means nothing is pending and the caller need not schedule a re-evaluation.
        return new ReadingStatusUpdate(Status, wake);
    }
}
