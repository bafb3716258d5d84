/*
 * Runs a guided voice setup through an intro, a read-aloud of a sample passage, a short trial
 * phrase and a done step. It turns reading-session updates into progress, failure and enrolment
 * state, which the UI reads from properties after each Changed event. Next, ContinueWithoutVoice
 * and the reread methods move Step. Every session start stops or detaches the previous session
 * first, so at most one session feeds state at a time. Calibration starts on the first listening
 * update of a reading attempt and is finished with the current input device when reading ends. Two
 * one-shot timers, routed through the post callback, offer the voiceless exit and mark a slow
 * trial.
 */
using System.Collections.Generic;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;

namespace RALVALIA.Core.Voice;

/// <summary>
/// The “me” rung's micro-step sequence. A <c>VoiceControlDepth</c> doorway surface:
/// the composition root asks; no view is opened from here.
/// </summary>
public sealed class GuidedVoiceFlow : IDisposable
{
    /// <summary>
    /// Lit-word count from which a reading that is still listening asks the speaker to keep going.
    /// With 72 sample words and a try-it minimum of 58, AsksToKeepReading holds for 24 through 57
    /// lit words.
    /// </summary>
    public const int KeepReadingFromLit = 24;

    private readonly Func<IGuidedSession> _makeSession;
    private readonly IVoiceControl? _voice;
    /// <summary>
    /// Called again on every read of VoiceAccess, so access can change between calls. The host
    /// reports such changes through ReadinessChanged.
    /// </summary>
    private readonly Func<GuidedVoiceAccess> _access;
    private readonly bool _enrolsVoice;
    private readonly IMicCalibrationSession? _calibration;
    private readonly IInputDeviceChoice? _devices;
    /// <summary>
    /// Makes calibration start only once per reading attempt; StartReading clears it.
    /// </summary>
    private bool _calibrationStarted;
    private readonly Action<Action> _post;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _exitOfferDelay;
    /// <summary>
    /// While this is non-null the clock is pending, and StartExitOfferClock will not create a
    /// second one.
    /// </summary>
    private ITimer? _exitOfferTimer;
    private ITimer? _trialSlowTimer;
    private IGuidedSession? _session;
    /// <summary>
    /// Kept so that Detach unsubscribes exactly the delegate that Start subscribed.
    /// </summary>
    private Action<GuidedSessionState>? _sessionHandler;
    /// <summary>
    /// True only when a start was asked for while access was Preparing, so ReadinessChanged can
    /// resume it.
    /// </summary>
    private bool _readingRequested;
    /// <summary>
    /// Set by Close and never cleared; it stops Finish from raising Finished.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Ensures one Replacement End for each Begin.
    /// </summary>
    private bool _opened;

    /// <summary>
    /// Split on single spaces with empties dropped, so punctuation stays on its word, as in
    /// "purpose," or "last.". This gives 72 entries, the same units the session's lit counts are
    /// compared against.
    /// </summary>
    public static IReadOnlyList<string> SampleWords { get; } = (
        "Good presentations begin with a clear purpose, and every speaker who prepares " +
        "carefully can hold an audience from the first sentence to the last. Speak slowly " +
        "enough to be understood, look up from the page whenever you can, and let short " +
        "pauses give your listeners time to think. When your voice is steady and your " +
        "message is simple, people remember what you said long after the lights in the " +
        "room go down.").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Six entries, so the trial's lit count runs from 0 to 6.
    /// </summary>
    public static IReadOnlyList<string> TrialWords { get; } =
        "My own voice. My own pace.".Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>80% of the sample words, rounded up.</summary>
    public static int TryItMinimumLit { get; } = (int)Math.Ceiling(SampleWords.Count * 0.8);
    public static readonly TimeSpan DefaultExitOfferDelay = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan TrialSlowDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// <paramref name="makeSession"/> yields a fresh reading session per start; <paramref name="post"/>
    /// routes timer callbacks back to UI-single-threaded state mutation. <paramref name="exitOfferDelay"/>
    /// is the one quiet clock that may offer the voiceless skip.
    /// </summary>
    public GuidedVoiceFlow(Func<IGuidedSession> makeSession, IVoiceControl? voice,
        Func<GuidedVoiceAccess> access, bool enrolsVoice = true,
        TimeProvider? clock = null, TimeSpan? exitOfferDelay = null,
        Action<Action>? post = null,
        IMicCalibrationSession? calibration = null, IInputDeviceChoice? devices = null)
    {
        ArgumentNullException.ThrowIfNull(makeSession);
        ArgumentNullException.ThrowIfNull(access);
        _makeSession = makeSession;
        _voice = voice;
        _access = access;
        _enrolsVoice = enrolsVoice;
        _clock = clock ?? TimeProvider.System;
        _exitOfferDelay = exitOfferDelay ?? DefaultExitOfferDelay;
        // By default the action runs directly on whatever thread fires the timer.
        _post = post ?? (static action => action());
        _calibration = calibration;
        _devices = devices;
    }

