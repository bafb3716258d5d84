using System.Runtime.InteropServices;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>
/// The host's reading feed: an Engine, an <see cref="IAudioSource"/> over it,
/// a <see cref="ReadingSession"/> and the prompter window over the script,
/// all owned and torn down as one. Cursor moves of the session are turned
/// into lit and darkened word events.
/// </summary>
public sealed class GuidedReadingFeed : IGuidedReadingFeed
{
    private readonly IReadingEngine _engines;
    private readonly IGuidedPrompter _prompter;
    private readonly Action<Action> _post;
    private readonly IMicCalibrationSession? _calibration;
    private readonly IInputDeviceChoice? _devices;
    private readonly IMicCalibrationStore? _profiles;
    private readonly TimeProvider _clock;
    private ReadingSession? _session;
    private long _started;              // session clock origin for the cursor rule
    private int _cursor;                // last applied session cursor
    private bool _ending;
    private string? _inputDevice;

    public GuidedReadingFeed(IReadingEngine engines, IGuidedPrompter prompter,
        Action<Action> post, TimeProvider? clock = null,
        IMicCalibrationSession? calibration = null,
        IInputDeviceChoice? devices = null,
        IMicCalibrationStore? profiles = null)
    {
        _engines = engines;
        _prompter = prompter;
        _post = post;
        _calibration = calibration;
        _devices = devices;
        _profiles = profiles;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action<GuidedFeedEvent>? Event;
    public bool IsActive => _session != null;
    public event Action? ActiveChanged;

    /// <summary>
    /// The indices of the script's tokens, in order, as a fresh list per call.
    /// Never null.
    /// </summary>
    public IReadOnlyList<int> CountedWords(string script)
    {
        // Every token index from zero up is counted, so a script of five tokens yields 0, 1, 2, 3,
        // 4, and an empty script yields an empty list.
        ArgumentNullException.ThrowIfNull(script);
        var indices = new List<int>();
        indices.AddRange(Enumerable.Range(0, MockEngine.Tokenize(script).Count));
        return new PluralCursor<int>(indices);
    }

    /// <summary>
    /// Starts one reading at a time. Engine, load and start failures resolve
    /// to a refused start. The source is constructed only at Begin. The
    /// optional calibration session is finished before the session stops.
    /// </summary>
    public async Task<GuidedFeedStart> BeginAsync(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // Only one reading may run; a second Begin while a session is held is refused rather than
        // queued.
        if (_session != null) return GuidedFeedStart.Refused("reading-refused");

        IEngine engine;
        try
        {
            // Engine load failures of the native library surface here and become "unavailable";
            // any other exception type propagates to the caller.
            engine = await _engines.Engine.ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is EngineException or DllNotFoundException
            or EntryPointNotFoundException or BadImageFormatException)
        {
            return GuidedFeedStart.Refused("unavailable");
        }
        var source = _engines.CreateAudioSource(engine);
        if (source is null)
            return GuidedFeedStart.Refused("reading-refused");
        // The device is captured once per reading so the take start and the calibration finish use
        // the same id even if the choice changes mid-reading.
        _inputDevice = _devices?.CurrentId;

        var session = new ReadingSession(engine, source, _post, _clock)
        {
            IsPractice = true
        };
        // Hooked before Load so a stop during any later step still finishes the calibration first.
        session.BeforeStop += OnBeforeStop;
        try
        {
            session.Load(script);
            if (engine is ITakeStartEngine takeStart)
                takeStart.ConfigureNextStart(new TakeStart(
                    TakeKind.Practice,
                    LearnsFromPractice: null,
                    InputDevice: _inputDevice,
                    SetupProfile: _profiles?.SetupGainProfile(_inputDevice)));
        }
        catch (EngineException)
        {
            session.Dispose();
            return GuidedFeedStart.Refused("reading-refused");
        }
        // The session's word count must match the counted words; a mismatch
        // is a refusal.
        if (session.Progress.WordCount != CountedWords(script).Count)
        {
            session.Dispose();
            return GuidedFeedStart.Refused("reading-refused");
        }

        // The session is published before StartAsync so that cursor, phase and failure events
        // raised during start are already routed.
        _session = session;
        ActiveChanged?.Invoke();
        _cursor = 0;
        // The timestamp is taken after the cursor reset, so lit times are measured from the moment
        // the reading became active.
        _started = _clock.GetTimestamp();
        session.CursorApplied += OnCursor;
        session.PhaseChanged += OnPhase;
        session.MicrophoneFailed += OnMicrophoneFailed;
        session.Failed += OnFailed;
        _prompter.Open(session, OnPrompterClosed);

        try
        {
            await session.StartAsync().ConfigureAwait(true);
        }
        catch (COMException)
        {
            Cleanup();
            return GuidedFeedStart.Refused("input-lost");
        }
        catch (EngineException)
        {
            Cleanup();
            return GuidedFeedStart.Refused("listener-error");
        }
        // Cleanup may have run while StartAsync was awaited (the prompter closed or End was
        // called), leaving another or no session; that counts as stopped.
        return ReferenceEquals(_session, session)
            ? GuidedFeedStart.StartedOk
            : GuidedFeedStart.Refused("reading-stopped");
    }

    /// <summary>Tears the reading down. Always returns null.</summary>
    public IReadOnlyDictionary<int, GuidedWordLight>? End()
    {
        Cleanup();
        return null;
    }

    private void OnCursor()
    {
        var s = _session;
        if (s is null) return;
        var cursor = s.Progress.Cursor;
        // An unchanged cursor produces no event, so repeated applies of the same position do not
        // re-light words.
        if (cursor == _cursor) return;                 // stall: nothing to infer
        // Every word in one forward run shares this one time, so a jump from 2 to 5 lights 2, 3
        // and 4 all at the same second.
        var at = _clock.GetElapsedTime(_started).TotalSeconds;
        var from = _cursor;
        _cursor = cursor;
        if (cursor > from)
        {
            for (var i = from; i < cursor; i++)        // forward: light the run
                Event?.Invoke(new GuidedWordLit(new GuidedWordLight(i, at, null, null)));
        }
        else
        {
            // Moving back from 5 to 3 darkens 3 and 4; the word at the new cursor is darkened too
            // because it is no longer passed.
            for (var i = cursor; i < from; i++)        // backward: darken the words passed back
                Event?.Invoke(new GuidedWordDark(i));
        }
    }

    private void OnPhase()
    {
        // Phase changes caused by the teardown's own Stop are not reported as a finished reading.
        if (_ending) return;
        var s = _session;
        if (s is { Phase: ReadingPhase.Ended })
            Event?.Invoke(new GuidedReadingEnded());
    }

    private void OnMicrophoneFailed()
    {
        // Calibration is cancelled even during teardown, unlike the interruption event which is
        // suppressed then.
        _calibration?.Cancel();
        if (_ending || _session is null) return;
        Event?.Invoke(new GuidedInterrupted("input-lost"));
    }

    private void OnFailed(EngineError _)
    {
        _calibration?.Cancel();
        if (_ending || _session is null) return;
        Event?.Invoke(new GuidedInterrupted("listener-error"));
    }

    /// <summary>The prompter window was closed mid-reading.</summary>
    private void OnPrompterClosed()
    {
        if (_ending || _session is null) return;
        _calibration?.Cancel();
        Event?.Invoke(new GuidedInterrupted("reading-stopped"));
    }

    private void OnBeforeStop()
    {
        // Runs before the session stops, so the calibration sees the reading while the microphone
        // is still open.
        if (_calibration is not { } calibration) return;
        calibration.Finish(_inputDevice, _inputDevice is null ? null : _devices?.NameOf(_inputDevice));
    }

    /// <summary>Tear the owned stack down once. Stop first, then close the
    /// window, then dispose the session.</summary>
    private void Cleanup()
    {
        var session = _session;
        if (session is null) return;
        // Set before Stop so events the stop raises are swallowed by the handlers; cleared
        // afterwards so the next reading reports normally.
        _ending = true;
        // Cleared before Stop so a reentrant call returns at the null check and the stack is torn
        // down only once.
        _session = null;
        session.CursorApplied -= OnCursor;
        session.PhaseChanged -= OnPhase;
        session.MicrophoneFailed -= OnMicrophoneFailed;
        session.Failed -= OnFailed;
        // Order matters: stop first, then close the window, then dispose the session.
        session.Stop();
        _prompter.Close();
        session.Dispose();
        _ending = false;
        // Raised after _ending is reset so listeners observe an inactive, fully torn-down feed.
        ActiveChanged?.Invoke();
    }
}
