using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RALVALIA.Core.Practice;
using RALVALIA.Core.Prompter;
using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>
/// One reading: load, start, pause, stop. Owns the watchdog, tracks the cursor, and is
/// the only place that decides what a reading is showing. Not thread-safe; call from the
/// UI thread and ticks. Disposing it stops the engine first.
/// </summary>
public sealed partial class ReadingSession : IDisposable
{
    private readonly IEngine _engine;
    private readonly IAudioSource _audio;
    private readonly Action<Action> _post;
    private readonly TimeProvider _clock;
    private readonly ITimer _deadline;
    private readonly IProcessPriority _priority;

    // How long a reading that expects heartbeats may go without one before it counts as lost.
    private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(3);

    // How long the note that the default input was kept stays on the bar.
    private static readonly TimeSpan InputKeptDuration = TimeSpan.FromSeconds(4);

    // How long a reading waits for the engine's first audio before it repairs the capture
    // once and then reports the audio as missing.
    public static readonly TimeSpan FirstAudioWait = ReadyStart.DefaultFirstAudioTimeout;
    private readonly CatchUpRule _catchUp;

    private readonly ReadyStart _ready;
    private readonly KeepTalkPresser _keepTalk;
    private volatile PreStartRelay? _relay;
    private int _captureGeneration;
    private bool _micOpenedEarly;
    private Exception? _preopenFailure;
    private Exception? _lastFailure;
    private bool _accessDenied;
    private bool _firstAudioSeen;
    private Action? _firstAudioCallback;
    private ITimer? _firstAudioWatch;
    private int _firstAudioRepairs;
    private ITimer? _inputKeptTimer;
    private bool _inputKept;

    /// <summary>
    /// How long the bar notes that the light model took over the reading.
    /// </summary>
    public static readonly TimeSpan LightModelNoteFor = TimeSpan.FromSeconds(6);

    private int _endedItself;

    // Whether an announced state change named a cause. When none did, the daemon is an
    // older one and the final cursor decides whether the reading ended at its last word.
    private int _causesKnown;
    private bool _terminalHold;
    private readonly TierWatchdog _tierWatchdog = new();
    private long _lightNoteSince = -1;
    private ReadingStatusTimeline _timeline = new();
    private RALVALIA.Engine.PhaseFacts _facts = RALVALIA.Engine.PhaseFacts.Initial;
    private ReadingHostFacts _host = new();
    private Task _startSettled = Task.CompletedTask;
    private volatile Task _stopSettled = Task.CompletedTask;
    private StopRun? _stop;

    private sealed class StopRun
    {
        public Task Worker { get; set; } = Task.CompletedTask;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<(int Generation, EngineEvent Event)> Deferred { get; } = new();

        // The same stop can be completed more than once. Only the first completion
        // mutates UI/progress; later ones are ignored.
        private int _completed;
        public bool TryComplete() => Interlocked.Exchange(ref _completed, 1) == 0;
    }

    public bool StartMicFirst { get; set; } = true;
    public bool ReadyStartRepairs { get; set; } = true;

    public ReadingProgress Progress { get; private set; } = new(0);
    public IReadOnlyList<Paragraph> Paragraphs { get; private set; } = Array.Empty<Paragraph>();
    public ReadingStatus Status { get; private set; } = ReadingStatus.Ready;
    public event Action? MicrophoneFailed;
    public ReadyStart ReadyStart => _ready;
    public bool ReadyStartEnabled { get; set; }
    public bool EngineSendsFirstAudio { get; set; }
    public bool HeardFirstAudio => _firstAudioSeen;
    public event Action? FirstAudioHeard;
    public bool FirstAudioMissing { get; private set; }
    public event Action? FirstAudioMissed;
    public bool WatchesFirstAudio { get; set; }
    public bool AwaitsFirstAudio =>
        WatchesFirstAudio && EngineSendsFirstAudio && !ReadyStartEnabled &&
        Phase == ReadingPhase.Reading && !_firstAudioSeen && !FirstAudioMissing &&
        Progress.Cursor <= 0 && !_accessDenied &&
        _host.Permission is not MicrophoneAccess.Unknown;

    /// <summary>
    /// The keep-talk presser, exposed so the host can show its hold and its recovery.
    /// </summary>
    public KeepTalkPresser KeepTalk => _keepTalk;
    public Exception? LastMicrophoneFailure => _lastFailure;
    public bool MicrophoneAccessDenied => _accessDenied;

    // What the pre-start relay counted during the last start.
    public PreStartCounters? LastPreStart { get; private set; }

    // The device the last sustained repair stage asked for, so a beta report states which
    // device kept rejecting the capture. Empty until a repair has needed a fallback.
    public string? KeepsFailingDeviceId { get; private set; }
    public string? PinnedDeviceId => _audio.PinnedDeviceId;
    public bool StartInFlight => !_startSettled.IsCompleted;
    public Task StartSettled => _startSettled;

    public bool IsPractice { get; init; }

    /// <summary>
    /// Automatic Practice stops itself once the cursor completes the practice span.
    /// </summary>
    public bool PracticeAutoStop { get; init; }

    /// <summary>Where automatic Practice ends. Stop remains the operator off-ramp.</summary>
    public int PracticeSpanEnd { get; private set; }

    /// <summary>
    /// The clean-engine Practice receipt, null until the engine sends one.
    /// </summary>
    public PracticeSummaryEvent? PracticeSummary { get; private set; }
    public bool HasPracticeReview { get; private set; }
    public event Action? PracticeEvidenceChanged;
    public event Action? BeforeStop;

    public ReadingPhase Phase { get; private set; }

    /// <summary>
    /// True when the reading reached its last word by its own cursor. Any other way of
    /// ending (running out of script, hearing silence, asking to stop) leaves this false.
    /// </summary>
    public bool EndedAtLastWord { get; private set; }

    public event Action? PhaseChanged;
    public event Action? StatusChanged;

    /// <summary>
    /// True when the engine is expected to send a heartbeat while it reads. A daemon
    /// that does not send them is a test double or an older daemon, and the bar must
    /// not wait on a heartbeat that was never going to arrive.
    /// </summary>
    public bool ExpectsHeartbeat { get; set; }

    /// <summary>
    /// Which model may hear the next reading, and whether toggling it is allowed now.
    /// Null when there is nothing to switch between (one file only, a test double), in
    /// which case no command ever reaches the daemon.
    /// </summary>
    public IModelTierHost? ModelTiers { get; set; }