    public GuidedStep Step { get; private set; }
    public int ReadingLit { get; private set; }
    public int TrialLit { get; private set; }
    public bool TrialTookLong { get; private set; }

    public GuidedReadingState Reading { get; private set; } = GuidedReadingState.Idle;
    public GuidedReadingState TrialState { get; private set; } = GuidedReadingState.Idle;
    public GuidedOutcome? Enrolment { get; private set; }
    public bool ExitOffered { get; private set; }
    public int ReadingAttempts { get; private set; }
    public string? LastFailureReason { get; private set; }
    public bool IsFinished { get; private set; }
    public GuidedVoiceAccess VoiceAccess => _access();
    /// <summary>
    /// Matches the reason that both microphone-blocked branches write, so that text has to stay the
    /// same in all three places.
    /// </summary>
    public bool FailureIsMicrophone => LastFailureReason == "needs-permission";
    public bool FailureIsInputLoss => LastFailureReason == "input-lost";

    /// <summary>
    /// 72 × 0.8 = 57.6, rounded up to 58. A failed reading never allows the try-it step, whatever
    /// its count.
    /// </summary>
    public bool CanTryIt =>
        ReadingLit >= TryItMinimumLit && Reading.Kind != GuidedReadingKind.Failed;
    public bool AsksToKeepReading =>
        Reading.Kind == GuidedReadingKind.Listening && ReadingLit >= KeepReadingFromLit && !CanTryIt;
    public bool EnrolmentRefused => _enrolsVoice
        && Enrolment is { IsRefused: true };
    /// <summary>
    /// Continuing is allowed once one trial word has lit, or once the trial session has finished.
    /// </summary>
    public bool CanContinueFromTrial => TrialState.Kind switch
    {
        GuidedReadingKind.Listening => TrialLit >= 1,
        GuidedReadingKind.Finished => true,
        _ => false,
    };

    /// <summary>
    /// Opens the voice doorway: the read-aloud strip appears, with communication inside. The
    /// voice engine can then voice RALVALIA's page labels and state lines and the identification
    /// notes — so the flow and every page are used by voice until the voice is taken off.
    /// </summary>
    public void Open()
    {
        if (_opened) return;
        _opened = true;
        _voice?.Replacement(VoiceReplacementStep.Begin);
    }

    /// <summary>
    /// The host tells the flow what each doorway sentence meant, for the words said on this page. The
    /// sentences themselves arrive by <c>ReplacementLineSpeaking</c> and are turned into visible
    /// words by the composition root.
    /// </summary>
    public void NoteOutcome(GuidedOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Outcomes that arrive after Finish, or when voice enrolment is off, are dropped and do
        // not raise Changed.
        if (!_enrolsVoice || IsFinished) return;
        Enrolment = outcome;
        Raise();
    }

    public string IntroTitle => VoiceAccess switch
    {
        GuidedVoiceAccess.Preparing => "Getting your voice ready.",
        GuidedVoiceAccess.RequiresPro => "Your voice. Your RALVALIA.",
        _ => "A voice to remember.",
    };

