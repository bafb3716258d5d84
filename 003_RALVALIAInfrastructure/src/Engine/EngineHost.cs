using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Core.Voice;
using RALVALIA.Engine;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.TextStandIn;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// The one place that decides which engine this process gets: the real native
/// library when it is beside <c>RALVALIA.exe</c>, the in-process stand-in when the
/// build asked for one and it is not there, and a plain error otherwise.
///
/// This type also knows about engine.json and the audio input, because the
/// decision and the choice of source come from the same folder and the same
/// settings. It never marshals anything itself: work that must reach the
/// application thread is handed to <see cref="_post"/>.
///
/// Creating the real engine can be started early with <see cref="WarmUp"/>.
/// Its transitions are raised as <see cref="WarmStateChanged"/>.
/// </summary>
public sealed partial class EngineHost : IReadingEngine, IModelTierEngineHost, IDisposable
{
    private const string EngineLibrary = "ralvalia_engine.dll";
    private const string EngineConfig = "engine.json";

    /// <summary>
    /// The internal engine build: its stand-in controls are valid in release and
    /// nothing else is.
    /// </summary>
#if RALVALIA_INTERNAL_BUILD
    private const bool InternalBuild = true;
#else
    private const bool InternalBuild = false;
#endif

    private readonly string _appFolder;
    private readonly SettingsStore _settings;
    private readonly IMicrophoneCatalog _microphones;

    private readonly Action<Action> _post;
    private readonly ILogger<EngineHost> _log;
    private readonly EngineKind _kind;
    private readonly EngineWarmUp _warm;
    private readonly Lazy<Task<IEngine>> _fixed;
    private readonly string _config;
    private readonly string? _replayWav;
    private readonly string? _farScript;
    private readonly string? _farClickLog;

    /// <summary>
    /// Created only when the native C API v1 library is present. A legacy v0-only
    /// library is loaded without it.
    /// </summary>
    private MainQueueBridge? _bridge;

    /// <summary>
    /// The token last handed to the native library, null until any reaches it.
    /// Written on whichever thread finishes creating and on the thread pushing
    /// a new one.
    /// </summary>
    private volatile string? _engineToken;

    /// <summary>
    /// The message for the engine's last refusal of the token, or null while
    /// the engine has not refused it.
    /// </summary>
    private volatile string? _licenseFailure;

    private readonly Lock _bridgeGate = new();

    /// <param name="post">
    /// Posts a delegate to the application thread; the host uses it for engine
    /// callbacks and for the warm-up's progress.
    /// </param>
    /// <param name="log">The diagnostic sink for the engine and the microphone.</param>
    /// <param name="clock">The clock of the warm-up record; the system clock when null.</param>
    /// <param name="cacheFolder">
    /// Where the warm-up record is kept; the local application data cache when null.
    /// </param>
    public EngineHost(
        string appFolder,
        SettingsStore settings,
        IMicrophoneCatalog microphones,
        Action<Action> post,
        ILogger<EngineHost> log,
        TimeProvider? clock = null,
        string? cacheFolder = null)
    {
        _microphones = microphones;
        _appFolder = appFolder;
        _settings = settings;
        _post = post;
        _log = log;
        _config = ReadEngineConfig(
            Path.Combine(appFolder, EngineConfig), out _replayWav,
            out _farScript, out _farClickLog, out bool standInRequested, out LightModelSource? lightSource);
        LightSource = lightSource;

        string library = Path.Combine(appFolder, EngineLibrary);
        _kind = EngineChoice.Decide(File.Exists(library), InternalBuild, standInRequested);
        UsesStandInEngine = _kind is EngineKind.StandIn;

        _fixed = new Lazy<Task<IEngine>>(() =>
        {
            if (_kind != EngineKind.StandIn)
            {
                LogEngineFailed(_log, $"{EngineLibrary} is missing beside RALVALIA.exe.");
                return FailMissing();
            }
            return Task.FromResult(CreateStandIn());
        });

        string cache = cacheFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RALVALIA", "cache", "engine-warm");
        string product = typeof(EngineHost).Assembly.GetName().Version?.ToString() ?? "unknown";
        _warm = new EngineWarmUp(
            create: CreateNativeEngine,
            key: () => WarmKey(library),
            marker: new FileWarmMarker(cache, product, Environment.OSVersion.VersionString),
            clock: clock ?? TimeProvider.System,
            post: post,
            null,
            row: (name, detail) => LogWarmRow(_log, name, detail),
            isTransient: null);
        _warm.Changed += OnWarmChanged;
    }

