using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>The native <c>SlideSync</c> engine behind the reading-surface seam.</summary>
/// <remarks>
/// The host holds at most one engine and one <see cref="ReadingSession"/>. Every engine event
/// crosses to <c>post</c> before <see cref="JsonEvent"/>.
/// </remarks>
public sealed class EngineSlideSyncHost : ISlideSyncHost, IDisposable
{
    private readonly IReadingEngine engines;
    private readonly ISlideSyncNative native;
    private readonly Action<Action> post;
    private readonly Func<bool> readingUnderWay;
    private readonly IInputDeviceChoice? devices;
    private readonly IMicCalibrationStore? profiles;
    private readonly ISlidePrompter? prompter;
    private readonly Func<CancellationToken, Task<SlideVoiceRefusal>> admitVoice;
    private readonly Func<SlideVoiceRefusal> resumeRefusal;

    private static readonly SlideVoiceRefusal UnverifiedAccess = new(
        "Voice access could not be checked.",
        "Check your connection and the License page in Settings, then try again.",
        OffersLicenseSettings: true);

    private ReadingSession? _session;
    private IEngine? _engine;

    // Engine events raised after Detach (or after a new Attach) are stale and must not reach
    // JsonEvent. Each handler captures its generation and compares it once on the UI thread.
    private int _eventGeneration;
    private Action<EngineEvent>? _eventHandler;
    private bool _attaching;

    // The prompter's close callback, and the generation that tells a late close notification apart.
    private Action? _prompterClosed;
    private bool _prompterOpen;
    private int _prompterGeneration;

    public EngineSlideSyncHost(
        IReadingEngine engines,
        ISlideSyncNative native,
        Action<Action> post,
        Func<bool> readingUnderWay,
        IInputDeviceChoice? devices,
        IMicCalibrationStore? profiles,
        ISlidePrompter? prompter,
        Func<CancellationToken, Task<SlideVoiceRefusal>> admitVoice,
        Func<SlideVoiceRefusal> resumeRefusal)
    {
        this.engines = engines;
        this.native = native;
        this.post = post;
        this.readingUnderWay = readingUnderWay;
        this.devices = devices;
        this.profiles = profiles;
        this.prompter = prompter;
        this.admitVoice = admitVoice;
        this.resumeRefusal = resumeRefusal;
    }

    public event Action<string>? JsonEvent;

    /// <summary>Why the last attach or resume was refused; <c>null</c> when it was not.</summary>
    public SlideVoiceRefusal? Refusal { get; private set; }

    /// <summary>A resume was refused by the voice-access check.</summary>
    public event Action? ResumeRefused;

    /// <summary>Asked by the session before a resume; a check that throws counts as unverified.</summary>
    private bool ResumeAllowed()
    {
        try
        {
            Refusal = resumeRefusal();
        }
        catch (Exception)
        {
            // A wiring that cannot answer is not a yes.
            Refusal = UnverifiedAccess;
        }
        return Refusal is null;
    }

    private void OnResumeRefused() => ResumeRefused?.Invoke();

