using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Engine;

/// <summary>The production engine: <c>ralvalia_engine.dll</c>, driven through its C ABI.</summary>
/// <remarks>
/// One native call per method, in the one order the facade promises (load → start → push
/// → stop). The native decoder and spotter are single-threaded internally, and every push
/// here comes from that single realtime capture callback, so this class adds no locking
/// around the engine.
/// </remarks>
public sealed partial class NativeEngineV1 : IEngine, IDisposable, ITakeStartEngine, ICalibrationEngine, IScriptLearningEngine
{
    /// <summary>The one place the engine's DLL name is spelled.</summary>
    private const string Library = "ralvalia_engine";

    /// <summary>RALVALIA_ENGINE_ERR_STATE: the call is wrong for the size.</summary>
    private const int ErrorState = -2;

    /// <summary>RALVALIA_ENGINE_ERR_BUFFER: the tokens document outgrew its buffer between sizing and copying.</summary>
    private const int ErrorBuffer = -5;

    /// <summary>RALVALIA_ENGINE_ERR_FULL: a bounded queue refused the block.</summary>
    private const int ErrorFull = -6;

    /// <summary>
    /// The cached load: what it was asked with, what it returned, and that the engine holds
    /// what it returned.
    /// </summary>
    private readonly ScriptLoadCache _loaded;

    /// <summary>
    /// Protects the engine's per-take script slot: load, pristine lookup, and start all observe
    /// the same native state and must not run concurrently.
    /// </summary>
    private readonly Lock _startGate = new();

    /// <summary>
    /// Events can arrive from the native callback as soon as the DLL is loaded, even
    /// before <c>ralvalia_engine_create</c> hands back its handle - so the handle is pinned
    /// from the start, and the same pinned object is what the callback receives.
    /// </summary>
    private GCHandle _self;

    /// <summary>The ABI handle; zero once destroyed.</summary>
    private nint _engine;

    /// <summary>The host's diagnostic writer, or null.</summary>
    private TextWriter? _trace;

    /// <summary>Pushed blocks the native engine refused because its audio queue was full.</summary>
    private long _refusedBlocks;

    /// <summary>Whether the capture path is accepting audio right now.</summary>
    private volatile bool _listening;

    private bool _starting;

    /// <summary>
    /// The detailed load is newer than ralvalia_engine.dll 1.1: when its export is absent the load
    /// falls back to the plain one ONCE, and every later take uses the plain export. The default
    /// session never carries a saved title, so nothing is lost in the meantime.
    /// </summary>
    private bool _loadScript2Missing;

    /// <summary>The next take only: what the next <see cref="Start"/> configures the word
    /// layer with. Null means none was configured - the plain <c>ralvalia_engine_start</c> -
    /// and once it has launched, the take owns it; a second <see cref="Start"/> without a new
    /// one hands the word layer back to the classic windows.</summary>
    private TakeStart? _nextStart;

    /// <summary>
    /// The spelled-learning load (word-list 2.7, engine 2.5.0) is what the library ships by
    /// default: when its export is absent the load falls back ONCE to the previous exports and
    /// never asks again; the fallback decision lives in <see cref="LoadScriptWithLearning"/>.
    /// </summary>
    private bool _loadScript3Missing;

    /// <summary>
    /// What the currently loaded table was learned under, so a cache hit (<c>_loaded</c>) is
    /// withdrawn exactly when the learning has CHANGED, and a late correction from an older
    /// take can neither re-arm the current take nor force a useless reload.
    /// </summary>
    private ScriptLearningPayload? _appliedLearning;

    /// <summary>The learning a payload was built from never changes for the same finding, so
    /// building is a map lookup, not a reconciliation.</summary>
    private Func<string, ScriptLearningPayload?>? _learningPayloadProvider;