    /// <summary>
    /// True once a reading that should be heartbeating has been quiet too long.
    /// </summary>
    public bool HeartbeatLost => _heartbeatLost;

    /// <summary>The last reported state of the running engine. Empty outside a reading.</summary>
    public RALVALIA.Engine.PhaseFacts EngineFacts => _facts;

    /// <summary>Host facts for the top bar: permission, recovery, hold, and failure lines.</summary>
    public ReadingHostFacts HostFacts
    {
        get => _host;
        set
        {
            _host = value;
            // Reassess now, so a change in the host's facts reaches the bar at once.
            Evaluate();
        }
    }

    /// <summary>
    /// Reassesses the status, so a caller showing progress after its own work learns what
    /// the bar should say without waiting for an enable or a heartbeat.
    /// </summary>
    public void Tick() => Evaluate();

    /// <summary>
    /// Fires with the range that was just highlighted.
    /// </summary>
    public event Action<int, int>? WordsChanged;

    /// <summary>
    /// Fires each time a cursor move has been applied, with nothing heard attached. The
    /// reading surface reports back from this with its own geometry.
    /// </summary>
    public event Action? CursorApplied;

    /// <summary>Fires when the engine has decided the text belongs at this offset.</summary>
    public event Action<double>? ScrollRequested;

    /// <summary>
    /// Fires for each far-field engine notice, with the event as it arrived.
    /// </summary>
    public event Action<EngineEvent>? FarReceived;

    /// <summary>
    /// Fires with an engine error that is not a keep-talk detection.
    /// </summary>
    public event Action<EngineError>? Failed;