    // Asks the voice-access premise; a check that fails for any reason but cancellation counts as
    // unverified.
    public async Task<SlideVoiceRefusal?> CheckVoiceAccessAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await admitVoice(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return UnverifiedAccess;
        }
    }

    public async Task<bool> AttachAsync(string talk, string planJson, CancellationToken cancellationToken = default)
    {
        // One attach at a time: a second call while the first is awaiting returns false rather
        // than building a second session.
        if (_attaching)
            return false;
        _attaching = true;
        try
        {
            return await AttachCoreAsync(talk, planJson, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            _attaching = false;
        }
    }

    private async Task<bool> AttachCoreAsync(string talk, string planJson, CancellationToken cancellationToken)
    {
        // Each attempt starts with no refusal, so Refusal is set only when this attempt's voice
        // check said no.
        Refusal = null;
        // The session and the reading state are checked before the voice-access await, so a host
        // already busy never waits on the network.
        if (_session is not null || (readingUnderWay?.Invoke() ?? false))
            return false;

        if (engines.UsesStandInEngine || engines.ReplaysRecording)
            return false;

        var refusal = await CheckVoiceAccessAsync(cancellationToken).ConfigureAwait(true);
        if (refusal is not null)
        {
            Refusal = refusal;
            return false;
        }

        // The voice-access check awaited, so another attach or a reading may have begun meanwhile;
        // both are checked again before an engine is taken.
        if (_session is not null || (readingUnderWay?.Invoke() ?? false))
            return false;

        IEngine engine;
        try
        {
            // Engine loading failures, including a missing or mismatched native library, end the
            // attach with false instead of throwing.
            engine = await engines.Engine.WaitAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is EngineException
                                               or DllNotFoundException
                                               or EntryPointNotFoundException
                                               or BadImageFormatException)
        {
            return false;
        }

        var audio = engines.CreateAudioSource(engine);
        // An engine with no audio source cannot drive slides, so no session is built for it.
        if (audio is null)
            return false;

        var session = new ReadingSession(engine, audio, post);
        // Watch whether the engine hears first audio.
        session.WatchesFirstAudio = true;

        // A resume asks the voice-access premise first.
        session.ResumeAllowed = ResumeAllowed;

        session.FirstAudioHeard += OnHearingChanged;
        session.FirstAudioMissed += OnHearingChanged;
        session.ResumeRefused += OnResumeRefused;

        try
        {
            session.Load(talk);
            if (engine is ITakeStartEngine taking)
            {
                // The next take starts as a talk on the chosen input device with its gain profile.
                var deck = devices?.CurrentId;
                taking.ConfigureNextStart(new TakeStart(TakeKind.Talk, null, deck,
                    profiles?.SetupGainProfile(deck)));
            }
            await session.StartAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is EngineException
                                               or COMException
                                               or InvalidOperationException
                                               or UnauthorizedAccessException)
        {
            // A session that never started is released without reaching the host.
            Forget(session);
            session.Dispose();
            return false;
        }

        // Events from an older generation are dropped; the handler captures this one.
        var eventGeneration = Interlocked.Increment(ref _eventGeneration);
        _engine = engine;
        _eventHandler = notice => OnEngineEvent(notice, eventGeneration);
        engine.EventRaised += _eventHandler;

        var attached = false;
        try
        {
            // A nonzero native result counts as failure, as does a throw; both take the cleanup
            // below.
            attached = native.Attach(engine, planJson) == 0;
        }
        finally
        {
            // Cleanup runs in reverse of setup: unsubscribe, retire the generation, then stop and
            // dispose the session that was never stored.
            if (!attached)
            {
                engine.EventRaised -= _eventHandler;
                _eventHandler = null;
                _engine = null;
                _ = Interlocked.Increment(ref _eventGeneration);
                Forget(session);
                session.Stop();
                session.Dispose();
            }
        }
        if (!attached)
            return false;

        // The session is stored only after the native attach succeeded, so a non-null session
        // always means an attached engine.
        _session = session;
        return true;
    }

    /// <summary>
    /// With no session the host reports Starting. An engine that never reports first audio counts
    /// as Hearing, so the display does not wait on a signal that will not come.
    /// </summary>
    public SlideHearing Hearing =>
        _session is not { } session
            ? SlideHearing.Starting
            : !session.EngineSendsFirstAudio || session.HeardFirstAudio
                ? SlideHearing.Hearing
                : session.FirstAudioMissing
                    ? SlideHearing.NotHearing
                    : SlideHearing.Starting;

    public event Action? HearingChanged;

    private void OnHearingChanged() => HearingChanged?.Invoke();

    private void Forget(ReadingSession session)
    {
        session.FirstAudioHeard -= OnHearingChanged;
        session.FirstAudioMissed -= OnHearingChanged;
        session.ResumeRefused -= OnResumeRefused;
    }

    public bool CanShowPrompter => prompter?.CanOpen ?? false;

    public bool ShowPrompter(Action closed)
    {
        ArgumentNullException.ThrowIfNull(closed);
        // Only one prompter view at a time, and only for an attached session.
        if (prompter is null || _session is not { } session || _prompterOpen)
            return false;
        // Each open gets a fresh generation, so a close callback from an earlier window fails the
        // check in OnPrompterClosed.
        var generation = ++_prompterGeneration;
        _prompterOpen = true;
        _prompterClosed = closed;
        var accepted = false;
        var needsCleanup = true;
        try
        {
            accepted = prompter.TryOpen(session, () => OnPrompterClosed(generation));
            // Reached only if TryOpen returned, whether true or false; a throw leaves needsCleanup
            // set so the partial window is closed.
            needsCleanup = false; // accepted, or the callee owns its own failure cleanup
            return accepted;
        }
        finally
        {
            if (!accepted)
            {
                _prompterOpen = false;
                _prompterClosed = null;
                // A prompter that threw may have left a partly built window; one that declined
                // owns nothing.
                if (needsCleanup)
                    CloseQuietly();
            }
        }
    }

    private void OnPrompterClosed(int generation)
    {
        // A close notification from an earlier or already released view changes nothing.
        if (generation != _prompterGeneration || !_prompterOpen)
            return;
        _prompterOpen = false;
        var closed = _prompterClosed;
        _prompterClosed = null;
        closed?.Invoke();
    }

    /// <summary>Best-effort close; the window may already be gone.</summary>
    private void CloseQuietly()
    {
        try
        {
            prompter?.Close();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException)
        {
            // The native window is already gone.
        }
    }

    public bool ReleaseTake()
    {
        var session = _session;
        if (session is null)
            return false;
        _prompterClosed = null;
        // Bumping the generation before closing makes the close notification raised by
        // CloseQuietly itself a no-op, so the caller's callback is not invoked.
        _prompterGeneration++; // a late notification from the closed window changes nothing
        if (_prompterOpen)
        {
            _prompterOpen = false;
            CloseQuietly();
        }
        // The session survives; Detach disposes it.
        session.Stop();
        return true;
    }

    public bool Command(string commandJson)
    {
        var engine = _engine;
        return engine is not null && native.Command(engine, commandJson) == 0;
    }

    // Detach closes the prompter, retires pending events, releases the engine and disposes the session.
    public void Detach()
    {
        _prompterClosed = null;
        // The callback is cleared and the generation bumped first, so closing the window here
        // never calls back into the caller.
        _prompterGeneration++; // a late notification from the closed window changes nothing
        if (_prompterOpen)
        {
            _prompterOpen = false;
            CloseQuietly();
        }

        // Retire stale raises before native detach; events already posted are dropped on arrival.
        _ = Interlocked.Increment(ref _eventGeneration);

        var engine = _engine;
        if (engine is not null)
        {
            var handler = _eventHandler;
            if (handler is not null)
                engine.EventRaised -= handler;
            _eventHandler = null;

            // Only reached when an engine was attached; Detach with nothing attached only resets
            // state, so repeated calls are harmless.
            native.Detach(engine);
        }
        _engine = null;

        var session = _session;
        if (session is not null)
        {
            _session = null;
            Forget(session);
            session.Stop();
            session.Dispose();
        }
    }

    public void Dispose() => Detach();

    // Slide events cross to post; one raised for an older generation is dropped there.
    private void OnEngineEvent(EngineEvent notice, int generation)
    {
        // Only notices of kind "12" carry slide JSON; other engine events are ignored.
        if (notice is not EngineNotice { Kind: "12" } envelope)
            return;

        var json = envelope.Json;
        if (!IsSlideEvent(json))
            return;

        post(() =>
        {
            // Checked on the posting thread at delivery time, so an event queued before Detach or
            // a new Attach is dropped even though its generation was current when raised.
            if (generation != Volatile.Read(ref _eventGeneration))
                return;
            JsonEvent?.Invoke(json);
        });
    }

    // Only slide events and the engine's answers to a read pass; anything else, or JSON that
    // cannot be parsed, is dropped.
    private static bool IsSlideEvent(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // A JSON array or scalar at the root is rejected even when it parses.
            return root.ValueKind == System.Text.Json.JsonValueKind.Object
                && ((root.TryGetProperty("t", out var type)
                        && type.ValueKind == System.Text.Json.JsonValueKind.String
                        && type.GetString() == "slide")
                    // The engine's answers to a read carry `type` instead.
                    || (root.TryGetProperty("type", out var answer)
                        && answer.ValueKind == System.Text.Json.JsonValueKind.String
                        && answer.GetString() is "live_snapshot" or "element_reveal" or "effect_start" or "item_state"));
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}
