using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;

namespace RALVALIA.Core.Setup;

/// <summary>
/// The first-run reading step, where a new user reads the sample aloud and, in doing so,
/// enrols their voice.
/// 
/// It has no visual or platform dependency. Timers run on the injected clock, and what they
/// trigger is posted onto the UI context through the injected post.
/// </summary>
public sealed class FirstReadModel : IDisposable
{
    /// <summary>
    /// How long after the last counted word the page closes on its own. Somebody who
    /// has finished reading it has nothing to wait for.
    /// </summary>
    public static readonly TimeSpan EndAfterLastWord = TimeSpan.FromSeconds(1.6);

    /// <summary>
    /// How long the end waits on the prover's verdict before it stops waiting for it. The
    /// verdict takes a beat; a verdict that never arrives has to be let go anyway.
    /// </summary>
    public static readonly TimeSpan ReceiptWait = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// How often the microphone-permission screen re-checks access while it is on screen.
    /// </summary>
    public static readonly TimeSpan MicrophoneRecheck = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Everything the page reaches outside itself goes through these services, so it can run
    /// without a window or a platform microphone.
    /// </summary>
    private readonly FirstReadServices _s;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Every timer callback and engine or take event that can change state is routed through this
    /// post, so the model's own fields are only touched on the UI context.
    /// </summary>
    private readonly Action<Action> _post;

    private IFirstReadTake? _take;
    private ITimer? _microphoneWatch;
    private ITimer? _tick;
    private ITimer? _endTimer;
    private ITimer? _receiptTimer;
    /// <summary>
    /// Bumped whenever a starting take must be disowned; a BeginAsync that returns with an older
    /// number releases its take instead of adopting it.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True only between StartReading launching BeginAsync and that call coming back, so
    /// StopSession knows a take may still arrive and must be disowned.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Guards against a second end: the last-word timer and the stall check can both fire, and only
    /// the first may end the reading.
    /// </summary>
    private bool _endScheduled;
    /// <summary>
    /// Set only while a finished reading waits on the receipt timer; it also marks that a skip at
    /// this point is not a skip.
    /// </summary>
    private bool _finishing;
    private bool _disposed;

    private FirstReadStallClock _stallClock;
    private FirstReadStallClock _hintClock;

    // The receipt that came back, if it has — remembered, because it can land before the reading
    // ends or after the timer that was waiting for it, and either way the confirmation screen needs it.
    private (string State, string? Reason)? _receipt;
    private bool _paused;
    /// <summary>
    /// Once set, EndReading cancels rather than finishes calibration, so an abandoned or skipped
    /// attempt never saves a measurement.
    /// </summary>
    private bool _calibrationDropped;
    /// <summary>
    /// Tracks whether Start was called without a matching Finish or Cancel, so Cancel is sent at
    /// most once per take.
    /// </summary>
    private bool _calibrationOpen;

    /// <summary>Completes once reading has actually begun or stopped beginning.</summary>
    private Task _pendingStart = Task.CompletedTask;

    /// <summary>
    /// The last lit set seen, compared against each new one to decide whether the reader
    /// progressed; replaced, never mutated.
    /// </summary>
    private IReadOnlySet<int> _sent = new HashSet<int>();

    public FirstReadModel(
        FirstReadServices services, TimeProvider clock, Action<Action> post,
        bool enrolsVoice = true, bool microphoneSetupOnly = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(post);
        _s = services;
        _clock = clock;
        _post = post;
        EnrolsVoice = enrolsVoice;
        MicrophoneSetupOnly = microphoneSetupOnly;
        // Read once up front so the first screen already knows whether it can skip the permission
        // step.
        Microphone = ReadMicrophone();
        _s.Engine.Changed += OnEngineChanged;
        _s.Guided.Receipt += OnReceipt;
    }

    public FirstRunStep Step { get; private set; }
    public FirstReadMicrophone Microphone { get; private set; }
    public FirstReadReading Reading { get; private set; }

    /// <summary>
    /// When false this room sets up the microphone and never reads an enrolment sample. It still
    /// finishes the setup process so a completed setup cannot be shown to the user again.
    /// </summary>
    public bool EnrolsVoice { get; }

    /// <summary>
    /// True for the post-setup microphone repair. It sets up the microphone and never reads the
    /// sample; continuing or closing is the complete user action.
    /// </summary>
    public bool MicrophoneSetupOnly { get; }