    /// <summary>
    /// Orders the reader's UI-thread work when the engine delivers off it. The host passes
    /// its dispatcher so cursor and status changes land on the thread that owns the ViewModel.
    /// </summary>
    public ReadingSession(IEngine engine, IAudioSource audio, Action<Action> post, TimeProvider? clock = null, IProcessPriority? priority = null)
    {
        _engine = engine;
        _audio = audio;
        _post = post;
        _clock = clock ?? TimeProvider.System;
        _priority = priority ?? NoProcessPriority.Instance;
        _catchUp = new CatchUpRule(_clock);
        _heartbeatStamp = _clock.GetTimestamp();

        // A daemon that never heartbeats (a test double, an older one) is not stalled for
        // missing them.
        ExpectsHeartbeat = engine is NativeEngineV1;

        // Only a daemon known to send the first-audio frame can strand a ready start on
        // a lost message.
        EngineSendsFirstAudio = engine is NativeEngineV1;
        _deadline = _clock.CreateTimer(_ => _post(Tick), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _ready = new ReadyStart(_clock, _post);
        _ready.Changed += Evaluate;
        _ready.Stalled += OnReadyStartStall;
        _keepTalk = new KeepTalkPresser(new KeepTalkHost(this), _clock, _post);
        _keepTalk.Changed += Evaluate;

        _engine.EventRaised += OnEngineEvent;
        _audio.BlockReady += OnAudioBlock;
        _audio.Failed += OnAudioFailed;
        _audio.CaptureStopped += OnCaptureStopped;
        _audio.InputVolumeChanged += OnInputVolume;
        _audio.DefaultInputKept += OnDefaultInputKept;
    }

    private sealed class KeepTalkHost(ReadingSession session) : IKeepTalkHost
    {
        public ReadingPhase Phase => session.Phase;
        public bool CanProbeShape => session._audio.CanProbeShape;
        public MicShape? ProbeShape() => session._audio.ProbeShape();
        public void PressPause() => session.Pause(RALVALIA.Engine.PauseCause.RecoveryExhausted);
        public void PressResume() => session.ResumeForKeepTalk();
        public bool ReportCaptureStopped(CaptureStop stop) => session._engine.CaptureStopped(stop);
    }

    public void Load(string script, string? savedTitle = null)
    {
        // A new script must not arrive while the engine still runs the old one, so any stop is
        // driven to completion first.
        StopAndWait();
        // Bumping the generation before the new script loads makes every event still queued for
        // the old script stale on arrival.
        Interlocked.Increment(ref _generation);
        var tokens = _engine.LoadScript(script, savedTitle);
        Paragraphs = ScriptLayout.Build(script, tokens);
        Progress = new ReadingProgress(tokens.Count);
        _timeline = new ReadingStatusTimeline();
        _facts = RALVALIA.Engine.PhaseFacts.Initial;
        _heartbeatStamp = _clock.GetTimestamp();
        _heartbeatLost = false;
        ResetTalkState();
        SetPhase(ReadingPhase.Idle);
    }

    public Task StartAsync()
    {
        // Only an idle session with at least one word may start; an empty script or a second press
        // returns a completed task without touching the engine.
        if (Phase != ReadingPhase.Idle || Progress.WordCount == 0) return Task.CompletedTask;
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // StartSettled is replaced before any await so StartInFlight reads true for the whole
        // start.
        _startSettled = settled.Task;
        return RunStartAsync(settled);
    }

    private async Task RunStartAsync(TaskCompletionSource settled)
    {
        try
        {
            await StartCoreAsync().ConfigureAwait(true);
        }
        finally
        {
            // Priority stays raised only for a reading that actually runs or pauses; a failed,
            // cancelled or disposed start gives it back here.
            if (Phase is not (ReadingPhase.Reading or ReadingPhase.Paused)) RestorePriority();
            settled.TrySetResult();
        }
    }

    private async Task StartCoreAsync()
    {
        // A stop requested during an earlier start must not end this one.
        _stopWhenStarted = false;
        ResetTalkState();
        SetPhase(ReadingPhase.Starting);
        // A prepare from an earlier reading has no answer coming for this one.
        _tierPrepareSent = false;
        _lightNoteSince = -1;
        if (ModelTiers is { } tiers)
        {
            // The choice taken now is the model that hears this reading.
            tiers.NoteTakeActive(true);
            _tierWatchdog.Reset();
            _tierWatchdog.OnStandardModel = tiers.TakeRunsStandard;
            _tierWatchdog.LightModelPresent = tiers.LightModelDirectory is not null;
        }
        RaisePriority();
        if (ReadyStartEnabled)
        {
            _ready.Begin();
            _ready.Reached(ReadyStart.Step.Script);
        }

        // A new reading should not start out showing the last one's input-level state.
        _engine.InputVolume(new InputVolumeEvent(InputVolumeEventKind.Cleared));
        var relay = new PreStartRelay();
        // The relay is published before the capture opens so that the very first block goes to the
        // relay, not straight into an engine that is not yet started.
        _relay = relay;
        var micFirst = StartMicFirst;
        if (micFirst)
        {
            // Open the real capture before the long engine start. The relay holds the
            // audio until the engine is ready and keeps the 8 s/768 KiB bound.
            _micOpenedEarly = true;
            StartAudio(samePin: false);
        }
        else
        {
            // With the mic opened late the relay forwards at once, because no block can arrive
            // before StartAudio below.
            relay.Adopt(PushToEngine);
        }
        var ready = false;
        try
        {
            await Task.Run(() =>
            {
                _engine.Start();
                // Adopting inside the task, right after Start returns, flushes the held pre-start
                // audio into a running engine before the UI thread resumes.
                if (micFirst) relay.Adopt(PushToEngine);
            }).ConfigureAwait(true);
            ready = true;
        }
        finally
        {
            // If Engine.Start threw, the early-opened mic, the ready-start wait and the Starting
            // phase are all undone before the exception reaches the caller.
            if (!ready)
            {
                relay.Abandon();
                GiveMicrophoneBack();
                _ready.Cancel();
                SetPhase(ReadingPhase.Idle);
            }
        }
        // The relay's counters are kept for the host even though the relay itself stays in use.
        LastPreStart = relay.Snapshot;

        // The reading can be torn down while the engine decides its script. The engine
        // still started, so it must not keep a cursor nobody will feed.
        if (_disposed)
        {
            relay.Abandon();
            CleanUpEndedEngine();
            ModelTiers?.NoteTakeActive(false);
            return;
        }
        // A Stop pressed while Starting is recorded and honoured here, once the engine can
        // actually take a stop.
        if (_stopWhenStarted)
        {
            _stopWhenStarted = false;
            relay.Abandon();
            GiveMicrophoneBack();
            _ready.Cancel();
            StopEngine();
            Finish();
            return;
        }
        _ready.Reached(ReadyStart.Step.Model);
        if (!micFirst) StartAudio(false);
        else if (_preopenFailure is not null) { _preopenFailure = null; _audio.Stop(); StartAudio(false); }

        if (IsPractice)
        {
            // A missing or unparsable practice span gives 0.
            PracticeSpanEnd = EngineJson.ParsePractice(_engine.SnapshotJson())?.SpanEnd ?? 0;
        }
        SetPhase(ReadingPhase.Reading);

        // Ready start has its own first-audio wait with repairs; the plain watch is used only
        // without it.
        if (ReadyStartEnabled) AwaitFirstAudio();
        else if (WatchesFirstAudio && EngineSendsFirstAudio) ArmFirstAudioWatch();
    }

    /// <summary>
    /// Arms the wait for the engine's first audio, unless it has already arrived.
    /// </summary>
    private void ArmFirstAudioWatch()
    {
        _firstAudioWatch?.Dispose();
        // Arming after first audio would only report a capture that already worked, so no timer is
        // made then.
        _firstAudioWatch = _firstAudioSeen ? null
            : _clock.CreateTimer(_ => _post(OnFirstAudioWatch), null, FirstAudioWait, Timeout.InfiniteTimeSpan);
    }

    private void OnFirstAudioWatch()
    {
        _firstAudioWatch?.Dispose();
        _firstAudioWatch = null;
        // The watch can fire after first audio, a missing report, a stop or the end of the
        // reading; none of these may trigger a repair.
        if (_disposed || _firstAudioSeen || FirstAudioMissing || _stop is not null ||
            Phase is not (ReadingPhase.Reading or ReadingPhase.Paused))
            return;

        // A paused reading has no capture open, so the wait starts over rather than
        // being spent by a press.
        if (Phase == ReadingPhase.Paused)
        {
            ArmFirstAudioWatch();
            return;
        }

        // The first expiry spends the single repair: the capture is closed and the engine resumed
        // off the UI thread, then the watch is rearmed. Only a second expiry reports the audio as
        // missing.
        if (_firstAudioRepairs == 0)
        {
            _firstAudioRepairs++;
            Pause(RALVALIA.Engine.PauseCause.RecoveryExhausted);
            // Pause does nothing during a stop or outside Reading, and then there is nothing to
            // resume.
            if (Phase != ReadingPhase.Paused) return;
            ResumeOffTheUiThread(ArmFirstAudioWatch);
            return;
        }

        FirstAudioMissing = true;
        Evaluate();
        FirstAudioMissed?.Invoke();
    }

    // A press for a model change can be answered after the page it was pressed for is
    // gone. Only the newest press counts.
    private int _transportGeneration;
    public int TransportGeneration => Volatile.Read(ref _transportGeneration);
    public void NoteTransportPress() => Interlocked.Increment(ref _transportGeneration);

    public void Pause() => Pause(RALVALIA.Engine.PauseCause.User);

    public void Pause(RALVALIA.Engine.PauseCause cause)
    {
        // Every user press counts as a transport press, even one ignored below, so an answer to an
        // earlier model change press is recognised as stale.
        if (cause == RALVALIA.Engine.PauseCause.User) NoteTransportPress();
        // Closing the capture before pausing the engine keeps audio from reaching an engine that
        // is no longer evaluating it.
        if (Phase != ReadingPhase.Reading || _stop is not null) return;
        StopAudio();
        _engine.Pause(cause);
        SetPhase(ReadingPhase.Paused);
    }

    public void Resume() => Resume(RALVALIA.Engine.ResumeCause.User);

    /// <summary>
    /// Resumes a paused reading: the engine first, then the capture on the pinned device. Every
    /// cause but the session's own keep-talk repair asks the licence gate first.
    /// </summary>
    public void Resume(RALVALIA.Engine.ResumeCause cause)
    {
        if (cause == RALVALIA.Engine.ResumeCause.User)
        {
            NoteTransportPress();
            _keepTalk.NoteUserResume();
        }
        if (Phase != ReadingPhase.Paused || _stop is not null) return;
        if (cause != RALVALIA.Engine.ResumeCause.KeepTalk && ResumeRefusedByLicence()) return;
        _engine.Resume(cause);
        SetPhase(ReadingPhase.Reading);
        FinishLaneRebuildResume(Volatile.Read(ref _captureGeneration), null);
    }

    /// <summary>
    /// The licence gate consulted before a resume, or null where no licence applies.
    /// </summary>
    public Func<bool>? ResumeAllowed { get; set; }

    public event Action? ResumeRefused;

    private bool ResumeRefusedByLicence()
    {
        var allowed = ResumeAllowed;
        if (allowed is null || allowed()) return false;
        ResumeRefused?.Invoke();
        return true;
    }

    private bool _tierPrepareSent;

    private bool _priorityRaised;

    private void ResumeForKeepTalk()
    {
        if (Phase != ReadingPhase.Paused || _stop is not null) return;
        // A failed, timed-out or stale recovery resumes the engine off the UI thread and
        // reopens the capture afterwards; any other cause resumes directly.
        if (_keepTalk.Cause is not (KeepTalkCause.RecognizerFailed
            or KeepTalkCause.RecognizerHung or KeepTalkCause.RecognizerSilent))
        {
            Resume(RALVALIA.Engine.ResumeCause.KeepTalk);
            return;
        }
        ResumeOffTheUiThread(null);
    }

    private void ResumeOffTheUiThread(Action? afterAudio)
    {
        // The generation is taken before the engine call so an audio failure or a later pause or
        // resume during the call makes this resume's result stale.
        var generation = Interlocked.Increment(ref _captureGeneration);
        // The phase goes to Reading at once, on the UI thread, while the engine resume runs
        // elsewhere.
        SetPhase(ReadingPhase.Reading);
        _ = Task.Run(() =>
        {
            try
            {
                _engine.Resume(RALVALIA.Engine.ResumeCause.KeepTalk);
                return (Exception?)null;
            }
            // A refused command must not escape the task as an unobserved exception.
            catch (EngineException ex) { return ex; }
        }).ContinueWith(done => _post(() =>
        {
            if (FinishLaneRebuildResume(generation, done.Result)) afterAudio?.Invoke();
        }), TaskScheduler.Default);
    }

    private bool FinishLaneRebuildResume(int generation, Exception? failure)
    {
        // A result for a superseded capture, a disposed session or a reading that has left Reading
        // since is dropped without reopening the mic.
        if (_disposed || generation != Volatile.Read(ref _captureGeneration) || Phase != ReadingPhase.Reading)
            return false;
        if (failure is not null)
        {
            // The refusal is kept so an explicit resume or reopen can show why.
            _lastFailure = failure;
            SetPhase(ReadingPhase.Paused);
            return false;
        }
        try
        {
            // samePin keeps the device the capture was pinned to.
            StartAudio(true);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException)
        {
            // The daemon has resumed but the capture did not open: pause it again and
            // report the microphone failure.
            _engine.Pause(RALVALIA.Engine.PauseCause.RecoveryExhausted);
            SetPhase(ReadingPhase.Paused);
            HandleAudioFailed(ex);
            return false;
        }
    }

    public StripGeometry? ConfigureStrip(StripConfiguration strip) => _engine.ConfigureStrip(strip);
    public void ReportContentHeight(double height) => _engine.ReportContentHeight(height);

    public void ReportGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch) =>
        _engine.SetWordGeometry(wordCenterY, layoutEpoch);