    public string IntroSubtitle => VoiceAccess switch
    {
        GuidedVoiceAccess.Preparing =>
            "RALVALIA is preparing voice following on this PC. You can continue to your scripts while it finishes.",
        GuidedVoiceAccess.RequiresPro =>
            "My Voice unlocks with RALVALIA Pro. Your scripts and slides stay yours to open and export.",
        _ => "Read it from where you will present, in the voice you will use there.",
    };

    public string IntroCaption => VoiceAccess switch
    {
        GuidedVoiceAccess.Ready => "Optional sample · 30 s · English",
        _ => "Your voice stays on this PC.",
    };

    public event Action? Finished;
    public event Action? Changed;

    public void Next()
    {
        // Each step has one forward move. From Done or any other step, Next finishes the flow.
        switch (Step)
        {
            case GuidedStep.VoiceIntro:
                StartReading();
                break;
            case GuidedStep.VoiceReading:
                FinishReading();
                break;
            case GuidedStep.VoiceTrial:
                Go(GuidedStep.Done);
                break;
            default:
                Finish();
                break;
        }
    }

    public void ReadinessChanged()
    {
        // A start requested while the voice was still preparing resumes here once access turns
        // Ready; otherwise only listeners are told.
        if (_readingRequested && Step == GuidedStep.VoiceIntro
            && VoiceAccess == GuidedVoiceAccess.Ready)
        {
            StartReading();
            return;
        }

        Raise();
    }

    public void ContinueWithoutVoice()
    {
        if (Step == GuidedStep.VoiceIntro)
        {
            // Clearing the pending request keeps a later ReadinessChanged from starting a reading
            // after the user has skipped.
            _readingRequested = false;
            Finish();
        }
        else if (Step is GuidedStep.VoiceReading or GuidedStep.VoiceTrial)
        {
            // Skipping during reading or the trial goes to Done without finishing. Finish comes
            // from the next call to Next.
            Go(GuidedStep.Done);
        }
    }

    public void RestartReading()
    {
        _calibration?.Cancel();
        StopSession();
        StartReading();
    }

    /// <summary>
    /// Goes back to the read-aloud block on a trial that has not gone well.
    /// </summary>
    public void RereadFromTrial()
    {
        if (Step != GuidedStep.VoiceTrial) return;
        StopSession();
        StartReading();
    }

    public void FinishReading()
    {
        if (Step != GuidedStep.VoiceReading) return;
        // The device name is looked up only when there is a current id; otherwise calibration
        // finishes with two nulls.
        var id = _devices?.CurrentId;
        _calibration?.Finish(id, id is null ? null : _devices?.NameOf(id));
        // The session is stopped and detached here, so the Start below finds no session to stop.
        _session?.Stop();
        DropSession();
        Step = GuidedStep.VoiceTrial;
        TrialLit = 0;
        TrialState = GuidedReadingState.Idle;
        TrialTookLong = false;
        // Trial state is reset before Start, because Start can report a failure synchronously
        // through OnTrialState.
        Start(string.Join(' ', TrialWords), OnTrialState);
        Raise();
    }

    public void Finish()
    {
        // Finish runs once. Later calls from Next, ContinueWithoutVoice or Close do nothing.
        if (IsFinished)
        {
            return;
        }

        IsFinished = true;
        _readingRequested = false;
        _calibration?.Cancel();
        DisposeTimers();
        StopSession();
        Raise();
        // When Close drives Finish, listeners still get Changed but not Finished.
        if (!_closing)
        {
            Finished?.Invoke();
        }
    }

    public void Close()
    {
        _closing = true;
        if (_opened)
        {
            _opened = false;
            _voice?.Replacement(VoiceReplacementStep.End);
        }

        Finish();
    }

    /// <summary>
    /// Dispose releases the calibration, timers and session only. It neither ends the voice
    /// replacement nor sets IsFinished.
    /// </summary>
    public void Dispose()
    {
        _calibration?.Cancel();
        DisposeTimers();
        StopSession();
    }