    /// <summary>
    /// How ready the prepared matcher is, for the microphone screen's Next button.
    /// 
    /// Ready and failed are the two terminal states; a failed engine is shown as a repair.
    /// </summary>
    public VoiceAccess VoiceAccess => _s.Engine.State switch
    {
        EngineReadiness.Ready => VoiceAccess.Ready,
        EngineReadiness.Failed => VoiceAccess.NeedsRepair,
        _ => VoiceAccess.Preparing,
    };

    public bool ReadingRequested { get; private set; }

    /// <summary>
    /// True once the user opened Check My Setup; only then can Retry be offered.
    /// </summary>
    public bool RepairOpened { get; private set; }

    public bool CanRetryAfterRepair =>
        RepairOpened && VoiceAccess == VoiceAccess.Ready;

    public FirstReadFailure Failure { get; private set; }

    /// <summary>
    /// The first read was restarted only because its microphone access was granted again.
    /// The screen names that one change once, instead of leaving a failed Retry behind.
    /// </summary>
    public bool ReadingRestartedAfterGrant { get; private set; }

    /// <summary>The most words lit at once in this take.</summary>
    public int ReadingLit { get; private set; }

    /// <summary>
    /// True when a reading ran out while the microphone stayed open. An end forced by the page
    /// closing or the last word being read is not a stall.
    /// </summary>
    public bool Stalled { get; private set; }

    /// <summary>
    /// Set when the user left the reading for later. The confirmation screen must not
    /// congratulate the user for it.
    /// </summary>
    public bool Skipped { get; private set; }

    public FirstReadHint Hint { get; private set; }

    /// <summary>False on a Trial, where this screen pitches buying a licence.</summary>
    public bool NeedsLicence => !_s.Licence.AllowsVoiceTracking;

    public bool IsFinished { get; private set; }

    /// <summary>
    /// Completes once the take started by this screen has begun or been refused. It exists so a
    /// caller navigating away can wait for it, instead of racing it.
    /// </summary>
    public Task PendingStart => _pendingStart;

    // MARK: Derived display state

    /// <summary>
    /// The confirmation screen's voice lines. Empty when this room never set out to read.
    /// </summary>
    public IReadOnlyList<string> VoiceLines
    {
        get
        {
            // A microphone-only room never read, so it has nothing to say about a voice.
            if (!EnrolsVoice) return [];
            if (Skipped) return ["You can set up your voice later in Settings."];

            // The receipt may still be null here; FirstReadFlow.Voice then decides, and an absent
            // receipt under a plain finish shows the None line.
            var voice = FirstReadFlow.Voice(_receipt?.State, _receipt?.Reason);
            if (Stalled)
            {
                // A reading that ran out is not a finished reading, and the confirmation screen
                // must not claim one. A kept voice is still reported.
                return voice switch
                {
                    FirstReadVoice.Kept => ["Your voice is saved."],
                    FirstReadVoice.AlreadyKept => ["Your voice is already saved."],
                    _ => ["RALVALIA couldn’t follow this read. You can set up your voice later in Settings."],
                };
            }
            return voice switch
            {
                FirstReadVoice.None => ["You’ve finished the first read."],
                FirstReadVoice.Kept => ["You’ve finished the first read.", "Your voice is saved."],
                FirstReadVoice.AlreadyKept => ["You’ve finished the first read.", "Your voice is already saved."],
                _ => ["You’ve finished the first read.", "Voice not saved"],
            };
        }
    }

    /// <summary>What the failure screen says, and what its button does.</summary>
    public FirstReadFailureView FailureView
    {
        get
        {
            var permission = Failure == FirstReadFailure.Microphone;
            var inputLoss = Failure == FirstReadFailure.InputLoss;
            // A permission failure never turns into Retry, even with the matcher ready, because
            // Retry would only fail again until access is granted.
            var ready = !permission && CanRetryAfterRepair;
            var headline = ready ? "Ready to try your voice again."
                : permission ? "The reading stopped."
                : inputLoss ? "The microphone stopped sending sound." : "Voice following isn’t ready yet.";
            var detail = ready ? "Read the sample in the prompter when you’re ready."
                : permission ? "Turn it on in Settings › Privacy & security › Microphone, then come back."
                : inputLoss ? "Choose Read Again to start the read over, or Check My Setup… to choose another microphone."
                : "Check My Setup shows what needs attention. You can continue to your scripts and try My Voice later.";
            var action = permission ? FirstReadFailureAction.OpenSettings
                : ready ? FirstReadFailureAction.ReadAgain : FirstReadFailureAction.CheckMySetup;
            return new FirstReadFailureView(headline, detail, action,
                inputLoss && !ready && VoiceAccess == VoiceAccess.Ready);
        }
    }