    public void ReportViewport(double displayOffset, double viewportHeight, ulong layoutEpoch) =>
        _engine.ReportViewport(displayOffset, viewportHeight, layoutEpoch, Stopwatch.GetTimestamp());

    public void FarClick(FarClickOrigin origin)
    {
        if (_stop is null) _engine.FarClick(origin);
    }

    public float TakeInputPeak() => _audio.TakePeak();

    public void Stop() => StopAsync();

    /// <summary>
    /// Stops the reading: the capture closes at once and the engine stops off the UI thread, so a
    /// wedged daemon never holds the UI. A stop pressed while Starting is honoured once the engine
    /// has started; a second press returns the running stop.
    /// </summary>
    public Task StopAsync()
    {
        if (_stop is { } running) return running.Done.Task;
        if (Phase == ReadingPhase.Starting)
        {
            _stopWhenStarted = true;
            return _startSettled;
        }
        if (Phase is not (ReadingPhase.Reading or ReadingPhase.Paused)) return Task.CompletedTask;
        if (Phase == ReadingPhase.Reading) StopAudio();
        var run = new StopRun();
        _stop = run;
        _stopSettled = run.Done.Task;
        _stopping = true;
        Evaluate();
        run.Worker = Task.Run(StopEngine);
        run.Worker.ContinueWith(_ => _post(() => CompleteStop(run, false)), TaskScheduler.Default);
        return run.Done.Task;
    }

    // The UI press owns the same run whether the daemon stops in one second or forty
    // or wedges forever. It must never wait for someone to press Stop a second time.
    // The exceptional-task fault travels with the run instead of becoming unobserved.
    public bool StopInFlight => _stop is not null;
    public Task StopSettled => _stopSettled;

    private bool CompleteStop(StopRun run, bool rethrow)
    {
        // Both the UI continuation and StopAndWait may reach this for the same run. TryComplete
        // lets only the first one finish the reading, replay the deferred events and settle Done.
        if (!run.TryComplete()) return false;
        if (ReferenceEquals(_stop, run)) _stop = null;
        RestorePriority();
        // The worker's AggregateException is unwrapped to the first inner fault so callers
        // awaiting Done see the engine's own exception, not a wrapper.
        var failure = run.Worker.Exception?.InnerException ?? run.Worker.Exception;
        // A failed stop does not call Finish, so the phase is left as it was rather than claiming
        // the reading ended.
        if (failure is null) Finish();
        run.Deferred.ForEach(deferred =>
        {
            // A deferred event from before a later Load is discarded, because its words and cursor
            // belong to a script that is no longer shown.
            if (deferred.Generation == _generation) Apply(deferred.Event);
        });
        run.Deferred.Clear();
        if (failure is null) { run.Done.TrySetResult(); return true; }
        run.Done.TrySetException(failure);
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the worker's
        // fault.
        if (rethrow) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return true;
    }

    private void StopAndWait()
    {
        StopAsync();
        var run = _stop;
        if (run is null) return;
        // The worker's fault is observed here and carried by CompleteStop into Done, so swallowing
        // the AggregateException loses nothing.
        try { run.Worker.Wait(); } catch (AggregateException) { }
        if (CompleteStop(run, false)) return;
        // If another path already completed the run, this waits at most StopWait (30 s) for it, so
        // a Load or Dispose cannot hang forever on a wedged daemon.
        try { run.Done.Task.Wait(StopWait); } catch (AggregateException) { }
    }
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(30);