    public string TrialOutcomeLine
    {
        get
        {
            if (TrialState.Kind == GuidedReadingKind.Finished)
            {
                return "That’s it. " + VoiceCopy.WordsFollowed(TrialState.OnTime, TrialState.Total) + ' ' + Outcome;
            }

            // The still-listening line appears only after the slow timer has fired with at least
            // one trial word lit.
            if (TrialTookLong && TrialState.Kind == GuidedReadingKind.Listening && TrialLit >= 1)
            {
                return "RALVALIA is still listening; continue whenever you like.";
            }

            return Outcome;
        }
    }

    private string Outcome
    {
        get
        {
            if (!_enrolsVoice)
            {
                return "Words light as you read.";
            }

            // Arm order matters: IsEnrolled is checked before IsAlreadyKept. A reason is shown
            // only when VoiceCopy.EnrolReason gives non-empty text.
            return Enrolment switch
            {
                null => "Listening to you",
                { IsEnrolled: true } => "Your voice is saved.",
                { IsAlreadyKept: true } => "Your voice is already saved.",
                { Reason: var r } when VoiceCopy.EnrolReason(r) is { Length: > 0 } reason =>
                    "Voice not saved — " + reason,
                _ => "Voice not saved",
            };
        }
    }

    public string DoneTitle
    {
        get
        {
            if (!_enrolsVoice)
            {
                return "Done";
            }

            return Enrolment switch
            {
                { IsEnrolled: true } => "Your voice is saved.",
                { IsAlreadyKept: true } => "Your voice is already saved.",
                _ => "Voice not saved",
            };
        }
    }

    /// <summary>
    /// The choice depends on the exact "Voice not saved" text from DoneTitle, so both strings must
    /// change together.
    /// </summary>
    public string DoneSubtitle =>
        DoneTitle == "Voice not saved"
            ? "You can read the sample again from Settings › Voice."
            : "RALVALIA follows this voice from your next talk.";

    private void StartReading()
    {
        var access = VoiceAccess;
        if (access != GuidedVoiceAccess.Ready)
        {
            // RequiresPro or any other state that is not Ready leaves no pending request, so the
            // intro stays until the user acts.
            _readingRequested = access == GuidedVoiceAccess.Preparing;
            Step = GuidedStep.VoiceIntro;
            Raise();
            return;
        }

        _readingRequested = false;
        Step = GuidedStep.VoiceReading;
        Enrolment = null;
        ReadingLit = 0;
        Reading = GuidedReadingState.Idle;
        _calibrationStarted = false;
        // Only starts with Ready access count. For example, a first attempt that fails followed by
        // RestartReading makes 2 attempts, and the exit is offered at once.
        ReadingAttempts++;
        LastFailureReason = null;
        if (ReadingAttempts >= 2)
        {
            ExitOffered = true;
        }

        // The clock is not reset by later attempts. Once ExitOffered is set, no clock starts at
        // all.
        StartExitOfferClock();
        Start(string.Join(' ', SampleWords), OnReadingState);
        Raise();
    }

    private void OnReadingState(GuidedSessionState state)
    {
        switch (state)
        {
            case GuidedListening listening:
                if (!_calibrationStarted)
                {
                    _calibrationStarted = true;
                    _calibration?.Start();
                }

                Reading = GuidedReadingState.Listening;
                // The lit count is taken as reported while listening, so it can go down as well as
                // up.
                ReadingLit = listening.LitWords;
                break;
            case GuidedFinished finished:
                Reading = GuidedReadingState.Finished(
                    finished.Result.WordsOnTime, finished.Result.WordsTotal);
                // Max keeps the count from dropping when the result reports fewer on-time words
                // than had lit.
                ReadingLit = Math.Max(ReadingLit, finished.Result.WordsOnTime);
                break;
            case GuidedFailed failed:
                _calibration?.Cancel();
                Reading = GuidedReadingState.Failed;
                LastFailureReason = failed.Reason;
                ExitOffered = true;
                break;
            case GuidedMicrophoneBlocked:
                _calibration?.Cancel();
                Reading = GuidedReadingState.Failed;
                LastFailureReason = "needs-permission";
                ExitOffered = true;
                break;
            // Other state types are ignored and raise no Changed.
            default:
                return;
        }

        Raise();
    }