    /// <summary>The state changed.</summary>
    public event Action? Changed;

    /// <summary>
    /// The page is closing and its verdict is known — whether the voice was kept is in
    /// <see cref="VoiceLines"/>, so this carries no arguments to drift from. Emitted once.
    /// </summary>
    public event Action? Finished;

    // MARK: User intents

    /// <summary>Read the sample. Microphone access is asked once, by name, from its own screen.</summary>
    public void ReadSample()
    {
        // Only from the intro, and only when the matcher is ready; otherwise the Next button is
        // not meant to be live.
        if (IsFinished || MicrophoneSetupOnly
            || Step != FirstRunStep.Welcome || VoiceAccess != VoiceAccess.Ready) return;
        ReadingRequested = true;
        // Access already granted skips the permission screen entirely.
        if (Microphone == FirstReadMicrophone.Granted) { AdvanceFirstRead(); return; }
        Go(FirstRunStep.Microphone);
        // Asks straight away so the permission screen opens with the prompt rather than waiting
        // for a tap.
        AllowMicrophone();
    }

    public void BeginMicrophoneSetup()
    {
        if (!IsFinished && MicrophoneSetupOnly && Step == FirstRunStep.Welcome)
            Go(FirstRunStep.Microphone);
    }

    public void ContinueToScripts() => Finish(null);
    public void CompleteMicrophoneSetup()
    {
        if (!IsFinished && MicrophoneSetupOnly && Step == FirstRunStep.Microphone
            && Microphone == FirstReadMicrophone.Granted)
            Finish(null);
    }

    /// <summary>
    /// Re-reads microphone access from its screen, and starts the requested reading once it is
    /// granted.
    /// </summary>
    public void AllowMicrophone()
    {
        // Asking is a transient state set just below; seeing it means a check is already in
        // progress.
        if (IsFinished || Microphone == FirstReadMicrophone.Asking) return;
        // With no input device there is nothing to prompt for.
        if (!_s.Microphone.HasInputDevice)
        {
            Microphone = FirstReadMicrophone.Unavailable;
            Notify();
            return;
        }
        // Set before the read so a Refresh re-entering during the check returns early instead of
        // reading twice.
        Microphone = FirstReadMicrophone.Asking;
        Microphone = ReadMicrophone();
        if (ReadingRequested && Microphone == FirstReadMicrophone.Granted && Step == FirstRunStep.Microphone)
            AdvanceFirstRead();
        else Notify();
    }

    public void OpenMicrophoneSettings() => _s.Actions.OpenMicrophonePrivacySettings();

    public void Refresh()
    {
        if (IsFinished || Microphone == FirstReadMicrophone.Asking) return;
        var current = ReadMicrophone();
        // A reading that failed for want of microphone access starts again once access is
        // granted — once, and only once.
        bool grantedRestart = current == FirstReadMicrophone.Granted
            && Step == FirstRunStep.Reading && Reading == FirstReadReading.Failed
            && Failure == FirstReadFailure.Microphone;

        if (Microphone != current)
        {
            Microphone = current;
            if (ReadingRequested && current == FirstReadMicrophone.Granted && Step == FirstRunStep.Microphone)
                AdvanceFirstRead();
            else Notify();
        }
        if (grantedRestart)
        {
            // ReadAgain clears ReadingRestartedAfterGrant through StartReading, so the flag is set
            // after it, not before.
            ReadAgain();
            ReadingRestartedAfterGrant = true;
            Notify();
        }
    }

    /// <summary>
    /// The prepared matcher changed state, so act on what the page is waiting for: a requested
    /// reading starts once the matcher is ready.
    /// </summary>
    public void ReadinessChanged()
    {
        if (IsFinished) return;
        // Only a reading parked on Preparing waits for the matcher; any other step just redraws
        // the Next button.
        if (ReadingRequested && Step == FirstRunStep.Preparing
            && VoiceAccess == VoiceAccess.Ready)
        {
            StartReading();
            return;
        }
        Notify();
    }

    // MARK: Exits that are not a missing permission or a finished reading