    public void Dispose()
    {
        try { StopAndWait(); }
        finally { RestorePriority(); }
        _disposed = true;
        _deadline.Dispose();
        _inputKeptTimer?.Dispose();
        _firstAudioWatch?.Dispose();
        _ready.Changed -= Evaluate;
        _ready.Stalled -= OnReadyStartStall;
        _ready.Dispose();
        _keepTalk.Changed -= Evaluate;
        _keepTalk.Dispose();
        _audio.BlockReady -= OnAudioBlock;
        _audio.Failed -= OnAudioFailed;
        _audio.CaptureStopped -= OnCaptureStopped;
        _audio.InputVolumeChanged -= OnInputVolume;
        _audio.DefaultInputKept -= OnDefaultInputKept;
        _engine.EventRaised -= OnEngineEvent;
        _audio.Dispose();
    }

    private void StartAudio(bool samePin)
    {
        // Each open or close bumps the capture generation, so failures and stop notices from the
        // capture before it are ignored.
        Interlocked.Increment(ref _captureGeneration);
        _audio.Start(samePin);
    }

    private void StopAudio()
    {
        Interlocked.Increment(ref _captureGeneration);
        _audio.Stop();
    }

    private void GiveMicrophoneBack()
    {
        // Only a capture this start opened early is closed; a late-opened one was never started.
        if (!_micOpenedEarly) return;
        _micOpenedEarly = false;
        StopAudio();
    }

    private void ResetTalkState()
    {
        _practiceStopRequested = false;
        _beforeStopSent = false;
        PracticeSpanEnd = 0;
        PracticeSummary = null;
        HasPracticeReview = false;
        _ready.Cancel();
        _keepTalk.Reset();
        _preopenFailure = null;
        _lastFailure = null;
        _accessDenied = false;
        _firstAudioSeen = false;
        _firstAudioCallback = null;
        _firstAudioWatch?.Dispose();
        _firstAudioWatch = null;
        _firstAudioRepairs = 0;
        FirstAudioMissing = false;
        _inputKeptTimer?.Dispose();
        _inputKeptTimer = null;
        _inputKept = false;
        // The catch-up rule starts counting from the engine's present refused-block total, so
        // blocks refused in an earlier reading do not count against this one.
        _catchUp.Reset(_engine.RefusedBlocks);
        EndedAtLastWord = false;
        // Written with Volatile because the engine thread sets it in OnEngineEvent.
        Volatile.Write(ref _endedItself, 0);
        _terminalHold = false;
    }

    private void RaisePriority()
    {
        // Raise and Restore are paired by this flag, so repeated starts or stops change the
        // process priority at most once each way.
        if (_priorityRaised) return;
        _priorityRaised = true;
        _priority.Raise();
    }

    private void RestorePriority()
    {
        if (!_priorityRaised) return;
        _priorityRaised = false;
        _priority.Restore();
    }

    private void OnAudioBlock(ReadOnlySpan<float> block, AudioFormat format, long qpcFirstFrame)
    {
        // Read once, since the field is volatile and may be cleared between test and use.
        var relay = _relay;
        if (relay is null) _engine.PushAudio(block, format, qpcFirstFrame);
        else relay.Receive(block, format, qpcFirstFrame);
    }

    private void PushToEngine(ReadOnlySpan<float> block, AudioFormat format, long qpcFirstFrame) =>
        _engine.PushAudio(block, format, qpcFirstFrame);

    private void OnAudioFailed(Exception failure)
    {
        // A failure from a capture that has since been stopped or restarted is stale.
        var generation = Volatile.Read(ref _captureGeneration);
        _post(() => { if (generation == _captureGeneration) HandleAudioFailed(failure); });
    }

    private void HandleAudioFailed(Exception failure)
    {
        if (_disposed) return;

        // Remember the cause for an explicit resume or reopen.
        _lastFailure = failure;
        // Access denied overrides a host that still reports Granted, in BuildInput.
        if (failure is MicrophoneAccessDeniedException) _accessDenied = true;

        if (Phase == ReadingPhase.Starting)
        {
            // Nothing is reading yet. A capture opened early keeps its failure for the
            // start to handle once the engine is ready.
            if (_micOpenedEarly) { _preopenFailure = failure; Evaluate(); return; }
            Evaluate();
            MicrophoneFailed?.Invoke();
            return;
        }

        Evaluate();
        MicrophoneFailed?.Invoke();
    }

    /// <summary>
    /// A capture ended on its own. Handled on the UI thread unless a newer capture has
    /// started since.
    /// </summary>
    private void OnCaptureStopped(CaptureStop stop)
    {
        var generation = Volatile.Read(ref _captureGeneration);
        _post(() => { if (generation == _captureGeneration) HandleCaptureStopped(stop); });
    }

    private void HandleCaptureStopped(CaptureStop stop)
    {
        if (_disposed) return;

        switch (Phase)
        {
            case ReadingPhase.Starting:
                // Only the first failure before the reading began is kept; a later stop does not
                // overwrite an earlier failure.
                if (_micOpenedEarly && _preopenFailure is null)
                    _preopenFailure = new InvalidOperationException("The capture stopped before the reading began (" + stop.Signal + ").");
                break;
            case ReadingPhase.Reading:
                // The engine may repair the capture itself; otherwise the failure is reported.
                if (!_engine.CaptureStopped(stop))
                {
                    _lastFailure = new InvalidOperationException("The capture stopped (" + stop.Signal + ") and the engine does not repair it.");
                    MicrophoneFailed?.Invoke();
                }
                break;
        }
    }

    /// <summary>
    /// Passes the display's input-level state to the engine, unless a stop is running.
    /// </summary>
    private void OnInputVolume(InputVolumeEvent e) =>
        _post(() => { if (!_disposed && _stop is null) _engine.InputVolume(e); });

    private void OnDefaultInputKept() =>
        _post(() =>
        {
            if (_disposed || Phase is not (ReadingPhase.Reading or ReadingPhase.Paused)) return;
            _inputKept = true;
            _inputKeptTimer?.Dispose();
            // Each notice restarts the 4 s window rather than stacking timers.
            _inputKeptTimer = _clock.CreateTimer(_ => _post(() => { _inputKept = false; Evaluate(); }),
                null, InputKeptDuration, Timeout.InfiniteTimeSpan);
            Evaluate();
        });

