namespace RALVALIA.Core.Setup;

using System.Runtime.InteropServices;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

/// <summary>
/// Runs the welcome's first-read takes and passes microphone calibration through to one
/// calibration session, which each take finishes when it stops.
/// </summary>
public sealed class FirstReadTakeHost : IFirstReadTakeHost, IMicCalibrationSession, IDisposable
{
    /// <summary>
    /// Compared against a COMException's HResult in BeginAsync to tell a withdrawn microphone
    /// permission from any other device failure.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);

    private readonly IReadingEngine _engines;
    private readonly IFirstReadPrompter _prompter;
    private readonly IInputDeviceChoice _devices;
    private readonly IMicCalibrationStore _store;
    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;
    private readonly IMicCalibrationSession _calibration;
    /// <summary>
    /// True only when the constructor built the calibration session itself, so Dispose never tears
    /// down a session the caller passed in.
    /// </summary>
    private readonly bool _ownsCalibration;

    /// <summary>One take's prompter window. It serves the session (Open/Close and the Load the host
    /// alone sends), and it never decides to pause or stop: the session does.</summary>
    private sealed class PrompterTake : IFirstReadTake, IDisposable
    {
        private readonly IEngine _engine;
        private readonly ReadingSession _session;
        private readonly IFirstReadPrompter _prompter;
        private readonly SetupInputMeter _meter;
        private readonly Action<Action> _post;
        private readonly Action<EngineEvent> _onEngine;

        /// <summary>The take's own word mirror, the same <see cref="ReadingProgress"/> the prompter
        /// keeps, fed only by the engine events posted to this window's pump: <see cref="WordsLit"/>
        /// counts toward the page, the cursor clears a reading that replays behind it, and a heard
        /// event is handed straight on to its bar. Nothing here is judged: the set the engine reports
        /// is what turns gold.</summary>
        private ReadingProgress? _progress;

        /// <summary>
        /// Set once by Dispose; engine events already posted to the pump check it and are dropped
        /// instead of publishing to a closed page.
        /// </summary>
        private bool _disposed;

        /// <summary>Indices the engine's <see cref="WordsLit"/> events reported. Cumulative, because
        /// the engine never retracts what it reported; only a cursor moved back clears the words
        /// behind it.</summary>
        private readonly HashSet<int> _litByEvent = [];

        /// <summary>
        /// Latches the engine's input-silence notice, so repeated notices end the take at most
        /// once.
        /// </summary>
        private bool _inputSilent;
        /// <summary>
        /// The last set handed to LitChanged; Publish compares against it so an unchanged picture
        /// raises no event.
        /// </summary>
        private HashSet<int> _lit = [];

        public PrompterTake(IEngine engine, IAudioSource audio, IFirstReadPrompter prompter,
            SetupInputMeter meter, string? device, Action<Action> post, Action beforeStop)
        {
            _engine = engine;
            _prompter = prompter;
            _meter = meter;
            _post = post;
            InputDeviceId = device;

            // Engine events may arrive off the window's thread, so each is posted to the pump
            // before it touches the progress mirror. The delegate is kept so Dispose can
            // unsubscribe the same instance.
            _onEngine = e => _post(() => Apply(e));
            engine.EventRaised += _onEngine;

            // A practice session with no settings; the host configures device and gain through the
            // engine instead.
            _session = new ReadingSession(engine, audio, post)
            {
                IsPractice = true,
            };
            // BeforeStop is never unsubscribed in Dispose; it runs calibration Finish before the
            // session stops.
            _session.BeforeStop += beforeStop;
            _session.PhaseChanged += OnPhase;
            _session.MicrophoneFailed += OnMicrophoneFailed;
            _session.Failed += OnFailed;
        }

        /// <summary>Which words the screen's shared reading page marks as lit.</summary>
        public event Action<IReadOnlySet<int>>? LitChanged;

        public event Action? PausedChanged;

        public event Action<FirstReadTakeEnd>? Ended;

        public bool IsOver { get; private set; }

        public int CountedWords => _progress?.WordCount ?? 0;

        public string? InputDeviceId { get; }

        public bool IsPaused => _session.Phase == ReadingPhase.Paused;

        /// <summary>The meter's own indicator source: the screen binds the same signal the prompter
        /// shows, so it agrees while the prompter is open and keeps working while it is not.</summary>
        public IInputSignal Signal => _meter;

        public void Load(string script)
        {
            _session.Load(script);
            // The mirror is sized from the session's own word count after Load, so event indices
            // are clamped to the same words the session counts. Events before Load find no mirror
            // and are ignored.
            _progress = new ReadingProgress(_session.Progress.WordCount);
        }

        public void Open() => _prompter.Open(_session, OnPrompterClosed);