    /// <summary>
    /// "I'll do this later". From the permission screen, the first screen, or while preparing a
    /// requested reading it leaves the first run; during the reading it skips to the
    /// confirmation screen.
    /// </summary>
    public void ContinueWithoutVoice()
    {
        if (IsFinished) return;
        if ((Step == FirstRunStep.Microphone
                && Microphone is FirstReadMicrophone.Denied or FirstReadMicrophone.Restricted
                                 or FirstReadMicrophone.Unavailable)
            || Step == FirstRunStep.Welcome
            || (Step == FirstRunStep.Preparing && ReadingRequested))  // closing before the real first read.
        {
            ReadingRequested = false;
            Finish(null);
            return;
        }
        if (Step != FirstRunStep.Reading) return;
        // A reading that is already finishing is not a skip.
        if (!_finishing) Skipped = true;
        // Nothing more is being read, so the calibration take must not count.
        DropCalibration();
        Go(FirstRunStep.Done);
    }

    /// <summary>Begin the sample again after a failure.</summary>
    public void ReadAgain()
    {
        if (IsFinished || MicrophoneSetupOnly) return;
        DropCalibration();
        StopSession();
        StartReading();
    }

    /// <summary>"Check My Setup…" from the matcher-failure screen — the settings window's one door.</summary>
    public void CheckMySetup()
    {
        if (IsFinished) return;
        ReadingRequested = false;
        RepairOpened = true;
        // Leaving for the settings window drops this attempt's calibration.
        DropCalibration();
        StopSession();
        _s.Actions.OpenCheckMySetup();
        Notify();
    }

    /// <summary>Continues to the library.</summary>
    public void TrySample() => Finish(null);

    public void WriteScript() => Finish(LibraryHandOffCommand.NewScript);
    public void ImportFile() => Finish(LibraryHandOffCommand.ImportFile);
    public void ActivateLicence() => _s.Actions.OpenLicence();

    // MARK: Internals — the reading

    private void AdvanceFirstRead()
    {
        if (VoiceAccess == VoiceAccess.Ready)
            StartReading();
        else
            Go(FirstRunStep.Preparing);
    }

    private void StartReading()
    {
        if (VoiceAccess != VoiceAccess.Ready)
        {
            // A failed matcher cannot become ready on its own, so the request is kept only while
            // it is still preparing.
            ReadingRequested = VoiceAccess == VoiceAccess.Preparing;
            Go(FirstRunStep.Preparing);
            return;
        }
        // Releases any previous take and its timers before the fields below are reset for the new
        // one.
        StopSession();
        ReadingRequested = false;
        RepairOpened = false;
        if (Step == FirstRunStep.Microphone) StopMicrophoneWatch();
        Step = FirstRunStep.Reading;
        _receipt = null;
        ReadingLit = 0;
        ReadingRestartedAfterGrant = false;
        Stalled = false;
        Skipped = false;
        _finishing = false;
        _endScheduled = false;
        _calibrationDropped = false;
        _paused = false;
        Hint = FirstReadHint.None;
        Reading = FirstReadReading.Idle;
        Failure = FirstReadFailure.None;
        // A fresh set rather than Clear, because the previous one may be the take's own lit set
        // handed in by reference.
        _sent = new HashSet<int>();
        _stallClock = new FirstReadStallClock();
        _hintClock = new FirstReadStallClock();

        // Starting the take would only be refused; failing here shows the permission screen's
        // message without a round trip.
        if (Microphone is FirstReadMicrophone.Denied or FirstReadMicrophone.Restricted)
        {
            Fail(FirstReadFailure.Microphone);
            return;
        }

        // Every StartReading gets a new generation, so a stale BeginAsync from an earlier attempt
        // can never adopt its take.
        int generation = ++_generation;
        _starting = true;
        _pendingStart = BeginAsync(generation);
        Notify();
    }