    /// <summary>
    /// Without first-audio frames from the engine, null is passed so ready start does not wait on a
    /// frame that never comes.
    /// </summary>
    private void AwaitFirstAudio() => _ready.AwaitFirstAudio(
        EngineSendsFirstAudio ? SubscribeFirstAudio : null,
        () => Phase == ReadingPhase.Reading);

    private Action SubscribeFirstAudio(Action callback)
    {
        // A callback subscribed after first audio runs at once; the returned unsubscribe then has
        // nothing to undo.
        if (_firstAudioSeen)
        {
            callback();
            return () => { };
        }
        _firstAudioCallback = callback;
        // The unsubscribe clears the slot only if it still holds this callback, so it cannot drop
        // a newer subscriber.
        return () => { if (ReferenceEquals(_firstAudioCallback, callback)) _firstAudioCallback = null; };
    }

    private void OnReadyStartStall(int stall)
    {
        // Stall 1 gets a pause and resume as a repair, stall 2 records the pinned device and
        // reports the audio as missing, and any later stall is ignored.
        if (!ReadyStartRepairs || Phase != ReadingPhase.Reading || stall > 2) return;
        if (stall == 2)
        {
            KeepsFailingDeviceId = _audio.PinnedDeviceId;
            if (EngineSendsFirstAudio && !_firstAudioSeen && !FirstAudioMissing)
            {
                FirstAudioMissing = true;
                Evaluate();
                FirstAudioMissed?.Invoke();
            }
            return;
        }

        // The ready start is told of the repair before the pause so its own stall count is not
        // spent by the pause and resume.
        _ready.SuspendForRepair();
        Pause(RALVALIA.Engine.PauseCause.RecoveryExhausted);
        Resume(RALVALIA.Engine.ResumeCause.KeepTalk);
        _ready.TakeRepairPause();
        if (_ready.RepairPending && Phase == ReadingPhase.Reading) AwaitFirstAudio();
    }

    private void OnEngineEvent(EngineEvent e)
    {
        // Read before the event crosses to the UI thread, so Finish knows whether a state
        // change named its cause and whether the reading stopped at its last word.
        if (e is StateChanged { Cause: not null } stopped)
        {
            Volatile.Write(ref _causesKnown, 1);
            if (stopped.State == EngineState.Stopped && EndedCause.IsAtLastWord(stopped.Cause))
                Volatile.Write(ref _endedItself, 1);
        }

        // Notices that carry a phase, a heartbeat row or a Json event are decoded into
        // their own events.
        if (e is EngineNotice { Kind: "7" } phase &&
            EngineJson.TryParsePhase(phase.Json, out var facts))
            e = new PhaseChanged(facts);
        else if (e is EngineNotice { Kind: "10" } heartbeat &&
            EngineJson.TryParseHeartbeatRow(heartbeat.Json, out var textHeartbeat))
            e = textHeartbeat;
        else if (e is EngineNotice { Kind: "12" } jsonEvent &&
            EngineJson.TryParseJsonEvent(jsonEvent.Json, out var detailed) && detailed is not null)
            e = detailed;
        // The generation is read here, on the engine's thread, so an event raised before a Load is
        // dropped on the UI thread even if the Load ran in between.
        var generation = Volatile.Read(ref _generation);
        _post(() =>
        {
            if (generation != _generation) return;
            var running = _stop;
            // While a stop is running, events are parked with their generation and replayed by
            // CompleteStop after Finish, so nothing moves the cursor or bar under the stop itself.
            if (running is not null) { running.Deferred.Add((generation, e)); return; }
            Apply(e);
        });
    }

    private void Apply(EngineEvent e)
    {
        switch (e)
        {
            case WordsHeard heard:
            {
                var (first, end) = ApplyHeard(heard);
                if (first <= end) WordsChanged?.Invoke(first, end);
                break;
            }
            case ScrollTarget target:
                ScrollRequested?.Invoke(target.Offset);
                break;
            case FarBandChanged or FarMainSkipChanged:
                FarReceived?.Invoke(e);
                break;
            // Cursor moves outside Reading and Paused are dropped, so a late move cannot change a
            // finished or idle reading.
            case CursorMoved move when Phase is ReadingPhase.Reading or ReadingPhase.Paused:
            {
                // Paused still moves: the engine keeps evaluating a cursor it is handed
                // while nothing feeds it.
                var (first, end) = Progress.MoveCursor(move.Word);
                if (first <= end) WordsChanged?.Invoke(first, end);
                Evaluate();

                // Tell anyone with a surface of their own that the cursor moved. The
                // surface reports back from its own geometry right after this.
                CursorApplied?.Invoke();
                // The practice stop is flagged once and posted rather than run here, so Stop does
                // not run inside this event.
                if (PracticeAutoStop && !_practiceStopRequested &&
                    PracticeRunRules.SpanCompleted(move.Word, PracticeSpanEnd))
                {
                    _practiceStopRequested = true;
                    _post(() => { if (!_disposed) Stop(); });
                }
                break;
            }
            case PhaseChanged phase:
                _facts = phase.Facts;
                // A phase report that is no longer finishing lifts the hold set by a Finishing
                // state.
                if (!phase.Facts.Finishing) _terminalHold = false;
                Evaluate();
                break;

            // The daemon announces a stop of its own. What ended the reading is in
            // EndedAtLastWord, set before this runs; the surface reads it.
            case StateChanged { State: EngineState.Stopped } when Phase is ReadingPhase.Reading or ReadingPhase.Paused:
                StopAudio();
                CleanUpEndedEngine();
                Finish();
                break;

            // Finishing is deliberately not a release: the reading counts as ended at its
            // last word once it stops.
            case StateChanged { State: EngineState.Finishing }:
                _terminalHold = true;
                break;

            case EngineHeartbeat heartbeat:
                // A daemon that sends these at all sends them from now on; the bar stops
                // assuming the connection is quiet just because nothing has arrived yet.
                ExpectsHeartbeat = true;
                _heartbeatStamp = _clock.GetTimestamp();
                if (heartbeat.LagSeconds is { } lag) _catchUp.NoteLag(lag);
                if (heartbeat.DroppedSeconds is { } dropped) _catchUp.NoteDropped(dropped);
                // The step-down watchdog listens only while Reading, so lag during a pause or stop
                // cannot trigger a model switch.
                if (ModelTiers is not null && Phase == ReadingPhase.Reading)
                    ApplyTierWatchdog(_tierWatchdog.Note(heartbeat.LagSeconds, heartbeat.DroppedSeconds));
                Evaluate();
                break;

            case PracticeSummaryEvent summary when IsPractice:
                PracticeSummary = summary;
                PracticeEvidenceChanged?.Invoke();
                break;

            // A tier acknowledgement names its own state rather than a cause, so it cannot
            // travel as a stop: it must reach the projection that is waiting on it.
            case EngineNotice { Kind: "12" } tier when RALVALIA.Engine.TierJson.TryParseTier(tier.Json, out var row):
                ApplyTierRow(row);
                break;

            // Practice review evidence arrives as a notice after the stop.
            case EngineNotice { Kind: "12" } review when IsPractice &&
                RALVALIA.Core.Done.ReviewParser.TryParse(review.Json, out var reviewEvent) &&
                reviewEvent?.Kind == RALVALIA.Core.Done.ReviewKind.Practice:
                HasPracticeReview = true;
                PracticeEvidenceChanged?.Invoke();
                break;

            // The first audio the engine heard. It has to precede the status evaluation
            // below so the bar leaves its waiting line.
            case FirstAudio:
            {
                // A repeated first audio still wakes a waiting callback but does not raise
                // FirstAudioHeard again.
                var first = !_firstAudioSeen;
                _firstAudioSeen = true;
                _firstAudioWatch?.Dispose();
                _firstAudioWatch = null;
                var hear = _firstAudioCallback;
                _firstAudioCallback = null;
                hear?.Invoke();
                if (!first) break;
                Evaluate();
                FirstAudioHeard?.Invoke();
                break;
            }

            // Keep-talk notices go to the presser.
            case KeepTalkPauseResume pressed:
                _keepTalk.OnPauseResume(pressed);
                break;
            case KeepTalkHold hold:
                _keepTalk.OnHold(hold);
                break;
            case KeepTalkProgress progress:
                _keepTalk.OnProgress(progress);
                break;
            // A keep-talk detection only reassesses the bar; any other error is reported.
            case EngineError error when EngineJson.IsKeepTalkDetection(error.Message):
                Evaluate();
                break;
            case EngineError error:
                Failed?.Invoke(error);
                break;
        }
    }