    /// <summary>True when nothing real drives the sentences.</summary>
    public bool UsesStandInEngine { get; }

    /// <summary>
    /// The text functions of the same engine: the stand-in's with the stand-in engine, the native
    /// library's <c>ralvalia_text_call</c> otherwise (which fails as the missing library when it is missing).
    /// </summary>
    public Func<string, string, string> TextCall => _kind is EngineKind.StandIn ? MockTextServices.Call : NativeTextServices.Call;

    /// <summary>
    /// Whether recognition replays a recorded WAV instead of listening live.
    /// </summary>
    public bool ReplaysRecording => _replayWav is not null;

    /// <summary>
    /// The light model source taken from engine.json, or null when there is no
    /// engine.json.
    /// </summary>
    public LightModelSource? LightSource { get; }

    /// <summary>
    /// The folder of the standard model entry in engine.json, or null when no
    /// such folder is configured or the configuration cannot be read.
    /// </summary>
    public string? StandardModelDirectory => ModelDirectoryOf(_config);

    /// <summary>
    /// The folder the engine should read instead of the standard entry, or null
    /// for the standard entry. Takes effect at the next engine start.
    /// </summary>
    public Func<string?>? ModelDirectoryOverride { get; set; }

    /// <summary>
    /// Told which microphone was chosen whenever an audio source is created
    /// from the microphone list.
    /// </summary>
    public InputRouteReporter? RouteReporter { get; set; }

    /// <summary>
    /// The current licence token, or null when there is none. The host hands it
    /// to the native library once an engine exists and again on every change.
    /// </summary>
    public Func<string?>? LicenseToken { get; set; }

    /// <summary>
    /// The licence moved; pushes the current token to the library on the
    /// application thread.
    /// </summary>
    public void LicenseChanged()
    {
        _post(ForwardLicense);
    }

    /// <summary>
    /// Resolves to the engine once it has been created; starts creating the real
    /// engine if that has not begun yet.
    /// </summary>
    public Task<IEngine> Engine
    {
        get
        {
            if (_kind is not EngineKind.Native)
                return _fixed.Value;

            _warm.Start();

            string? failure = _licenseFailure;
            return failure is not null
                ? Task.FromException<IEngine>(new EngineException(-3, failure))
                : _warm.Engine;
        }
    }

    /// <summary>How far creating the real engine has got.</summary>
    public WarmUpState WarmState => _kind switch
    {
        EngineKind.StandIn => WarmUpState.Ready,
        EngineKind.Missing => WarmUpState.Failed,
        _ => _licenseFailure is not null ? WarmUpState.Failed : _warm.State,
    };

    /// <summary>Why creating the real engine failed; null unless it did.</summary>
    public string? WarmFailure =>
        _kind == EngineKind.Missing ? $"{EngineLibrary} is missing beside RALVALIA.exe." : _licenseFailure ?? _warm.Failure;

    /// <summary>Whether this host has started creating the real engine.</summary>
    public bool LoadStarted => _warm.Started;

    /// <summary>
    /// The real engine's creation has failed for a reason other than the licence.
    /// </summary>
    public bool LoadFailed =>
        _kind == EngineKind.Native && _licenseFailure is null && _warm.State == WarmUpState.Failed;

    /// <summary>
    /// Raised on every warm-up transition and whenever the licence refusal
    /// appears or clears.
    /// </summary>
    public event Action? WarmStateChanged;

    /// <summary>
    /// Starts creating the real engine now. Idempotent; a no-op for the stand-in
    /// and for a creation already under way.
    /// </summary>
    public void WarmUp() => _ = Engine;

    /// <summary>
    /// The user asked for another attempt. A licence refusal is answered by
    /// handing the token over again; anything else retries the warm-up.
    /// </summary>
    public bool TryAgain()
    {
        if (_kind != EngineKind.Native) return false;
        if (_licenseFailure is not null)
        {
            ForwardLicense();
            return true;
        }
        return _warm.TryAgain();
    }

    /// <summary>The microphone, a recorded WAV, the practice clock, or no source.</summary>
    public IAudioSource? CreateAudioSource(RALVALIA.Engine.IEngine engine)
    {
        if (_replayWav is not null)
            return new WavReplaySource(_replayWav);

        IReadOnlyList<Microphone> inputs = _microphones.List();
        if (inputs.Count == 0)
            return UsesStandInEngine ? new PracticeClock() : null;

        // A remembered but unplugged microphone falls back to Windows' current
        // default rather than refusing recognition.
        string chosen = _settings.Current.MicrophoneId;
        string? requested = inputs.Any(m => m.Id == chosen) ? chosen : null;
        RouteReporter?.Report(chosen, force: false);

        if (engine is not NativeEngineV1)
            return new WasapiAudioSource(requested);

        WasapiRawCapture capture = new(requested);
        capture.Opened += details => LogMicrophoneOpened(_log, details);
        capture.Noted += note => LogMicrophoneNote(_log, note);
        return capture;
    }