        public Task StartAsync() => _session.StartAsync();

        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            // Unsubscribing before closing the prompter and disposing the session keeps any late
            // engine event or phase change from reaching a half-torn-down take.
            _engine.EventRaised -= _onEngine;
            _session.PhaseChanged -= OnPhase;
            _session.MicrophoneFailed -= OnMicrophoneFailed;
            _session.Failed -= OnFailed;

            // Closing here runs OnPrompterClosed, which returns early because _disposed is already
            // set, so disposal is not reported as a Stopped ending.
            _prompter.Close();

            _session.Dispose();
        }

        private void Apply(EngineEvent e)
        {
            if (_disposed || _progress is not { } progress) { return; }

            switch (e)
            {
                case WordsLit lit:
                    // One event's span is the exact range the engine lit, so only those words join
                    // this take's own set.
                    for (var i = Math.Max(0, lit.First); i < Math.Min(lit.End, progress.WordCount); i++)
                    {
                        _litByEvent.Add(i);
                    }
                    break;
                case CursorMoved move:
                    // A cursor placed behind something already lit clears that mark, so a reading
                    // replayed over a phrase must not ride on the strength of an old turn.
                    if (move.Word < progress.Cursor)
                    {
                        // Only words at or past the new cursor are cleared. Words before it stay
                        // lit, because Publish lights everything before the cursor anyway.
                        _litByEvent.RemoveWhere(word => word >= move.Word);
                    }

                    progress.MoveCursor(move.Word);
                    break;
                case WordsHeard heard:
                    ApplyHeard(progress, heard);
                    break;
                case EngineNotice { Kind: "7", Json: { } json }
                when EngineJson.TryParsePhase(json, out var facts):
                    // Input silence reported by the engine ends the take once, as lost input.
                    if (facts.InputSilent && !_inputSilent)
                    {
                        _inputSilent = true;
                        End(FirstReadTakeEnd.InputLost);
                    }
                    // Returning here skips Publish, because an input notice changes no lit word.
                    return;
                default:
                    return;
            }

            // The one published set: engine events, the cursor and the heard mask in union, which is
            // the single source the shared page reads rather than a second judgement of its own.
            Publish();
        }

        private static void ApplyHeard(ReadingProgress progress, WordsHeard heard)
        {
            // A channel-carrying record is the truth when present; a record without one falls back
            // to its own word range, heard as voice.
            if (!string.IsNullOrWhiteSpace(heard.Json))
            {
                if (EngineJson.ParseHeard(heard.Json) is { } state)
                {
                    progress.SetHeard(state.Channel, state.Ranges, state.Strength);
                }
                return;
            }

            (int First, int End)[] span = heard.First >= 0 && heard.End > heard.First
                ? [(heard.First, heard.End)]
                : [];
            progress.SetHeard(HeardChannel.Voice, span, 1.0);
        }

        private void Publish()
        {
            if (_progress is not { } progress) { return; }

            var lit = new HashSet<int>(_litByEvent);
            // Every word before the cursor counts as lit. For example a cursor at 4 lights words 0
            // to 3 even if no WordsLit event named them.
            for (var i = 0; i < Math.Min(progress.Cursor, progress.WordCount); i++) { lit.Add(i); }

            foreach (var (first, end) in progress.RangesOf(HeardChannel.Voice))
            {
                // Heard voice ranges only add words from the cursor on; anything before it is
                // already lit.
                for (var i = Math.Max(first, progress.Cursor); i < end; i++) { lit.Add(i); }
            }

            if (lit.SetEquals(_lit)) { return; }

            _lit = lit;
            LitChanged?.Invoke(lit);
        }

        private void OnPhase()
        {
            if (_disposed) { return; }

            // The session ending finishes the take: completed when its last word is lit, otherwise
            // stopped. Any other phase change is a pause or a resume.
            if (_session.Phase == ReadingPhase.Ended)
            {
                // LastWord needs the last word in the published set. With zero words the index is
                // -1, never present, so an empty script always ends as Stopped.
                End(_lit.Contains(CountedWords - 1) ? FirstReadTakeEnd.LastWord : FirstReadTakeEnd.Stopped);
                return;
            }

            PausedChanged?.Invoke();
        }

        /// <summary>The microphone going away ends the take as soon as the session reports it; the
        /// ending is latched, so a later notice of the same loss changes nothing.</summary>
        private void OnMicrophoneFailed() => End(FirstReadTakeEnd.InputLost);

        private void OnFailed(EngineError error) => End(FirstReadTakeEnd.Failed);

        public void OnPrompterClosed()
        {
            // A take already disposed must not also hear its prompter closing as a second ending.
            if (_disposed) { return; }

            End(FirstReadTakeEnd.Stopped);
        }