    /// <summary>
    /// Begins a take without blocking the caller. A take that comes back after the user has
    /// already moved on is released rather than left listening.
    /// </summary>
    private async Task BeginAsync(int generation)
    {
        FirstReadBegin begun;
        try   // A take that cannot begin is the user's problem, not a crash.
        {
            begun = await _s.Takes.BeginAsync(new FirstReadTakeRequest(FirstReadText.Script, "First Read"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Runtime.InteropServices.COMException or RALVALIA.Engine.EngineException)
        { begun = FirstReadBegin.Refused("reading-refused"); }

        // The user moved on or the page closed while the take was starting; what came back is
        // released rather than left listening.
        if (generation != _generation || _disposed)
        {
            begun.Take?.Dispose();
            // A newer start owns _starting only if the generation still matches, so an older
            // completion must not clear it.
            if (generation == _generation) _starting = false;
            return;
        }
        _starting = false;

        // A refused begin carries no take; its reason picks the failure screen.
        if (begun.Take is not { } take)
        {
            // The refusal decides what the failure screen says.
            Fail(begun.RefusedReason switch
            {
                "needs-permission" => FirstReadFailure.Microphone,
                "input-lost" => FirstReadFailure.InputLoss,
                _ => FirstReadFailure.Model,
            });
            return;
        }

        _take = take;
        take.LitChanged += OnLitChanged;
        take.PausedChanged += OnPausedChanged;
        take.Ended += OnTakeEnded;
        Reading = FirstReadReading.Listening;
        // Calibration measures alongside the reading.
        _s.Calibration.Start();
        _calibrationOpen = true;
        _s.Guided.ReadingStarted();
        _hintClock = new FirstReadStallClock();
        Hint = _hintClock.Hint;
        // Timer callbacks run on the clock's thread, so the tick is posted onto the UI context
        // every quarter second.
        _tick = _clock.CreateTimer(_ => _post(Tick),
            null, TimeSpan.FromSeconds(FirstReadStallRule.TickSeconds), TimeSpan.FromSeconds(FirstReadStallRule.TickSeconds));
        Notify();
    }

    private void OnLitChanged(IReadOnlySet<int> lit)
    {
        // A notification draining after the session already ended carries nothing.
        if (_take is null || Reading != FirstReadReading.Listening) return;

        var before = _sent;
        _sent = lit;
        // Only progress resets the stall clocks; a repeated or shrinking lit set leaves them
        // running.
        if (FirstReadStallRule.Progressed(before, lit))
        {
            _stallClock.Progressed();
            _hintClock.Progressed();
            if (!_paused) Hint = _hintClock.Hint;
        }
        // The highest count is kept, so a lit set that later shrinks does not lower what the user
        // reached.
        if (lit.Count > ReadingLit) ReadingLit = lit.Count;
        // Any lit word shows the current input works again.
        if (lit.Count > 0) ReadingRestartedAfterGrant = false;

        // Once the last word has lit, end shortly after instead of waiting out the stall.
        if (!_endScheduled && _take.CountedWords > 0 && lit.Contains(_take.CountedWords - 1))
        {
            _endScheduled = true;
            _endTimer = _clock.CreateTimer(_ => _post(() => ReadingEnded(byStall: false)),
                null, EndAfterLastWord, Timeout.InfiniteTimeSpan);
        }
        Notify();
    }

    private void OnPausedChanged()
    {
        if (_take is null) return;
        _paused = _take.IsPaused;
        Hint = _paused ? FirstReadHint.Paused : _hintClock.Hint;
        Notify();
    }

    private void Tick()
    {
        if (_take is null || Reading != FirstReadReading.Listening) return;
        if (!_take.IsPaused)
        {
            // The signal is read once per tick.
            var input = _take.Signal;
            // Signal is sampled once so IsArriving and VoicedShare describe the same moment.
            bool sounding = FirstReadStallRule.Sounding(input.IsArriving(), input.VoicedShare(FirstReadStallRule.SoundWindowSeconds, true));
            _hintClock.Tick(FirstReadStallRule.TickSeconds, sounding);
            // With an end already scheduled by the last word, a stall must not end the reading a
            // second time.
            if (!_endScheduled
                && _stallClock.Tick(FirstReadStallRule.TickSeconds, sounding))
            {
                _endScheduled = true;
                ReadingEnded(byStall: true);
                return;
            }
        }
        var hint = _take.IsPaused
            ? FirstReadHint.Paused
            : _hintClock.Hint;
        if (hint != Hint) { Hint = hint; Notify(); }
    }

    private void OnTakeEnded(FirstReadTakeEnd end)
    {
        // EndReading and Abandon null _take before disposing, so the take's own Ended event for
        // that disposal lands here and is ignored.
        if (_take is null) return;   // The ending we ourselves just asked for.
        switch (end)
        {
            case FirstReadTakeEnd.LastWord:
            case FirstReadTakeEnd.Stopped:
                ReadingEnded(byStall: false);
                break;
            case FirstReadTakeEnd.InputLost:
                Abandon(FirstReadFailure.InputLoss);
                break;
            case FirstReadTakeEnd.PermissionLost:
                Abandon(FirstReadFailure.Microphone);
                break;
            default:
                Abandon(FirstReadFailure.Model);
                break;
        }
    }

    /// <summary>
    /// A reading that ended on its own: the take is released, then the page decision is posted
    /// onto the UI context.
    /// </summary>
    private void ReadingEnded(bool byStall)
    {
        if (!EndReading(byStall)) return;
        _post(FinishFirstRead);
    }

    /// <summary>
    /// The state change that ends a reading, without the page decision that follows it.
    /// </summary>
    private bool EndReading(bool byStall)
    {
        // Returns false when there is no listening take, so callers from the timer, the tick and
        // the take's event end it at most once.
        if (_take is not { } take || Reading != FirstReadReading.Listening) return false;
        // Cleared before disposing so the Ended event raised by disposal is recognised as our own.
        _take = null;
        Unsubscribe(take);
        StopTimers();
        int word = take.CountedWords;
        if (!_calibrationDropped)
        {
            // End with the device this take ran on.
            _calibrationOpen = false;
            // Uses the take's device as the fallback, since the user may have switched microphones
            // during the read.
            _s.Calibration.Finish(take.InputDeviceId, null);
        }
        take.Dispose();
        // Reports counted words, the final lit count and whether it stalled, e.g. 40 words, 38
        // lit, false.
        _s.Guided.ReadingFinished(new FirstReadScore(word, _sent.Count, byStall));
        Stalled = byStall;
        Reading = FirstReadReading.Finished;
        Hint = FirstReadHint.None;
        Notify();
        return true;
    }

    /// <summary>
    /// Releases a take after input loss or its own failure, and fails the reading.
    /// </summary>
    private void Abandon(FirstReadFailure failure)
    {
        DropCalibration();
        if (_take is { } take)
        {
            _take = null;
            Unsubscribe(take);
            take.Dispose();
        }
        StopTimers();
        // Nothing recorded in this attempt counts.
        _s.Guided.ReadingCancelled();
        Fail(failure);
    }

    /// <summary>Cancels the calibration take, and keeps a later end from finishing it.</summary>
    private void DropCalibration()
    {
        _calibrationDropped = true;
        if (_calibrationOpen) { _calibrationOpen = false; _s.Calibration.Cancel(); }
    }

    private void Fail(FirstReadFailure failure)
    {
        Reading = FirstReadReading.Failed;
        Failure = failure;
        Hint = FirstReadHint.None;
        Notify();
    }

    /// <summary>
    /// Moves a finished reading to the confirmation screen, waiting a short while for the
    /// verdict when a voice is being enrolled and none has arrived yet.
    /// </summary>
    private void FinishFirstRead()
    {
        // A finish posted before the user skipped, retried or closed the page arrives here late
        // and must do nothing.
        if (_disposed || IsFinished || Step != FirstRunStep.Reading || _finishing
            || Reading != FirstReadReading.Finished) return;
        StopSession();
        // Voice enrolment's verdict usually trails the end by a moment; wait up to ReceiptWait
        // before showing the confirmation lines without it.
        if (EnrolsVoice && _receipt is null)
        {
            _finishing = true;
            _receiptTimer = _clock.CreateTimer(_ => _post(ReceiptWaitOver),
                null, ReceiptWait, Timeout.InfiniteTimeSpan);
            return;
        }
        Go(FirstRunStep.Done);
        CompleteIfVoiceKept();
    }

    private void ReceiptWaitOver()
    {
        // The receipt may have arrived first and already moved the page on; this late timer then
        // does nothing.
        if (!_finishing) return;
        _finishing = false;
        if (Step != FirstRunStep.Reading) return;
        Go(FirstRunStep.Done);
        CompleteIfVoiceKept();
    }

    private void OnReceipt(string state, string? reason)
    {
        // Kept even when it arrives before the end or after the wait, so VoiceLines can use it
        // whenever the confirmation screen is drawn.
        _receipt = (state, reason);
        if (_finishing && Step == FirstRunStep.Reading)
        {
            _finishing = false;
            _receiptTimer?.Dispose();
            _receiptTimer = null;
            Go(FirstRunStep.Done);
        }
        // Runs on every receipt, so a verdict arriving after the Done screen is shown still
        // records completion when the voice was kept.
        CompleteIfVoiceKept();
        Notify();
    }

    private void CompleteIfVoiceKept()
    {
        // Completion is recorded here only for a kept voice; any other verdict leaves setup to be
        // finished by Finish.
        if (Step != FirstRunStep.Done || !EnrolsVoice) return;
        if (FirstReadFlow.Voice(_receipt?.State, _receipt?.Reason)
                is FirstReadVoice.Kept or FirstReadVoice.AlreadyKept)
            _s.Record.MarkCompleted();
    }

    private void Finish(LibraryHandOffCommand? command)
    {
        if (IsFinished) return;
        ReadingRequested = false;
        DropCalibration();
        StopSession();
        StopMicrophoneWatch();
        // Every exit marks setup complete, so the first run is never shown again even when no
        // voice was saved.
        _s.Record.MarkCompleted();
        _s.HandOff.Leave(command);
        IsFinished = true;
        Notify();
        // Raised after IsFinished is set, so a handler calling back into the model sees it
        // finished and is turned away.
        Finished?.Invoke();
    }

    /// <summary>Releases the take while the page stays open. Idempotent once it is settled.</summary>
    private void StopSession()
    {
        // A live take goes through EndReading so calibration and enrolment are finished properly
        // instead of dropped.
        if (_take is not null && Reading == FirstReadReading.Listening)
        {
            EndReading(byStall: false);
            return;
        }
        if (_starting)
        {
            _generation++;   // The completion that comes back sees it moving on and releases what it got.
            _starting = false;
            // The take that was starting is disowned, so the enrolment's started reading must be
            // cancelled too.
            _s.Guided.ReadingCancelled();
        }
        if (_take is { } take)
        {
            _take = null;
            Unsubscribe(take);
            take.Dispose();
        }
        StopTimers();
    }

    private void Go(FirstRunStep next)
    {
        // Every step change releases the take first, so no screen other than Reading ever has a
        // live take.
        StopSession();
        if (Step == FirstRunStep.Microphone && next != FirstRunStep.Microphone) StopMicrophoneWatch();
        Step = next;
        // Keep watching while the permission screen is the one on screen: the grant can come
        // from Settings, and only a re-check turns its button into "Read the sample".
        if (next == FirstRunStep.Microphone) StartMicrophoneWatch();
        Notify();
    }

    /// <summary>
    /// Re-checks microphone access through <see cref="Refresh"/> while the permission screen is
    /// shown, so the grant-comes-back behaviour is not written twice.
    /// </summary>
    private void StartMicrophoneWatch() => _microphoneWatch ??= _clock.CreateTimer(
        _ => _post(Refresh), null, MicrophoneRecheck, MicrophoneRecheck);

    private void StopMicrophoneWatch()
    {
        _microphoneWatch?.Dispose();
        _microphoneWatch = null;
    }

    private void StopTimers()
    {
        _tick?.Dispose(); _tick = null;
        _endTimer?.Dispose(); _endTimer = null;
        _receiptTimer?.Dispose(); _receiptTimer = null;
    }

    private void Unsubscribe(IFirstReadTake take)
    {
        take.LitChanged -= OnLitChanged;
        take.PausedChanged -= OnPausedChanged;
        take.Ended -= OnTakeEnded;
    }

    private void OnEngineChanged() => _post(ReadinessChanged);

    private FirstReadMicrophone ReadMicrophone() => _s.Microphone.Access switch
    {
        MicrophoneAccess.Denied => FirstReadMicrophone.Denied,
        MicrophoneAccess.Restricted => FirstReadMicrophone.Restricted,
        _ => _s.Microphone.HasInputDevice
            ? FirstReadMicrophone.Granted : FirstReadMicrophone.Unavailable,
    };

    private void Notify() => Changed?.Invoke();

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _s.Engine.Changed -= OnEngineChanged;
        _s.Guided.Receipt -= OnReceipt;
        // Disowns any take still starting; when it comes back it sees the mismatch or the disposed
        // flag and releases it.
        _generation++;
        // Dropped before StopSession so ending a live take cancels calibration rather than saving
        // it.
        DropCalibration();
        StopSession();
        StopTimers();
        StopMicrophoneWatch();
    }
}

/// <summary>
/// What the model reports for a finished reading — the two counts and whether it ended by
/// stalling, in one value rather than three parameters the caller could misorder.
/// </summary>
public readonly record struct FirstReadScore(int WordsTotal, int WordsLit, bool Stalled);