    public void Dispose()
    {
        _warm.Changed -= OnWarmChanged;
        _warm.Dispose();
        _bridge?.Dispose();
    }

    private static Task<IEngine> FailMissing() =>
        Task.FromException<IEngine>(new DllNotFoundException($"{EngineLibrary} is missing beside RALVALIA.exe."));

    private void OnWarmChanged()
    {
        if (_warm.State == WarmUpState.Failed)
            LogEngineFailed(_log, _warm.Failure ?? "unknown");
        if (_warm.State == WarmUpState.Ready)
            ForwardLicense();
        WarmStateChanged?.Invoke();
    }

    /// <summary>
    /// Hands the current token to a created v1 engine when it differs from the
    /// one the engine holds, or when the engine refused the last one. No token
    /// is handed over as none, so the engine decides whether recognition stops.
    /// </summary>
    private void ForwardLicense()
    {
        if (_kind != EngineKind.Native || !_warm.Engine.IsCompletedSuccessfully
            || _warm.Engine.Result is not NativeEngineV1 engine)
        {
            return;
        }

        string? token = LicenseToken?.Invoke();
        if (token == _engineToken && _licenseFailure is null)
            return;

        string? previous = _licenseFailure;
        int status = engine.SetLicense(token);
        // Only an accepted token counts as held by the engine.
        _engineToken = status == 0 ? token : null;
        _licenseFailure = status == -3
            ? "RALVALIA could not unlock its voice models. Detach the debugger and try preparation again."
            : null;
        if (status != 0)
            LogLicenseRefused(_log, status);

        // Listeners re-read WarmState and WarmFailure when the refusal changes.
        if (_licenseFailure != previous)
            WarmStateChanged?.Invoke();
    }

    /// <summary>
    /// Creates the real engine for the warm-up; a malformed engine.json surfaces
    /// as an <see cref="EngineException"/>.
    /// </summary>
    private IEngine CreateNativeEngine()
    {
        try { return CreateNativeEngineOrThrow(); }
        catch (JsonException ex) { throw new EngineException(-1, $"{EngineConfig} is not valid: {ex.Message}"); }
    }

    private IEngine CreateNativeEngineOrThrow()
    {
        if (!NativeEngineV1.IsAvailable(RALVALIA.Engine.EngineLibrary.Load(Path.Combine(_appFolder, EngineLibrary))))
        {
            long legacyStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            NativeEngineV0 legacy = new(_config);
            double legacyMilliseconds = System.Diagnostics.Stopwatch.GetElapsedTime(legacyStarted).TotalMilliseconds;
            LogEngineReady(_log, 0, legacyMilliseconds);
            return legacy;
        }

        lock (_bridgeGate)
            _bridge ??= new MainQueueBridge(_post);

        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        JsonObject values = JsonNode.Parse(_config)!.AsObject();
        int processorCount = Environment.ProcessorCount;
        JsonNode? createNode = values["create"];
        bool hasExplicitThreadOption =
            createNode is JsonObject createOptions && createOptions.ContainsKey("ort_threads");
        LogEngineThreadPolicy(_log, processorCount, hasExplicitThreadOption);
        string createConfiguration = EngineThreadPolicy.CreateConfiguration(createNode, processorCount);

        string? token = LicenseToken?.Invoke();
        string? selectedModelDirectory = ModelDirectoryOverride?.Invoke();
        if (selectedModelDirectory is not null)
            LogModelOverride(_log, Path.GetFileName(Path.TrimEndingDirectorySeparator(selectedModelDirectory)));

        NativeEngineV1 engine = new(
            createConfiguration,
            EngineConfiguration.ModelJson(values["model"], selectedModelDirectory),
            token);
        _engineToken = token;

        // An optional trace file named in engine.json (trace_file).
        string? tracePath = values["trace_file"]?.GetValue<string>();
        if (tracePath is not null)
            engine.Trace = new StreamWriter(tracePath) { AutoFlush = true };
        engine.Trace?.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{System.Diagnostics.Stopwatch.GetTimestamp()} ort_policy effective_processors={processorCount} explicit_threads={(hasExplicitThreadOption ? "true" : "false")}"));

        double milliseconds = System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        LogEngineReady(_log, 1, milliseconds);
        return engine;
    }