    private (int First, int End) ApplyHeard(WordsHeard heard)
    {
        if (!string.IsNullOrWhiteSpace(heard.Json))
        {
            var state = EngineJson.ParseHeard(heard.Json);
            // A heard payload that fails to parse changes nothing; (0, -1) is an empty range and
            // raises no WordsChanged.
            if (state is null) return (0, -1);
            return Progress.SetHeard(state.Channel, state.Ranges, state.Strength);
        }

        // Older transcription daemons say where instead, as one contiguous range on the
        // primary channel.
        var primary = Array.Empty<(int, int)>();
        // A range with End not above First counts as nothing heard, and clears the primary
        // channel.
        if (heard.First >= 0 && heard.End > heard.First) primary = [(heard.First, heard.End)];
        return Progress.SetHeard(HeardChannel.Primary, primary, 1.0);
    }

    private void Finish()
    {
        // Ended at last word when the daemon said so, when it was in Finishing, or, for a daemon
        // that never names causes, when the cursor reached the end, e.g. cursor 120 of 120 words.
        EndedAtLastWord = Volatile.Read(ref _endedItself) == 1 ||
            _terminalHold ||
            (Volatile.Read(ref _causesKnown) == 0 && Progress.WordCount > 0 && Progress.Cursor >= Progress.WordCount);
        var (first, end) = Progress.Finish();
        if (first <= end) WordsChanged?.Invoke(first, end);
        // Stopping is cleared before the phase changes so the final status is Finished, not
        // Stopping.
        _stopping = false;
        _ready.Cancel();
        _keepTalk.Reset();
        SetPhase(ReadingPhase.Ended);
    }

    private void ApplyTierWatchdog(TierWatchdogAction action)
    {
        if (ModelTiers is not { } tiers || action == TierWatchdogAction.None) return;
        // A page the reader has already picked a side for is not switched under it,
        // whatever the model is doing.
        if (!tiers.StepDownAllowed) return;

        if (action == TierWatchdogAction.StepDown && tiers.LightModelDirectory is { } light && !_tierPrepareSent)
        {
            // The choice is asked of the engine, not of this reader: it alone holds the
            // session, and it answers with the state that proves the step-down.
            _tierPrepareSent = _engine.TryCommand(RALVALIA.Engine.TierJson.PrepareCommand(light));
            // A delivered prepare waits for the daemon's row; only a refused command or a missing
            // light model is noted at once.
            if (_tierPrepareSent) return;
        }

        // The standard model has nothing under it, or the engine refused the command.
        tiers.NoteRuntimeStepDown();
    }

    /// <summary>
    /// Prepare is confirmation, not execution. Once the daemon answers "prepared" it is
    /// asked to switch; if that second command cannot be delivered, the standard session
    /// is kept.
    /// </summary>
    private void ApplyTierRow(EngineTierRow row)
    {
        // A tier row with no prepare of ours outstanding is ignored.
        if (ModelTiers is not { } tiers || !_tierPrepareSent) return;
        switch (row.State)
        {
            // Delivering the switch leaves _tierPrepareSent set, so the later "switched" or
            // "failed" row is still accepted.
            case "prepared" when _engine.TryCommand(RALVALIA.Engine.TierJson.SwitchCommand(true)):
                break;
            case "prepared":
                _tierPrepareSent = false;
                tiers.NoteRuntimeStepDown();
                break;
            case "switched":
                _tierPrepareSent = false;
                _tierWatchdog.OnStandardModel = false;
                tiers.NoteSwitchedToLight();
                if (Phase is ReadingPhase.Reading or ReadingPhase.Paused) _lightNoteSince = _clock.GetTimestamp();
                Evaluate();
                break;
            case "failed":
                _tierPrepareSent = false;
                tiers.NoteRuntimeStepDown();
                break;
        }
    }

