using System;
using System.Threading.Tasks;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>
/// Attaches once to the process engine, reads its voice state and reports the
/// engine's voice notices and state edges on the UI thread through the given
/// post.
/// </summary>
public sealed class VoiceHub : IDisposable
{
    readonly IReadingEngine _engines;
    readonly Action<Action> _post;
    readonly Func<IEngine, IVoiceControl?> _controlFor;
    IEngine? _engine;
    IVoiceControl? _control;
    VoiceSnapshot? _current;
    bool _otherVoice;
    bool _disposed;
    Task? _attach;

    public VoiceHub(IReadingEngine engines, Action<Action> post,
        Func<IEngine, IVoiceControl?>? controlFor = null)
    {
        // Both are required; the voice control factory may be null and then defaults.
        ArgumentNullException.ThrowIfNull(engines);
        ArgumentNullException.ThrowIfNull(post);
        _engines = engines;
        // Posts work to the UI thread.
        _post = post;
        // By default the engine itself is the voice control when it offers one, and the native
        // engine is one over its command hinge.
        _controlFor = controlFor
            ?? (engine => engine switch
            {
                IVoiceControl control => control,
                NativeEngineV1 native => new EngineVoiceControl(new NativeVoiceTransport(native)),
                _ => null,
            });
    }

    /// <summary>
    /// False when there is no engine, no voice control or no snapshot yet.
    /// </summary>
    public bool Available => _control != null && _current != null;

    public IVoiceControl? Control => _control;

    /// <summary>Null until the first snapshot lands.</summary>
    public VoiceSnapshot? Current => _current;

    public bool OtherVoice => _otherVoice;

    public event Action? Changed;

    /// <summary>Another voice moved the shared reading; cleared when recognition settles again.</summary>
    public event Action? OtherVoiceChanged;

    /// <summary>A guided reading's outcome, as the engine reported it.</summary>
    public event Action<GuidedOutcome>? GuidedOutcomeReported;

    /// <summary>
    /// Attaches once; every caller gets the same task.
    /// </summary>
    public Task AttachAsync() => _attach ??= AttachCoreAsync();

    /// <summary>
    /// The result is cached by AttachAsync, so a failed attach is never retried on this hub.
    /// </summary>
    async Task AttachCoreAsync()
    {
        IEngine engine;
        try
        {
            // Resumes on the captured context, so subscribing and the first Refresh run there too.
            engine = await _engines.Engine.ConfigureAwait(true);
        }
        catch (Exception e) when (e is EngineException or
            // A service library that cannot load is an outcome, not a crash.
            System.DllNotFoundException or
            System.EntryPointNotFoundException or
            System.BadImageFormatException or
            System.Text.Json.JsonException)
        {
            // Leaves the control null, so Available stays false and the row stays hidden.
            return;   // hidden row, not a crash
        }
        // Disposed while the engine was loading: no subscription is made, so nothing would need
        // removing.
        if (_disposed) return;
        _engine = engine;
        // Subscribed before the first read, so no notice after the snapshot is missed.
        engine.EventRaised += OnEngineEvent;
        _control = _controlFor(engine);
        Refresh();
    }

    /// <summary>
    /// Re-reads the voice state from the control.
    /// </summary>
    public void Refresh()
    {
        // Without a control, nothing is read and Current stays null.
        if (_disposed || _control == null) return;
        Apply(_control.ReadVoice());
    }

    /// <summary>
    /// Without a control, reports Failed.
    /// </summary>
    public VoiceCommandStatus SetRecognition(VoiceRecognitionSetting setting)
    {
        // Refreshes even on a refusal, so Current matches the control either way.
        var status = _control?.SetRecognition(setting)
            ?? VoiceCommandStatus.Failed;
        Refresh();
        return status;
    }

    /// <summary>
    /// Without a control, reports Failed, exactly as SetRecognition does.
    /// </summary>
    public VoiceCommandStatus ForgetVoice()
    {
        var status = _control?.ForgetVoice()
            ?? VoiceCommandStatus.Failed;
        Refresh();
        return status;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Posted callbacks still queued check _disposed, so they do nothing after this.
        if (_engine != null) _engine.EventRaised -= OnEngineEvent;
    }

    void OnEngineEvent(EngineEvent e)
    {
        if (e is EngineNotice notice)
        {
            // Engine events may arrive on another thread; every state change is posted rather than
            // applied here.
            if (VoiceWire.TryParseStatus(notice, out var snapshot))
                _post(() => Apply(snapshot));
            // A guided reading's outcome, posted like the status.
            else if (VoiceWire.TryParseGuided(notice, out var outcome))
                _post(() => GuidedOutcomeReported?.Invoke(outcome));
            // Another voice moved the reading.
            else if (VoiceWire.TryParseOtherVoice(notice, out var otherVoice))
                _post(() => SetOtherVoice(otherVoice));
            return;
        }
        if (e is not StateChanged change) return;
        // A finished, failed or unknown engine leaves no other voice to report;
        // those edges and Idle re-read the voice state.
        var became = change.State;
        // Other states are ignored here, and Idle re-reads the state without clearing the
        // other-voice flag.
        if (became is EngineState.Unknown or EngineState.Idle or
            EngineState.Done or EngineState.Failed)
            _post(() =>
            {
                if (change.State is EngineState.Unknown or EngineState.Done or EngineState.Failed)
                    SetOtherVoice(false);
                Refresh();
            });
    }

    void Apply(VoiceSnapshot? snapshot)
    {
        if (_disposed) return;
        // Changed fires only when the snapshot differs from the current one; a null snapshot never
        // clears Current.
        if (snapshot is null || Equals(_current, snapshot)) return;
        _current = snapshot;
        Changed?.Invoke();
    }

    void SetOtherVoice(bool value)
    {
        // OtherVoiceChanged fires only on an actual change of the flag.
        if (_disposed || _otherVoice == value) return;
        _otherVoice = value;
        OtherVoiceChanged?.Invoke();
    }
}