    /// <summary>The stand-in engine optionally wrapped in the tooling's far-click scripting.</summary>
    private IEngine CreateStandIn()
    {
        IEngine backing = new MockEngine(0.4);
        if (_farScript is null)
            return backing;

        StreamWriter? log = _farClickLog is null ? null : new StreamWriter(_farClickLog, false) { AutoFlush = true };
        return new FarScriptEngine(backing, FarScriptEngine.ParseScript(File.ReadAllText(_farScript)), log);
    }

    /// <summary>
    /// The key that says whether a recorded warm-up still applies: the model
    /// folder in use and, when the library exists, its size and write time.
    /// </summary>
    private string WarmKey(string library)
    {
        string modelDirectory = ModelDirectoryOverride?.Invoke()
                                ?? ModelDirectoryOf(_config)
                                ?? "";
        FileInfo info = new(library);
        return info.Exists
            ? $"{modelDirectory}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"
            : modelDirectory;
    }

    /// <summary>
    /// Flushes the real v1 engine before this process exits; false while a
    /// creation is still under way or when the flush cannot be done.
    /// </summary>
    public bool TryFlushForTermination()
    {
        if (_kind != EngineKind.Native || !_warm.Started)
            return true;

        if (_warm.HasPendingCreation)
            return false;

        Task<IEngine> task = _warm.Engine;
        if (!task.IsCompleted)
            return false;
        if (!task.IsCompletedSuccessfully)
            return true;

        return task.Result is NativeEngineV1 engine && engine.FlushForTermination();
    }

    private static string? ModelDirectoryOf(string config)
    {
        try
        {
            return JsonNode.Parse(config)?["model"]?["dir"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses engine.json in the app folder: resolves the model paths, takes the
    /// light model source, takes "replay_wav" in the internal build only (dropping it otherwise), the optional
    /// "far_script" and "far_click_log" keys (the stand-in far-click fixture) and
    /// the "stand_in" request. The remaining keys are the configuration the
    /// engine is built with.
    /// </summary>
    private static string ReadEngineConfig(string path, out string? replayWav, out string? farScript, out string? farClickLog, out bool standInRequested, out LightModelSource? lightSource)
    {
        lightSource = null;
        replayWav = null;
        farScript = null;
        farClickLog = null;
        standInRequested = false;
        if (!File.Exists(path))
            return "{}";

        JsonObject values = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        EngineConfiguration.ResolveModelPaths(values, Path.GetDirectoryName(Path.GetFullPath(path))!);
        lightSource = EngineConfiguration.TakeLightModelSource(values);
        // A replayed recording passes the licence like the stand-in, so only the internal build
        // takes "replay_wav"; any other build drops it.
        if (values.Remove("replay_wav", out JsonNode? replay) && InternalBuild)
            replayWav = replay?.GetValue<string>();
        if (values.Remove("far_script", out JsonNode? script))
            farScript = script?.GetValue<string>();
        if (values.Remove("far_click_log", out JsonNode? clickLog))
            farClickLog = clickLog?.GetValue<string>();
        // A non-boolean value is read as not requested.
        if (values.Remove("stand_in", out JsonNode? standIn)
            && standIn is JsonValue value && value.TryGetValue<bool>(out bool flag))
        {
            standInRequested = flag;
        }
        return values.ToJsonString();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine model: the device tier's folder {Folder}")]
    private static partial void LogModelOverride(ILogger logger, string folder);

    [LoggerMessage(Level = LogLevel.Error, Message = "The engine could not start: {Reason}")]
    private static partial void LogEngineFailed(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine C API v{Version} ready in {Milliseconds:F0} ms")]
    private static partial void LogEngineReady(ILogger logger, int version, double milliseconds);

    [LoggerMessage(Level = LogLevel.Information, Message = "Engine create thread policy: effective processors {ProcessorCount}, explicit ort_threads {HasExplicitThreadOption}")]
    private static partial void LogEngineThreadPolicy(ILogger logger, int processorCount, bool hasExplicitThreadOption);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Engine warm-up: {Row} ({Detail})")]
    private static partial void LogWarmRow(ILogger logger, string row, string detail);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The engine refused the licence token (status {Status})")]
    private static partial void LogLicenseRefused(ILogger logger, int status);

    [LoggerMessage(Level = LogLevel.Information, Message = "Microphone opened: {Details}")]
    private static partial void LogMicrophoneOpened(ILogger logger, string details);

    [LoggerMessage(Level = LogLevel.Information, Message = "Microphone: {Note}")]
    private static partial void LogMicrophoneNote(ILogger logger, string note);
}