    private void SetPhase(ReadingPhase phase)
    {
        // Setting the same phase again raises no PhaseChanged and leaves the heartbeat clock
        // alone.
        if (Phase == phase) return;
        Phase = phase;
        // Back at rest: a pending prepare is dropped and the model choice is released.
        if (phase is ReadingPhase.Idle or ReadingPhase.Ended && ModelTiers is { } tiers)
        {
            if (_tierPrepareSent)
            {
                _tierPrepareSent = false;
                tiers.NoteRuntimeStepDown();
            }
            tiers.NoteTakeActive(false);
        }
        // The clock restarts where the engine does, so a reading that resumes after a long
        // pause is not reported as lost before its first heartbeat arrives.
        _heartbeatStamp = _clock.GetTimestamp();
        _heartbeatLost = false;
        Evaluate();
        PhaseChanged?.Invoke();
    }

    private bool _practiceStopRequested;
    private bool _beforeStopSent;
    private bool _stopping;
    private bool _stopWhenStarted;
    private bool _disposed;
    private int _generation;
    // The last moment the engine was heard from during a reading that expects it. Held as a
    // raw clock value so a heartbeat costs no allocation, and turned into elapsed time only
    // when the bar is actually evaluated.
    private long _heartbeatStamp;
    private bool _heartbeatLost;

    private void StopEngine()
    {
        if (_beforeStopSent) return;
        // BeforeStop and Engine.Stop run at most once per reading; the flag is reset only by
        // ResetTalkState.
        _beforeStopSent = true;
        // Engine.Stop runs even if a BeforeStop handler throws.
        try { BeforeStop?.Invoke(); }
        finally { _engine.Stop(); }
    }

    private void CleanUpEndedEngine()
    {
        try { StopEngine(); }
        catch (EngineException) { }
        finally { RestorePriority(); }
    }

    private void Evaluate()
    {
        if (_disposed) return;
        var now = _clock.GetTimestamp();
        var seconds = (double)now / _clock.TimestampFrequency;

        // A lost heartbeat only counts while Reading and not stopping; Starting and Paused never
        // report it.
        _heartbeatLost = ExpectsHeartbeat && Phase is ReadingPhase.Reading &&
            !_stopping && _clock.GetElapsedTime(_heartbeatStamp, now) >= HeartbeatTimeout;

        _catchUp.NoteRefusedBlocks(_engine.RefusedBlocks);

        var update = _timeline.Update(BuildInput(), seconds);
        // The next deadline is never below 1 ms, so a timeline change already due fires on the
        // next tick rather than arming a zero timer.
        TimeSpan? next = update.Next is { } n ? TimeSpan.FromSeconds(Math.Max(n - seconds, 0.001)) : null;
        if (Phase == ReadingPhase.Reading && _catchUp.NextChange is { } catchUp &&
            (next is null || catchUp < next.Value)) next = catchUp;
        // The deadline is the earliest of the timeline change, the catch-up change, the end of the
        // light model note and the heartbeat timeout, so the bar is reassessed exactly when any
        // line could change.
        var lightExpires = _lightNoteSince < 0 ? TimeSpan.Zero :
            LightModelNoteFor - _clock.GetElapsedTime(_lightNoteSince, now);
        if (lightExpires > TimeSpan.Zero && (next is null || lightExpires < next.Value))
            next = lightExpires;
        if (_heartbeatLost is false && ExpectsHeartbeat && Phase is ReadingPhase.Reading &&
            !_stopping && (next is null || HeartbeatTimeout - _clock.GetElapsedTime(_heartbeatStamp, now) < next.Value))
            next = HeartbeatTimeout - _clock.GetElapsedTime(_heartbeatStamp, now);
        _deadline.Change(next ?? Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        if (update.Status == Status) return;
        Status = update.Status;
        StatusChanged?.Invoke();
    }

    private ReadingStatusInput BuildInput()
    {
        var paused = Phase == ReadingPhase.Paused;
        var phase = _stopping
            ? ReadingStatusPhase.Stopping
            : Phase switch
            {
                ReadingPhase.Starting => ReadingStatusPhase.Starting,
                ReadingPhase.Reading => ReadyStart.IsLoading && !FirstAudioMissing || AwaitsFirstAudio
                    ? ReadingStatusPhase.Starting : ReadingStatusPhase.Reading,
                ReadingPhase.Paused => ReadingStatusPhase.Paused,
                ReadingPhase.Ended => ReadingStatusPhase.Finished,
                _ => ReadingStatusPhase.Idle
            };
        var reading = phase == ReadingStatusPhase.Reading;
        var health = _heartbeatLost ? RALVALIA.Engine.RecognitionHealth.Lost : _facts.Health;
        // Any health other than Vocal, including a lost heartbeat, shows the reading as holding
        // and finding its place.
        var far = health != RALVALIA.Engine.RecognitionHealth.Vocal;
        var engineSilent = reading && _facts.InputSilent;
        // Engine-reported silence while reading takes precedence over a keep-talk hold cause shown
        // while paused.
        var failure = engineSilent
            ? ReadingStatusInput.BuildFailureLine(KeepTalkCause.AudioInputSilent, paused,
                _host.ResumeKey)
            : ((paused && _keepTalk.HoldCause is { } cause)
                ? ReadingStatusInput.BuildFailureLine(cause, paused, _host.ResumeKey)
                : null);
        return new()
        {
            Phase = phase,
            StartingTitle = "Getting ready…",
            Permission = _host.Permission == MicrophoneAccess.Allowed && _accessDenied
                ? MicrophoneAccess.Denied
                : _host.Permission,
            DisplayIssue = _host.DisplayIssue,
            BlockReason = _host.BlockReason,
            StartFailed = _host.StartFailed,
            Interrupted = engineSilent || reading && _host.BlockReason is not null,
            Reconnecting = _host.Reconnecting || _keepTalk.IsRecovering,
            UncertainInput = _host.UncertainInput,
            NoAudioReached = reading && FirstAudioMissing && !_firstAudioSeen,
            Holding = far || _host.Holding,
            Progress = Progress.Cursor,
            LinesCovered = _host.LinesCovered,
            FindingPlace = ReadingStatusInput.FindingPlaceLine(far, health, false),
            InputKept = _host.InputKept || _inputKept,
            CatchingUp = _catchUp.IsCatchingUp,
            LightModelNote = _lightNoteSince >= 0 && _clock.GetElapsedTime(_lightNoteSince) < LightModelNoteFor,
            FailureLine = failure,
            ResumeKey = _host.ResumeKey,
            ReconnectingMicrophone = _host.ReconnectingMicrophone,
            PausedBlockLine = paused ? _host.PausedBlockLine : null,
            VoiceRevokedLine = _host.VoiceRevokedLine,
            IdleModels = _host.IdleModels
        };
    }
}