    private void OnTrialState(GuidedSessionState state)
    {
        switch (state)
        {
            case GuidedListening listening:
                TrialState = GuidedReadingState.Listening;
                // The slow clock restarts only when the count changes. A first update at 0 lit
                // words with TrialLit at 0 starts no clock.
                if (listening.LitWords != TrialLit) RestartTrialSlowClock();
                TrialLit = listening.LitWords;
                break;
            case GuidedFinished finished:
                TrialState = GuidedReadingState.Finished(
                    finished.Result.WordsOnTime, finished.Result.WordsTotal);
                TrialLit = Math.Max(TrialLit, finished.Result.WordsOnTime);
                break;
            case GuidedFailed failed:
                LastFailureReason = failed.Reason;
                TrialState = GuidedReadingState.Failed;
                break;
            case GuidedMicrophoneBlocked:
                LastFailureReason = "needs-permission";
                TrialState = GuidedReadingState.Failed;
                break;
            default:
                return;
        }

        Raise();
    }

    private void Start(string text, Action<GuidedSessionState> onState)
    {
        // Stopping first means any previous handler is removed before a new one is subscribed.
        StopSession();

        if (VoiceAccess != GuidedVoiceAccess.Ready)
        {
            // Failure is reported through the same handler as a session would use. In reading this
            // also cancels calibration and offers the exit.
            onState(new GuidedFailed("unavailable"));
            return;
        }

        var session = _makeSession();
        if (session is null)
        {
            onState(new GuidedFailed("unavailable"));
            return;
        }

        _session = session;
        _sessionHandler = onState;
        // The handler is subscribed before Start so that updates raised during Start are not lost.
        session.Updated += onState;
        session.Start(text);
    }

    private void StopSession()
    {
        if (_session is not { } session) return;
        session.Stop();
        Detach(session);
    }

    /// <summary>
    /// Detaches the handler without calling <see cref="IGuidedSession.Stop"/>. Stop can wait
    /// behind a turn the engine has already started, and then the transition that needs it
    /// would not happen.
    /// </summary>
    private void DropSession()
    {
        if (_session is { } session)
        {
            Detach(session);
        }
    }

    private void Detach(IGuidedSession session)
    {
        if (_sessionHandler is not null)
        {
            session.Updated -= _sessionHandler;
        }

        _session = null;
        _sessionHandler = null;
    }

    private void StartExitOfferClock()
    {
        if (ExitOffered || _exitOfferTimer is not null)
        {
            return;
        }

        // One-shot timer: an infinite period means it fires once, and the callback then clears the
        // field itself.
        _exitOfferTimer = _clock.CreateTimer(_ => _post(() =>
        {
            _exitOfferTimer?.Dispose();
            _exitOfferTimer = null;
            // The exit is offered only while reading is still under way and has not reached the
            // try-it minimum.
            if (Step == GuidedStep.VoiceReading && !CanTryIt && !IsFinished)
            {
                ExitOffered = true;
                Raise();
            }
        }), null, _exitOfferDelay, Timeout.InfiniteTimeSpan);
    }

    private void RestartTrialSlowClock()
    {
        TrialTookLong = false;
        _trialSlowTimer?.Dispose();
        _trialSlowTimer = _clock.CreateTimer(_ => _post(() =>
        {
            // A timer that fires after the trial has been left or the flow has finished changes
            // nothing.
            if (Step != GuidedStep.VoiceTrial || IsFinished)
            {
                return;
            }

            TrialTookLong = true;
            Raise();
        }), null, TrialSlowDelay, Timeout.InfiniteTimeSpan);
    }

    private void Go(GuidedStep next)
    {
        _calibration?.Cancel();
        StopSession();
        Step = next;
        Raise();
    }

    private void DisposeTimers()
    {
        _exitOfferTimer?.Dispose();
        _exitOfferTimer = null;
        _trialSlowTimer?.Dispose();
        _trialSlowTimer = null;
    }

    private void Raise() => Changed?.Invoke();
}