    /// <summary>
    /// Slack added to a reported size before retrying - the same reasoning as the Go
    /// wrapper's <c>snapshotSlack</c>: rebuilding the engine's document can grow between the
    /// sizing call and the copy.
    /// </summary>
    private const int SnapshotSlack = 4096;

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_load_script(nint engine, byte* utf8, nuint length);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_load_script2(nint engine, byte* utf8, nuint length, byte* savedTitleOrNull);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_copy_tokens_json(nint engine, byte* buffer, nuint capacity, nuint* needed);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_copy_snapshot_json(nint engine, byte* buffer, nuint capacity, nuint* needed);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_set_word_geometry(nint engine, float* wordCenterY, int count, ulong layoutEpoch);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_report_viewport(nint engine, double displayOffset, double viewportHeight, ulong layoutEpoch, long qpc);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_start(nint engine);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_flush_for_termination(nint engine);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_push_audio(nint engine, float* interleaved, uint frames, uint channels, uint sampleRate, long qpcFirstFrame);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_stop(nint engine);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void ralvalia_engine_destroy(nint engine);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_create(
        string configJson, delegate* unmanaged[Cdecl]<RalvaliaEvent*, void*, void> callback, void* user, out nint engine);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_load_model(nint engine, byte* onnx, nuint length, string modelJson);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_load_script3(nint engine, byte* utf8, nuint length, string requestJson);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_start2(nint engine, string requestJson);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_command(nint engine, string commandJson);

    /// <summary>
    /// Creates the engine, loads its model (the model JSON names its directory) and hands it the
    /// licence token, if any; a refused create or load throws.
    /// </summary>
    public unsafe NativeEngineV1(string createConfiguration, string modelJson, string? licenseToken)
    {
        _loaded = new ScriptLoadCache();
        _self = GCHandle.Alloc(this);
        int status = ralvalia_engine_create(createConfiguration, &OnEvent, (void*)GCHandle.ToIntPtr(_self), out _engine);
        if (status != 0 || _engine == 0)
        {
            _engine = 0;
            _self.Free();
            Check(status != 0 ? status : ErrorState);
        }
        status = ralvalia_engine_load_model(_engine, null, 0, modelJson);
        if (status != 0)
        {
            Dispose();
            Check(status);
        }
        if (licenseToken is not null) SetLicense(licenseToken);
    }

    internal nint Handle => _engine;

    /// <inheritdoc />
    /// <remarks>
    /// Null until a take has loaded a script — and stubs and a binary without the spelled-out
    /// learning stay null — never a guess.
    /// </remarks>
    public ScriptLearningInfo? ScriptLearningInfo { get; private set; }