        private void End(FirstReadTakeEnd end)
        {
            // Every ending path (session end, microphone loss, engine failure, silence, prompter
            // close) funnels here, so Ended fires exactly once per take.
            if (IsOver) { return; }

            IsOver = true;
            Ended?.Invoke(end);
        }
    }

    /// <summary>Without a calibration session given, this host owns its own engine calibration
    /// session and disposes it; a given one stays the caller's.</summary>
    public FirstReadTakeHost(
        IReadingEngine engines,
        IFirstReadPrompter prompter,
        IInputDeviceChoice devices,
        IMicCalibrationStore store,
        TimeProvider clock,
        Action<Action> post,
        IMicCalibrationSession? calibration = null)
    {
        _engines = engines;
        _prompter = prompter;
        _devices = devices;
        _store = store;
        _clock = clock;
        _post = post;
        _ownsCalibration = calibration is null;
        // A built-in session shares this host's engines, store, devices, clock and pump, so the
        // calibration it finishes matches the device the takes used.
        _calibration = calibration ?? new EngineMicCalibrationSession(engines, store, devices, clock, post);
    }

    public async Task<FirstReadBegin> BeginAsync(FirstReadTakeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        IEngine engine;
        // ConfigureAwait(true) keeps the rest of BeginAsync on the caller's context, where the
        // take's prompter is opened and its events are posted.
        try { engine = await _engines.Engine.ConfigureAwait(true); }

        catch (Exception ex) when (
            ex is RALVALIA.Engine.EngineException or DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException)
        {
            // A missing or faulting engine is a calm refusal, never an error dialog.
            return FirstReadBegin.Refused("reading-refused");
        }

        var source = _engines.CreateAudioSource(engine);
        // A refusal here happens before any take exists, so there is nothing to dispose or stop.
        if (source is null) { return FirstReadBegin.Refused("reading-refused"); }

        var meter = new SetupInputMeter(_clock);
        // The meter is fed directly from raw audio blocks, so the indicator works whether or not
        // the prompter window is open.
        source.BlockReady += (block, format, _) => meter.Ingest(block, format);

        // The device is read once, so calibration Finish, the take start and the gain lookup all
        // use the same id even if the choice changes mid-take.
        var device = _devices.CurrentId;
        PrompterTake? take = null;
        try
        {
            take = new PrompterTake(engine, source, _prompter, meter, device, _post,
                beforeStop: () => _calibration.Finish(device, device is null ? null : _devices.NameOf(device)));
            take.Load(request.Script);

            // The chosen device and its remembered level ride on this start, read from the store.
            if (engine is ITakeStartEngine startEngine)
            {
                // This must come after Load and before StartAsync, since it configures only the
                // next start.
                startEngine.ConfigureNextStart(new TakeStart(
                    TakeKind.OrdinaryRead,
                    LearnsFromPractice: null,
                    device,
                    device is null ? null : _store.SetupGainProfile(device)));
            }

            // The prompter opens before the session starts, so its window is up when the first
            // engine events arrive.
            take.Open();
            await take.StartAsync().ConfigureAwait(true);
        }
        catch (COMException ex)
        {
            take?.Dispose();
            // After a device failure the engine may still be running, so it is stopped. Stop
            // errors are swallowed so the refusal still returns.
            StopQuietly(engine);

            // A microphone permission taken away between the page's check and this start asks for
            // it again; any other device failure is lost input.
            return FirstReadBegin.Refused(ex.HResult == AccessDenied ? "needs-permission" : "input-lost");
        }
        catch (RALVALIA.Engine.EngineException)
        {
            take?.Dispose();

            // The engine is not stopped on this path, only the take is disposed.
            return FirstReadBegin.Refused("reading-refused");
        }

        // A take that already ended while starting is not a take the screen should run.
        if (take.IsOver)
        {
            take.Dispose();

            return FirstReadBegin.Refused("reading-refused");
        }

        return FirstReadBegin.Started(take);
    }

    /// <summary>Starts the calibration session this host's takes finish when they stop.</summary>
    public void Start() => _calibration.Start();

    public void Finish(string? fallbackDeviceId, string? fallbackDeviceName)
        => _calibration.Finish(fallbackDeviceId, fallbackDeviceName);

    public void Cancel() => _calibration.Cancel();

    /// <summary>A take that was already on its way to stopping must not also throw out of the
    /// screen's error path, which has nobody above it to catch a setup page's teardown failing.</summary>
    private static void StopQuietly(IEngine engine)
    {
        try { engine.Stop(); }
        catch (RALVALIA.Engine.EngineException) { }
    }

    public void Dispose()
    {
        // A caller-supplied calibration session is left running; only one this host created is
        // disposed.
        if (_ownsCalibration && _calibration is IDisposable disposable) { disposable.Dispose(); }
    }
}