    /// <summary>
    /// Supplies the learning for the loaded table's rule input hash, read between the two
    /// loads. Assigning it also withdraws the loaded script, because what the next load has to
    /// carry has changed.
    /// </summary>
    public Func<string, ScriptLearningPayload?>? LearningPayloadProvider
    {
        get => _learningPayloadProvider;
        set
        {
            _learningPayloadProvider = value;
            // Changing the provider changes what a load must carry, so the cached load is dropped
            // even if the same script is loaded next.
            InvalidateScriptLearning();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The owner calls this on a word-list hot-swap: a cached rule output must not skip the
    /// second load that applies the slot's new learning.
    /// </remarks>
    public void InvalidateScriptLearning() => _loaded.Clear();

    public event Action<EngineEvent>? EventRaised;

    public TextWriter? Trace
    {
        get => _trace;
        // Wrapped in a synchronized writer because native callbacks and host calls write to it
        // from different threads.
        set => _trace = value is null ? null : TextWriter.Synchronized(value);
    }

    /// <summary>
    /// Whether the library at <paramref name="library"/> is a genuine ralvalia_engine: it exports
    /// the contract's version entry.
    /// </summary>
    public static bool IsAvailable(nint library)
        => NativeLibrary.TryGetExport(library, "ralvalia_engine_api_version", out _);

    public IReadOnlyList<ScriptToken> LoadScript(string script) => LoadScript(script, null);

    public IReadOnlyList<ScriptToken> LoadScript(string script, string? savedTitle)
    {
        // Serialise the whole observe-load-cache-start decision. The check itself needs the
        // same lock as Start: a take loads the script at one call site and starts it at
        // another, so testing _starting outside the lock leaves a window in which a start
        // lands between the row-keyed lookup below and this load and silently re-tokenises a
        // half-prepared slot. Re-entrancy into the engine while this runs is the caller's
        // contract: the lock brackets exactly the load.
        using var startScope = _startGate.EnterScope();
        return LoadScriptWhileNotStarting(script, savedTitle);
    }

    private IReadOnlyList<ScriptToken> LoadScriptWhileNotStarting(string script, string? savedTitle)
    {
        long started = Stopwatch.GetTimestamp();
        // A learning change since the last load must defeat the cache: if the provider now returns
        // a different payload for the loaded hash than the one applied, the cached tokens no
        // longer match what a reload would produce. The comparison is by reference or record
        // equality of the payload, so the provider must return the same object for an unchanged
        // finding.
        if (ScriptLearningInfo is { } current
            && LearningPayloadProvider?.Invoke(current.TokensSha) != _appliedLearning)
        {
            _loaded.Clear();
        }
        // A cache hit returns without touching the engine, so it is only valid while the engine
        // still holds that exact script; Start, a refused Stop and every learning change clear the
        // cache for that reason.
        if (_loaded.TryGet(script, savedTitle, _listening, out var cached))
        {
            _trace?.WriteLine(string.Create(
                CultureInfo.InvariantCulture, $"{Stopwatch.GetTimestamp()} load_script cached words={cached.Count} ms=0"));
            return cached;
        }

        // The engine holds one pristine per take: a load while its word pass is up
        // re-tokenises a half-prepared slot under the new words. A correction may have changed
        // the script since the table was loaded, so this is not a debug guard - fail loudly
        // instead of tokenising. The host reloads strictly between takes.
        if (_starting)
        {
            _trace?.WriteLine(string.Create(
                CultureInfo.InvariantCulture, $"{Stopwatch.GetTimestamp()} load_script refused: a take is starting"));
            throw new EngineException(
                ErrorState,
                "A take is starting with the script loaded before it; another script can load once that start has returned.");
        }
        // Cleared before the native load so a load that throws part way leaves no stale claim that
        // the engine holds the previous script.
        _loaded.Clear();

        var utf8 = Encoding.UTF8.GetBytes(script);
        string tokensJson;
        unsafe
        {
            // The text stays pinned across both loads so the second, learning-carrying load reuses
            // the same pointer and length without copying the script again.
            fixed (byte* textPointer = utf8)
            {
                // One load feeds the engine its learning: the rule input hash, the accepted
                // aliases, and the spelled last names - so those words receive the same script
                // edit marks as their canonical forms and the edit diff needs no course
                // correction for them (v2.5.0, word-list 2.7).
                Check(LoadScriptWithLearning(textPointer, (nuint)utf8.Length, savedTitle, null));

                tokensJson = CopyTokensJson();
                ScriptLearningInfo = ScriptLearning.ParseInfo(tokensJson);
                // The provider returns the one learning object its finding shares, so the
                // reloading overload is skipped exactly when the first load learned nothing -
                // and the second load runs with the very payload the second parse described.
                _appliedLearning = ScriptLearningInfo is { } first
                    ? LearningPayloadProvider?.Invoke(first.TokensSha) : null;
                // The second load runs only when the payload carries aliases or learned forms; a
                // payload with neither would reproduce the first load, so it is skipped.
                if (_appliedLearning is { AliasesJson: not null } or { LearnedFormsJson: not null })
                {
                    Check(LoadScriptWithLearning(textPointer, (nuint)utf8.Length, savedTitle, _appliedLearning));
                    tokensJson = CopyTokensJson();
                    // ScriptLearningInfo is re-read from the second document, so it always
                    // describes the table the engine now holds, matching _appliedLearning.
                    ScriptLearningInfo = ScriptLearning.ParseInfo(tokensJson);
                }
            }
        }
        var tokens = ParseTokens(tokensJson);
        _loaded.Store(script, savedTitle, tokens);
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} load_script words={tokens.Count} ms={Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0}"));
        return tokens;
    }

    private unsafe int LoadScriptWithLearning(
        byte* text, nuint length, string? savedTitle, ScriptLearningPayload? payload)
    {
        // Once the learning export is found missing, every later load goes straight to the older
        // exports without paying for another failed lookup.
        if (!_loadScript3Missing)
        {
            try
            {
                return ralvalia_engine_load_script3(_engine, text, length, ScriptLearning.Request(savedTitle, payload));
            }
            catch (EntryPointNotFoundException)
            {
                _loadScript3Missing = true;
            }
        }
        // On the fallback path the payload is dropped: the older exports cannot carry learning, so
        // a library without load_script3 loads the script unlearned.
        return LoadScriptNative(text, length, savedTitle);
    }

    /// <summary>
    /// After the pristine-load fallback has been decided, ordinary LoadScript calls must keep the
    /// old 1.1-compatible text-only load path instead of paying for and waiting on a second
    /// titled-to-plain fallback every time. Session passes no title and stays on the plain export;
    /// the detailed export remains the fast path for a title it actually declares.
    /// </summary>
    private unsafe int LoadScriptNative(byte* text, nuint length, string? savedTitle)
    {
        // A null title always takes the plain export, so a session without a title never reaches
        // load_script2 and never discovers whether it exists.
        if (savedTitle is null || _loadScript2Missing)
        {
            return ralvalia_engine_load_script(_engine, text, length);
        }
        // A NUL cannot ride a NUL-terminated ABI string, so it is scrubbed rather than
        // truncating the title mid-word.
        var safe = savedTitle.Replace("\0", "", StringComparison.Ordinal);
        // The explicit terminator is appended because the export reads the title as a
        // NUL-terminated C string from a raw pointer, not from a marshalled string.
        var withTerminator = Encoding.UTF8.GetBytes(safe + "\0");
        fixed (byte* title = withTerminator)
        {
            try
            {
                return ralvalia_engine_load_script2(_engine, text, length, title);
            }
            catch (EntryPointNotFoundException)
            {
                _loadScript2Missing = true;
                // The same text pointer is reused for the plain load, so the title is lost but the
                // script still loads on this first fallback.
                return ralvalia_engine_load_script(_engine, text, length);
            }
        }
    }

    public unsafe void SetWordGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch)
    {
        // GetPinnableReference on an empty span yields a null reference, so an empty geometry
        // passes a null pointer with count zero.
        fixed (float* pointer = &wordCenterY.GetPinnableReference())
        {
            Check(ralvalia_engine_set_word_geometry(_engine, pointer, wordCenterY.Length, layoutEpoch));
        }
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} geometry epoch={layoutEpoch} count={wordCenterY.Length} first={(wordCenterY.Length > 0 ? wordCenterY[0] : 0)} last={(wordCenterY.Length > 0 ? wordCenterY[^1] : 0)}"));
    }

    public void ReportViewport(double displayOffset, double viewportHeight, ulong layoutEpoch, long qpc)
    {
        Check(ralvalia_engine_report_viewport(_engine, displayOffset, viewportHeight, layoutEpoch, qpc));
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{qpc} viewport epoch={layoutEpoch} offset={displayOffset:F1} height={viewportHeight:F1}"));
    }

    /// <summary>SPEC v1.6 §5: one command per strip layout. Status -2 = absent export
    /// (a v1.6 binary always has it); anything else other than 0 throws.</summary>
    public StripGeometry? ConfigureStrip(StripConfiguration strip)
    {
        // Default mode sends no "lead_lines" key at all: a v1.6 binary then selects its own
        // canonical lead-in (SPEC §5; the accepted v2.0.2 curve answer is an absent key).
        var leadField = strip.LeadLines is { } leadLines
            ? string.Create(CultureInfo.InvariantCulture, $",\"lead_lines\":{leadLines}")
            : "";
        // LeadLineHeights is what a ConfigureStrip reports back for a custom calculator
        // (EngineJson.ParseStrip) but never travels out it: it is derived, not asked for.
        // The "cmd":"strip" wire keeps the v1.8 four keys exactly (SPEC v2.0.0 §5).
        var json = string.Create(CultureInfo.InvariantCulture,
            $"{{\"cmd\":\"strip\",\"lines\":{strip.Lines},\"pitch\":{strip.Pitch},\"line_height\":{strip.LineHeight},\"viewport_height\":{strip.ViewportHeight}{leadField}}}");
        int status = ralvalia_engine_command(_engine, json);
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} strip lines={strip.Lines} pitch={strip.Pitch} height={strip.LineHeight} viewport={strip.ViewportHeight} status={status}"));
        // ErrorState is read as an absent strip command: the caller gets null instead of an
        // exception and no snapshot is read.
        if (status == ErrorState) return null;     // export absent: v1.5-era binary
        Check(status);
        // The resulting strip geometry is read back from the engine's snapshot, not from the
        // command's status.
        return EngineJson.ParseStrip(CopySnapshotJson());
    }

    public void ReportContentHeight(double height)
    {
        // Advisory: the host drives the strip itself and asks for corrections only on a
        // passive resize (SPEC v2.0.0 §8). -2 = absent export (a v1.8 binary): traced but
        // not checked, exactly as strip/place degrade.
        int status = ralvalia_engine_command(_engine,
            string.Create(CultureInfo.InvariantCulture, $"{{\"cmd\":\"layout\",\"content_height\":{height}}}"));
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} layout content={height:F1} status={status}"));
        // ErrorState is tolerated here as well; any other nonzero status throws.
        if (status != ErrorState) Check(status);
    }

    public void ConfigureNextStart(TakeStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        _nextStart = start;
    }

    /// <inheritdoc />
    /// <remarks>Ungated, like <see cref="FarClick"/> and <see cref="Pause()"/>: usable while
    /// capturing, which is exactly when the host runs a check. The native constants are
    /// RALVALIA_ENGINE_CALIBRATION_* and RALVALIA_ENGINE_DEVICE_HOTKEY.</remarks>
    public void Calibration(string action) => Calibration(action, null, null);

    /// <summary>Starts a calibration attempt, optionally with the hotkey device handed over and
    /// the device/microphone names to file the finished calibration under (SPEC v1.7 §7; both
    /// default inside the binary when omitted).</summary>
    public void Calibration(string action, string? device, string? name)
        => Check(ralvalia_engine_command(_engine, TakeCommands.Calibration(action, device, name)));

    public void Start()
    {
        // Gate the whole start-and-load sequence, but never sit behind a load: a capture-device
        // switch lets the old WASAPI callback keep entering PushAudio while the host starts a new
        // native geometry sequence. Holding _startGate across LoadScript would destroy that
        // cross-device continuity behind a text-tokenisation job. LoadScript observes _starting
        // under this same lock and fails loudly if it sneaks in between the outer load and start.
        using (_startGate.EnterScope())
        {
            // Only the flag is set under the lock; the lock is released before the native start so
            // a concurrent PushAudio or other call is never blocked behind it, while LoadScript
            // still sees the flag under the same lock.
            _starting = true;
        }
        try
        {
            long launchStarted = Stopwatch.GetTimestamp();
            // The script slot is per-take: a start consumes the loaded table.
            var stripJson = Interlocked.Exchange(ref _nextStart, null)?.ToJson().ToJsonString();
            int launchStatus = stripJson is null
                ? ralvalia_engine_start(_engine)
                : ralvalia_engine_start2(_engine, stripJson);
            // The native side consumed the loaded table the moment the launch was accepted, so
            // the cache must stop claiming it - a later identical load has to run rather than
            // being answered from a slot that is now empty.
            if (launchStatus == 0) _loaded.Clear();
            Check(launchStatus);
            // Set only after Check succeeds, so a failed start leaves the flag as it was; the flag
            // is part of the cache key in LoadScript.
            _listening = true;
            _trace?.WriteLine(string.Create(
                CultureInfo.InvariantCulture,
                $"{Stopwatch.GetTimestamp()} start ms={Stopwatch.GetElapsedTime(launchStarted).TotalMilliseconds:F0}"));
        }
        finally
        {
            // Reset in finally so a start that throws still lets later loads through instead of
            // refusing them forever.
            using (_startGate.EnterScope())
            {
                _starting = false;
            }
        }
    }

    public unsafe void PushAudio(ReadOnlySpan<float> interleaved, AudioFormat format, long qpcFirstFrame)
    {
        int status;
        fixed (float* pointer = &interleaved.GetPinnableReference())
        {
            // Frames are total samples divided by channel count; for example 960 interleaved
            // samples in stereo are 480 frames. A zero channel count would throw
            // DivideByZeroException here.
            status = ralvalia_engine_push_audio(_engine, pointer,
                (uint)(interleaved.Length / format.Channels),
                (uint)format.Channels, (uint)format.SampleRate, qpcFirstFrame);
        }
        // Only ErrorFull is acted on; any other nonzero status from push is ignored rather than
        // thrown, so the capture callback never raises.
        if (status == ErrorFull)
        {
            // The boundary is non-blocking (SPEC §1.4): the block is dropped, not queued or
            // waited on, because blocking the WASAPI callback would starve the OS thread for
            // the whole processing of an event. Counted, so a host can see telemetry was
            // degraded; transcription itself is not broken.
            Interlocked.Increment(ref _refusedBlocks);
        }
    }

    /// <summary>Pushed blocks the native engine refused because its audio queue was full.</summary>
    public long RefusedBlocks => Interlocked.Read(ref _refusedBlocks);

    public void Pause() => Pause(PauseCause.User);

    public void Resume() => Resume(ResumeCause.User);

    /// <inheritdoc />
    /// <remarks>Rides <c>ralvalia_engine_command</c> — 1.2 came as an ADDITIVE
    /// change, so a host built against 1.1 reads <c>-2</c> ("Absent export") and must fall
    /// back to the flags it has always had. Ungated, like <see cref="FarClick"/>.</remarks>
    public void Pause(PauseCause cause) => CommandIfSupported(EngineCommands.Pause(cause));

    /// <inheritdoc />
    /// <remarks>The same ungated degradation as <see cref="Pause(PauseCause)"/>.</remarks>
    public void Resume(ResumeCause cause) => CommandIfSupported(EngineCommands.Resume(cause));

    /// <inheritdoc />
    /// <remarks>Ungated, like <see cref="Pause(PauseCause)"/>: the report is about a device
    /// that is no longer there, and precisely when that happens the host is — as far as any
    /// flag is concerned — not listening. A false (-2: absent export) means the host runs a
    /// 1.2 .dll against a 1.1 native library: it can degrade, but cannot correct the flags.</remarks>
    public bool CaptureStopped(CaptureStop stop)
    {
        string json = EngineCommands.CaptureStopped(stop);
        int status = ralvalia_engine_command(_engine, json);
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} capture_stopped cause={stop.Cause} signal={stop.Signal} present={stop.DevicePresent} status={status}"));
        // Any nonzero status, not only an absent export, reports false; nothing throws.
        return status == 0;
    }

    /// <inheritdoc />
    public void InputVolume(InputVolumeEvent e)
    {
        int status = ralvalia_engine_command(_engine, EngineCommands.InputVolume(e));
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} input_volume {e.Kind} uid={e.Uid} db={e.Db} wrote={e.Wrote} status={status}"));
    }

    public void FarClick(FarClickOrigin origin)
    {
        // Handwritten JSON keeps the ABI free of any serialisation framework: the contract is
        // one field, and the host already assembles this exact shape for its Go binding.
        string wire = FarClickOriginWire.Wire(origin);
        CommandIfSupported($"{{\"cmd\":\"far_click\",\"origin\":\"{wire}\"}}");
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture, $"{Stopwatch.GetTimestamp()} far_click origin={wire}"));
    }

    /// <summary>
    /// One permission-like command authored by a 1.2 binding, degrading like <see cref="FarClick"/>
    /// and <see cref="Pause(PauseCause)"/>: -2 is the ABI's absent-export code, and the host
    /// that runs a 1.2 .dll against a 1.1 native library has NOT paused nor been given the
    /// permission - it keeps transcribing, exactly what such a host did before 1.2.
    /// </summary>
    private void CommandIfSupported(string json)
    {
        int status = ralvalia_engine_command(_engine, json);
        // ErrorState is swallowed so a library without the command behaves as if it was never
        // sent; other failures still throw.
        if (status != ErrorState) Check(status);
    }

    public void Stop()
    {
        // Cleared before the native stop so a later load already keys the cache as not listening,
        // even when stop fails.
        _listening = false;
        int status = ralvalia_engine_stop(_engine);
        // A stop the engine refused leaves its slot in doubt, so the cache stops claiming it.
        if (status != 0) _loaded.Clear();
        Check(status);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handle is freed once and destroy is never called
        // on zero.
        if (_engine == 0) return;
        ralvalia_engine_destroy(_engine);
        _engine = 0;
        // The pinned handle is freed only after destroy, since the callback receives it and may
        // fire until the engine is gone.
        _self.Free();
    }

    /// <inheritdoc />
    /// <remarks>The one seam that reaches <c>ralvalia_engine_flush_for_termination</c> (SPEC v2.1
    /// §8,3; an L2 native v3.8): the process host ends a take at capture's end and earns a
    /// ledger-refused session-end flush before <see cref="Dispose"/> destroys the engine.
    /// False is legitimate after a boot failure (no trust hydrated) and against a v2.0
    /// library (no flush export - -2; the legacy host then needs none).</remarks>
    public bool FlushForTermination()
    {
        if (_engine == 0) return false;
        try
        {
            // Any nonzero status returns false, the same as a missing export.
            return ralvalia_engine_flush_for_termination(_engine) == 0;
        }
        catch (EntryPointNotFoundException)
        {
            // A v2.0 library: the legacy host needs no flush at all.
            return false;
        }
    }

    /// <summary>One UTF-8 JSON command through the ABI's command hinge (SPEC v1.7 §7).</summary>
    /// <returns>Whether the engine answered 0; the status itself goes to the trace.</returns>
    public bool TryCommand(string json)
    {
        int status = ralvalia_engine_command(_engine, json);
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} command status={status}"));
        return status == 0;
    }

    public string SnapshotJson() => CopySnapshotJson();

    private unsafe string CopySnapshotJson()
    {
        nuint needed = 0;
        int status = ralvalia_engine_copy_snapshot_json(_engine, null, 0, &needed);
        if (status != ErrorBuffer) Check(status);

        for (var attempt = 0; attempt < 8; attempt++)
        {
            // The buffer is sized from the last reported length plus SnapshotSlack, so a document
            // that grew by up to 4096 bytes since that report still fits in one copy.
            var output = new byte[(int)needed + SnapshotSlack];
            nuint written = 0;
            fixed (byte* pointer = output)
            {
                status = ralvalia_engine_copy_snapshot_json(_engine, pointer, (nuint)output.Length, &written);
            }
            if (status == 0)
            {
                // The ABI writes a terminating NUL; it is not part of the document.
                return Encoding.UTF8.GetString(output.AsSpan(0, Math.Max(0, (int)written - 1)));
            }
            if (status != ErrorBuffer) Check(status);
            // On ErrorBuffer the engine reports the size it now needs through written, so the next
            // attempt sizes from that rather than from the stale first answer; after eight
            // refusals the loop gives up and throws.
            needed = written;
        }
        throw new EngineException(ErrorBuffer, "ralvalia_engine_copy_snapshot_json: the snapshot kept outgrowing its buffer.");
    }

    private unsafe string CopyTokensJson()
    {
        nuint needed = 0;
        int status = ralvalia_engine_copy_tokens_json(_engine, null, 0, &needed);
        if (status != ErrorBuffer) Check(status);

        // This buffer has no slack, so a tokens document that grows between the sizing call and
        // the copy makes the second call fail with ErrorBuffer and Check throws; there is no retry
        // here.
        var output = new byte[(int)needed];
        fixed (byte* pointer = output)
        {
            Check(ralvalia_engine_copy_tokens_json(_engine, pointer, needed, &needed));
        }
        // needed now holds what the copy call wrote, including the terminating NUL, which is
        // trimmed off the same way as in CopySnapshotJson.
        return Encoding.UTF8.GetString(output.AsSpan(0, Math.Max(0, (int)needed - 1)));
    }

    /// <summary>
    /// One <c>{"cmd":"license","token":…}</c> through the command hinge (SPEC v1.7 §7): the one
    /// command that returns a code NOT in the module-wide table, because its verdicts are
    /// license verdicts. -2 means a pre-1.7 library: the payload is absent, which a payload-free
    /// build never distinguishes from present-and-self-validating (module 2.1 ADR 0007 §7).
    /// </summary>
    public int SetLicense(string token)
    {
        // A disposed engine answers ErrorState without calling into the library.
        if (_engine == 0) return ErrorState;
        int status = ralvalia_engine_command(_engine, EngineCommands.License(token));
        _trace?.WriteLine(string.Create(
            CultureInfo.InvariantCulture,
            $"{Stopwatch.GetTimestamp()} license status={status}"));
        return status;
    }

    private static List<ScriptToken> ParseTokens(string json)
    {
        using var document = JsonDocument.Parse(json);
        var tokens = new List<ScriptToken>();
        foreach (var word in document.RootElement.GetProperty("words").EnumerateArray())
        {
            tokens.Add(new ScriptToken(
                word.GetProperty("i").GetInt32(),
                word.GetProperty("start").GetInt32(),
                word.GetProperty("len").GetInt32(),
                word.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                    ? text.GetString()
                    : null));
        }
        return tokens;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnEvent(RalvaliaEvent* ev, void* user)
    {
        // The ABI promises currency only for the duration of this call; everything the
        // event raiser sees is copied out into managed memory before it returns.
        var handle = (GCHandle.FromIntPtr((nint)user));
        if (handle.Target is not NativeEngineV1 eng) return;
        // The event string is copied into a managed string right away because the pointer is only
        // valid for this call; a null pointer becomes an empty string.
        var json = (nuint)(*ev).Json != 0 ? Marshal.PtrToStringUTF8((nint)(*ev).Json) ?? "" : "";

        var trace = eng._trace;
        if (trace is not null)
        {
            trace.WriteLine(string.Create(
                CultureInfo.InvariantCulture,
                $"{Stopwatch.GetTimestamp()} event kind={(*ev).Kind} word={(*ev).Word} end={(*ev).WordEnd} value={(*ev).Value} offset={(*ev).Offset:F1} json={json}"));
        }
        // Kind 12 events carrying a refusal get a second trace line; both lines read the same
        // writer, which is synchronized through the Trace setter.
        if ((*ev).Kind == 12)
        {
            // Refusals are the forensic well of a take: traced on a line of their own.
            var refusal = eng._trace;
            // The match is a plain ordinal substring test on the raw JSON, so the key must appear
            // exactly with that spelling and quoting.
            if (refusal is not null && json.Contains("\"refusal\"", StringComparison.Ordinal))
            {
                refusal.WriteLine(string.Create(
                    CultureInfo.InvariantCulture, $"{Stopwatch.GetTimestamp()} refusal {json}"));
            }
        }

        try
        {
        EngineEvent evt = (*ev).Kind switch
        {
            // The cause is carried in the event's json (absent on a 1.1-era event): no
            // ABI field, no guessing - the machine-checkable cause when there is one
            // (v2.0.0 §8: missing_anchor reaches the host here with no other signal), the
            // prose diagnostic otherwise.
            1 =>
                new StateChanged((EngineState)(int)(*ev).Value, EngineJson.StateCause(json)),
            // What the ABI carried since 1.1 but the factory dropped (fixed in 2.0.7): the
            // cursor and the heard range are the whole of what a host's dashboard watches,
            // and a pure-managed engine reports both - so the native one must too.
            2 => new WordsLit(
                (*ev).Word, (*ev).WordEnd, (*ev).AudioNanoseconds / 1.0e9),
            3 => new CursorMoved((*ev).Word),
            4 => new WordsHeard(
                (*ev).Word, (*ev).WordEnd, json),
            5 =>
                EngineJson.ParseScroll((*ev).Offset, (*ev).Word, json),
            6 =>
                FarJson.Parse((*ev).Word, (*ev).WordEnd, (*ev).Value, (*ev).Offset, json)
                ?? new EngineNotice("6", json),
            // A far-decoder failure (bad model/decoder override) must surface as an EngineError,
            // not a generic notice with an empty message. Word carries the ABI status.
            11 => new EngineError((*ev).Word, json),
            _ => new EngineNotice((*ev).Kind.ToString(CultureInfo.InvariantCulture), json),
        };
        // Handlers run on the native callback thread, synchronously; a slow handler delays the
        // engine's event delivery.
        eng.EventRaised?.Invoke(evt);
        }
        catch (Exception e)
        {
            // Nothing may unwind back into native code from this callback, so the failure is traced and the event dropped.
            eng._trace?.WriteLine(string.Create(
                CultureInfo.InvariantCulture, $"{Stopwatch.GetTimestamp()} event handler failed: {e}"));
        }
    }

    private static void Check(int status)
    {
        if (status != 0) throw new EngineException(status, $"ralvalia_engine returned {status}.");
    }

    /// <inheritdoc />
    /// <remarks>Exposes the engine's one JSON command hinge to the diagnostic runtime controls
    /// (a host-set strip config) without exposing <c>Handle</c>.</remarks>
    public int SendCommand(string commandJson)
        => ralvalia_engine_command(_engine, commandJson);

    /// <inheritdoc />
    /// <remarks>The read-only ABI snapshot for the diagnostic runtime state.</remarks>
    public string ReadSnapshotJson() => CopySnapshotJson();

    /// <summary>
    /// Mirrors <c>RalvaliaEvent</c> in ralvalia_engine.h field for field. <c>Json</c> is only
    /// meaningful during the callback (ABI currency rule), which <see cref="OnEvent"/>
    /// respects by copying the string out before returning.
    /// </summary>
    private unsafe struct RalvaliaEvent
    {
        public uint Kind;
        public int Word;
        public int WordEnd;
        public double Offset;
        public float Value;
        public long AudioNanoseconds;
        public long EmitQpc;
        public byte* Json;
    }
}
