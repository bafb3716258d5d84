using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Core.Settings;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// Everything behind the light speech model: it measures the device (with a short bundled clip), keeps <c>model-tier.json</c>,
/// fetches the light model when it is not on the PC, switches the running engine between the two models when the device allows,
/// and answers the one question every caller has — which model the engine must run now — through its <see cref="Current"/> decision.
/// The engine host (see <see cref="IModelTierEngineHost"/>) hands it the engine, and it registers the model directory override
/// on that host.
/// </summary>
/// <remarks>
/// Without the light engine the bench runs, the record is written, and nothing switches. With the setting <c>auto</c> and the
/// light engine present, the owner first puts the standard engine through the same clip (measures both tiers), then follows the
/// decision: the light engine when the standard one is behind; a shown warning at most when even the light one cannot keep up,
/// then the standard engine again.
/// </remarks>
public sealed partial class ModelTierService : IModelTierHost, IModelTierSettings, IDisposable
{
    /// <summary>How long an engine command waits for its single answer row (a cold model, a switch to the other model) ...</summary>
    public static readonly TimeSpan RowWait = TimeSpan.FromSeconds(120);

    /// <summary>... and how long the bench clip may take; a cut-off command comes back as an empty-handed bench, not as a
    /// half-written record.</summary>
    public static readonly TimeSpan BenchWait = TimeSpan.FromMinutes(5);

    /// <summary>A switch is a directory load, no inference; this is generous for a drive that is still waking up.</summary>
    public static readonly TimeSpan SwitchWait = TimeSpan.FromSeconds(30);

    private readonly IModelTierEngineHost _host;
    private readonly SettingsStore _settings;
    private readonly LightModelStore _light;
    private readonly ModelTierRecordFile _records;
    private readonly string _appVersion;
    private readonly HttpClient _http;
    private readonly Action<Action> _post;
    private readonly ILogger<ModelTierService> _log;
    private readonly bool _automaticMayUseLight;
    private readonly CancellationTokenSource _life = new();

    private readonly Lock _gate = new();
    private ModelTierRecord? _record;
    private ModelTierDecision _current;
    private ModelTierPreference _preference;
    private ModelTier _engineTier;
    private bool _lightPresent;
    private bool _lightVerified;
    private bool _lightRefused;
    private bool _takeActive;
    private bool _remeasure;
    private CancellationTokenSource? _idleWork;
    private Task _run = Task.CompletedTask;
    private bool _working;
    private bool _again;
    private bool _disposed;

    /// <param name="post">Puts a step on the UI thread; engine subscriptions, commands and notifications run there.</param>
    public ModelTierService(IModelTierEngineHost host, SettingsStore settings, LightModelStore light,
        ModelTierRecordFile records, string appVersion, HttpClient http, Action<Action> post, ILogger<ModelTierService> log,
        bool automaticMayUseLight = true)
    {
        _automaticMayUseLight = automaticMayUseLight;
        _host = host;
        _settings = settings;
        _light = light;
        _records = records;
        _appVersion = appVersion;
        _http = http;
        _post = post;
        _log = log;
        _record = records.Read();
        _lightPresent = light.LooksPresent();
        _preference = settings.Current.SpeechModel;
        _current = Rule();
        // The engine starts on the light model only when the decision asks for it, the files are
        // there, and the host has not yet begun loading. Once loading has started, the standard
        // directory is already in use.
        _engineTier = _current.Tier is ModelTier.Light && _lightPresent && !host.LoadStarted
            ? ModelTier.Light
            : ModelTier.Standard;
        LogDecision(_log, _current.Tier, _current.Warning, _current.Reason);
        // The host asks for the directory at load time. Null means its own standard directory, so
        // a later change of _engineTier affects the next load.
        host.ModelDirectoryOverride = () =>
        {
            using var scope = _gate.EnterScope();
            return _engineTier is ModelTier.Light ? _light.Folder : null;
        };
        host.WarmStateChanged += OnWarmStateChanged;
        settings.Changed += OnSettingsChanged;
    }

    /// <summary>The client the light model is fetched with: no overall timeout, the app's name and version as user agent.</summary>
    public static HttpClient CreateDownloadClient(string appVersion) => new()
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("RALVALIA", Uri.EscapeDataString(appVersion)) } },
    };

    /// <summary>Asked on the UI thread before any engine work starts; when unset, the work may run.</summary>
    public Func<bool>? MayUseEngine { get; set; }

    /// <inheritdoc/>
    public event Action? Changed;

    /// <inheritdoc/>
    public ModelTierDecision Current
    {
        get { using var scope = _gate.EnterScope(); return _current; }
    }

    /// <inheritdoc/>
    public ModelTierRecord? Record
    {
        get { using var scope = _gate.EnterScope(); return _record is null ? null : _record with { }; }
    }

    /// <inheritdoc/>
    public string? LightModelDirectory
    {
        get { using var scope = _gate.EnterScope(); return _lightPresent ? _light.Folder : null; }
    }

    /// <inheritdoc/>
    public bool TakeRunsStandard
    {
        get { using var scope = _gate.EnterScope(); return _engineTier is ModelTier.Standard; }
    }

    /// <inheritdoc/>
    public bool StepDownAllowed
    {
        get { using var scope = _gate.EnterScope(); return ModelTierRule.StepDownAllowed(_preference, _automaticMayUseLight); }
    }

    /// <summary>Marks a take as running or over: a running take cancels the idle work and keeps new engine commands from
    /// starting; when it ends, the work is nudged again.</summary>
    public void NoteTakeActive(bool active)
    {
        lock (_gate)
        {
            // Cancelling the idle source makes any awaiting step of RunAsync throw
            // OperationCanceledException. The catch filter treats that as a quiet stop.
            _takeActive = active;
            if (active)
                _idleWork?.CancelAsync();
        }
        // The nudge is posted rather than called directly, so the pass starts after the take's own
        // UI-thread work has finished.
        if (!active)
            _post(Nudge);
    }

    /// <inheritdoc/>
    public void NoteRuntimeStepDown()
    {
        LogRuntime(_log, "behind, the light model is not on this PC yet");
        Remember(r => r.RuntimeStepDown = true);
    }

    /// <inheritdoc/>
    public void NoteSwitchedToLight()
    {
        LogRuntime(_log, "switched to the light model during a take");
        lock (_gate)
            _engineTier = ModelTier.Light;
        Remember(r => r.RuntimeStepDown = true);
    }

    /// <summary>
    /// Sets the remeasure flag, then waits until no pass is running. A pass finishing can hand over
    /// to a queued one, which replaces _run, so the loop awaits again until the task it awaited is
    /// still _run and _working is false.
    /// </summary>
    public async Task MeasureAgainAsync()
    {
        lock (_gate)
            _remeasure = true;
        Nudge();
        while (true)
        {
            Task run;
            lock (_gate)
                run = _run;
            await run.ConfigureAwait(false);
            lock (_gate)
                if (ReferenceEquals(run, _run) && !_working)
                    break;
        }
    }

    /// <inheritdoc/>
    public void Nudge()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            if (_working)
            {
                _again = true;
                return;
            }
            _working = true;
            // Only one pass runs at a time. A nudge during a pass sets _again, and the finally
            // block starts exactly one more pass rather than stacking one per nudge.
            _run = Task.Run(RunAsync);
        }
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }
        _host.WarmStateChanged -= OnWarmStateChanged;
        _settings.Changed -= OnSettingsChanged;
        _life.Cancel();
        _life.Dispose();
        _http.Dispose();
    }

    private void OnWarmStateChanged()
    {
        // Every warm Ready state starts a pass, because the bench refuses to run until the engine
        // is warm.
        if (_host.WarmState is WarmUpState.Ready)
        {
            Nudge();
            return;
        }
        if (!_host.LoadFailed)
            return;
        lock (_gate)
        {
            // A failed load only matters here if the light directory was the one handed out. A
            // failure on the standard model is not handled by this service.
            if (_engineTier is not ModelTier.Light)
                return;
            // The light engine would not take the directory: the standard engine serves instead.
            _engineTier = ModelTier.Standard;
            // Clearing both flags makes Rule stop choosing the light model until a later fetch or
            // verify sets them again. TryAgain then reloads through the override, which now
            // returns null.
            _lightPresent = false;
            _lightVerified = false;
        }
        LogLightLoadFailed(_log);
        Redecide();
        _host.TryAgain();
    }

    private void OnSettingsChanged(AppSettings settings)
    {
        lock (_gate)
        {
            // Settings raise Changed for any field. Only a change of speech model leads to a new
            // decision and a new pass.
            if (settings.SpeechModel == _preference)
                return;
            _preference = settings.SpeechModel;
        }
        Redecide();
        Nudge();
    }

    private async Task RunAsync()
    {
        CancellationTokenSource? idle = null;
        try
        {
            // The token is linked to _life, so both disposal and a starting take (through
            // _idleWork) stop the pass.
            idle = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            lock (_gate)
                _idleWork = idle;
            var token = idle.Token;
            // The measure waits for the engine to be warm: the decoder is the app's, and a bench against one that is still
            // loading answers for the warm-up moment rather than for the machine.
            if (_host.WarmState is not WarmUpState.Ready
                || !await OnUiAsync(MayWorkNow).WaitAsync(token).ConfigureAwait(false))
                return;
            var engine = await _host.Engine.WaitAsync(token).ConfigureAwait(false);
            // The light model is verified once per instance: a model that does not check out is fetched again.
            await VerifyLightOnceAsync(token).ConfigureAwait(false);
            // A stale measure taken while the light engine runs starts over on the standard engine.
            if (StandardMeasureOwed())
                await SwitchAsync(engine, ModelTier.Standard, token).ConfigureAwait(false);
            // A false result from the bench means there was no answer or the bench was cancelled.
            // The pass then stops without deciding, and the next nudge retries.
            if (NeedsBench(RunningTier()) && !await BenchAsync(engine, RunningTier(), token).ConfigureAwait(false))
                return;
            Redecide();
            var decision = Current;
            // The light model is fetched only when the decision needs it, the engine has not
            // refused it, and a valid source exists. A refused model is never fetched again by
            // this instance.
            if (decision.NeedsLightModel && !LightRefused() && _light.Source is { IsValid: true })
            {
                var fetched = await _light.FetchAsync(_http, token).ConfigureAwait(false);
                if (fetched.Present)
                {
                    lock (_gate)
                    {
                        _lightPresent = true;
                        _lightVerified = true;
                    }
                    LogLightFetched(_log, "model-int8");
                }
                else
                    LogLightNotFetched(_log, fetched.Problem ?? "unknown");
                Redecide();
                decision = Current;
            }
            // The switch and the bench are chained with &&. The new tier is benched only after the
            // engine confirms the switch, and only when that tier has no current speed.
            if (decision.Tier != RunningTier() && await SwitchAsync(engine, decision.Tier, token).ConfigureAwait(false)
                && NeedsBench(RunningTier()) && await BenchAsync(engine, RunningTier(), token).ConfigureAwait(false))
                Redecide();
        }
        catch (OperationCanceledException) when (idle?.IsCancellationRequested == true)
        {
            // Cancelled by a take or by disposal; whatever was measured is already written.
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LogWorkFailed(_log, e.GetType().Name);
        }
        finally
        {
            lock (_gate)
            {
                _idleWork = null;
                // The follow-up pass is started inside the gate, before _working is cleared. That
                // way a Nudge arriving in between cannot start a second concurrent pass.
                if (_again && !_disposed)
                    _run = Task.Run(RunAsync);
                else
                    _working = false;
                _again = false;
            }
            idle?.Dispose();
        }
    }

    private bool MayWorkNow()
    {
        lock (_gate)
        {
            if (_takeActive || _disposed)
                return false;
        }
        // MayUseEngine is read outside the gate. It is called on the UI thread through OnUiAsync.
        return MayUseEngine is null || MayUseEngine();
    }

    private bool LightRefused()
    {
        lock (_gate)
            return _lightRefused;
    }

    private ModelTier RunningTier()
    {
        lock (_gate)
            return _engineTier;
    }

    private bool NeedsBench(ModelTier tier)
    {
        lock (_gate)
        {
            // An empty record, a record from another app version, or an explicit remeasure all
            // require a bench. Otherwise only the tier with no stored speed is measured.
            if (_remeasure || _record is null || _record.AppVersion != _appVersion)
                return true;
            return (tier is ModelTier.Standard ? _record.StandardBenchSpeed : _record.LightBenchSpeed) is null;
        }
    }

    /// <summary>
    /// A missing record is not stale. Only a record that names a different version counts as stale.
    /// </summary>
    private bool MeasureIsStale() => _remeasure || _record?.AppVersion is { } a && a != _appVersion;

    private bool StandardMeasureOwed()
    {
        lock (_gate)
            return _engineTier is ModelTier.Light
                && _preference is not ModelTierPreference.Light
                && MeasureIsStale();
    }

    private async Task VerifyLightOnceAsync(CancellationToken token)
    {
        bool due;
        lock (_gate)
            due = _lightPresent && !_lightVerified;
        if (!due)
            return;
        // Verify runs on the thread pool. A failed check leaves _lightPresent false, which makes
        // the decision ask for a fetch again.
        var sound = await Task.Run(() => _light.Verify(token), token).ConfigureAwait(false);
        lock (_gate)
        {
            _lightPresent = sound;
            _lightVerified = true;
        }
        if (!sound)
            LogLightNotFetched(_log, "the light model on this PC did not check out; it is fetched again");
        Redecide();
    }

    private Task<T> OnUiAsync<T>(Func<T> work)
    {
        // With RunContinuationsAsynchronously, awaiting code resumes off the UI thread instead of
        // running inline inside the posted delegate.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try
            {
                done.TrySetResult(work());
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                done.TrySetException(e);
            }
        });
        return done.Task;
    }

    private ModelTierDecision Rule() =>
        ModelTierRule.DecideFromBench(_preference, _record?.StandardBenchSpeed, _record?.LightBenchSpeed, _lightPresent,
            _record?.RuntimeStepDown == true, _automaticMayUseLight);

    private void Redecide()
    {
        ModelTierDecision changed;
        lock (_gate)
        {
            var decision = Rule();
            // If the decision is equal, nothing is written and nothing is raised, so repeated
            // Redecide calls cost nothing.
            if (decision == _current)
                return;
            _current = decision;
            changed = decision;
        }
        LogDecision(_log, changed.Tier, changed.Warning, changed.Reason);
        // An empty change still rewrites the record, so the stored tier, warning and reason follow
        // the new decision.
        Remember(_ => { });
    }

    /// <summary>Updates the in-memory record under the gate, decides, writes the record off any thread, notifies on the UI thread.</summary>
    private void Remember(Action<ModelTierRecord> change)
    {
        ModelTierRecord snapshot;
        lock (_gate)
        {
            // The record is created on first use. The tier, warning and reason are refreshed from
            // Rule under the same lock, so the file never holds a decision that disagrees with its
            // speeds.
            _record ??= new();
            change(_record);
            _current = Rule();
            _record.Tier = _current.Tier;
            _record.Warning = _current.Warning;
            _record.Reason = _current.Reason;
            snapshot = _record with { };
        }
        // The file is written outside the gate from a copy. A failed write is only logged, and the
        // in-memory record stays as it is.
        if (!_records.Write(snapshot))
            LogRecordNotWritten(_log);
        _post(() => Changed?.Invoke());
    }

    /// <summary>Sends one command to the engine on the UI thread, unless a take runs, and waits for the first answer row the
    /// parser accepts; the listener is removed again on the UI thread.</summary>
    private async Task<T?> CommandAndWaitAsync<T>(IEngine engine, string command, Func<string, T?> parse, TimeSpan wait,
        CancellationToken token) where T : class
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Collect(EngineEvent e)
        {
            // Only notices of kind "12" are examined. Rows the parser rejects are ignored, so
            // unrelated notices do not complete the wait.
            if (e is EngineNotice { Kind: "12" } notice && parse(notice.Json) is { } row)
                answer.TrySetResult(row);
        }
        if (!await OnUiAsync(() =>
        {
            // The check for a running take and the subscription happen in the same UI step. A take
            // that starts after this check is not seen.
            lock (_gate)
                if (_takeActive || _disposed)
                    return false;
            engine.EventRaised += Collect;
            if (engine.TryCommand(command))
                return true;
            // When the command is not accepted, the listener is removed right away, and the caller
            // gets null just as on a timeout.
            engine.EventRaised -= Collect;
            return false;
        }).WaitAsync(token).ConfigureAwait(false))
            return null;
        try
        {
            return await answer.Task.WaitAsync(wait, token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // The listener is always removed, even on timeout or cancellation, and the removal is
            // posted to the UI thread where subscriptions are made.
            _post(() => engine.EventRaised -= Collect);
        }
    }

    private async Task<bool> BenchAsync(IEngine engine, ModelTier tier, CancellationToken token)
    {
        string? clip = null;
        try
        {
            clip = BenchClip.WriteTemporary()!;
            var bench = await CommandAndWaitAsync(engine, TierJson.BenchCommand(clip, speed: 2.0),
                json => TierJson.TryParseBench(json, out var row) ? row : null, BenchWait, token).ConfigureAwait(false);
            // A bench with no answer or one cancelled by the engine returns false, which stops the
            // pass. A bench that failed for any other reason returns true, so the pass carries on
            // deciding with the stored speeds.
            if (bench is null or { Ok: false, Reason: "cancelled" })
            {
                LogBenchFailed(_log, tier, bench?.Reason ?? "no answer");
                return false;
            }
            if (!bench.Ok)
            {
                LogBenchFailed(_log, tier, bench.Reason ?? "no answer");
                return true;
            }
            // The tier is taken from the model the engine reports, not from the tier requested,
            // and _engineTier is corrected to match.
            var measured = bench.Model == "model-int8" ? ModelTier.Light : ModelTier.Standard;
            lock (_gate)
                _engineTier = measured;
            LogBench(_log, measured, bench.Model ?? "unnamed", bench.Speed, bench.Threads, bench.CpuSeconds ?? -1);
            bool stale;
            lock (_gate)
            {
                stale = MeasureIsStale();
                // The stale state is read before _remeasure is cleared, because clearing it
                // changes the result of MeasureIsStale.
                _remeasure = false;
            }
            Remember(r =>
            {
                if (measured is ModelTier.Standard)
                {
                    r.StandardBenchSpeed = bench.Speed;
                    if (stale)
                    {
                        // A measure after an update is a clean slate, including a runtime step-down earlier versions wrote.
                        r.RuntimeStepDown = false;
                        // Clearing the light speed after a stale standard measure means the light
                        // tier is benched again once the engine switches to it.
                        r.LightBenchSpeed = null;
                    }
                }
                else
                    r.LightBenchSpeed = bench.Speed;
                r.Threads = bench.Threads;
                r.AppVersion = _appVersion;
                r.MeasuredAt = DateTimeOffset.UtcNow;
            });
            return true;
        }
        finally
        {
            // The temporary clip is deleted on every path. Delete failures are ignored so the
            // bench result stands.
            if (clip is not null)
                try { File.Delete(clip); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Stages the given model, then switches to it exactly once; true only when the engine answered switched.</summary>
    private async Task<bool> SwitchAsync(IEngine engine, ModelTier tier, CancellationToken token)
    {
        var directory = tier is ModelTier.Light ? _light.Folder : _host.StandardModelDirectory;
        if (directory is null)
            return false;
        var prepared = await CommandAndWaitAsync(engine, TierJson.PrepareCommand(directory),
            json => TierJson.TryParseTier(json, out var row) && row.State is "prepared" or "failed" ? row : null,
            RowWait, token).ConfigureAwait(false);
        // A missing answer only logs. Only an explicit "failed" for the light model marks it as
        // refused.
        if (prepared is not { State: "prepared" })
        {
            LogSwitchFailed(_log, tier, "prepare: " + (prepared?.Reason ?? "no answer"));
            // A light model the engine refuses to take is not offered again, and the standard one serves, whatever the files say.
            if (prepared is { State: "failed" } && tier is ModelTier.Light)
            {
                lock (_gate)
                {
                    _lightRefused = true;
                    _lightPresent = false;
                }
                Redecide();
            }
            return false;
        }
        // With immediate set to false the switch is requested as non-immediate. Success is
        // recognised only by a "switched" row within SwitchWait.
        var switched = await CommandAndWaitAsync(engine, TierJson.SwitchCommand(immediate: false),
            json => TierJson.TryParseTier(json, out var row) && row.State is "switched" or "failed" ? row : null,
            SwitchWait, token).ConfigureAwait(false);
        if (switched is not { State: "switched" })
        {
            LogSwitchFailed(_log, tier, "switch: " + (switched?.Reason ?? "no answer"));
            return false;
        }
        lock (_gate)
            _engineTier = tier;
        LogSwitched(_log, tier);
        // Changed is raised even though the decision did not change, so the UI can show the model
        // that is now running.
        _post(() => Changed?.Invoke());
        return true;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Device tier: {Tier}, warning {Warning}, reason {Reason}")]
    private static partial void LogDecision(ILogger logger, ModelTier tier, ModelTierWarning warning, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Device tier bench ({Tier}, model folder {Folder}): {Speed:F2}x, ORT threads {Threads}, CPU {CpuSeconds:F2} s")]
    private static partial void LogBench(ILogger logger, ModelTier tier, string folder, double speed, int threads, double cpuSeconds);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier bench ({Tier}) gave no result: {Reason}")]
    private static partial void LogBenchFailed(ILogger logger, ModelTier tier, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Device tier: the light model is in place ({Folder})")]
    private static partial void LogLightFetched(ILogger logger, string folder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier: {Problem}")]
    private static partial void LogLightNotFetched(ILogger logger, string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier: the light model did not load; the standard model loads instead")]
    private static partial void LogLightLoadFailed(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Device tier: the engine now runs the {Tier} model")]
    private static partial void LogSwitched(ILogger logger, ModelTier tier);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier: no switch to the {Tier} model ({Stage}); the running model stays")]
    private static partial void LogSwitchFailed(ILogger logger, ModelTier tier, string stage);

    [LoggerMessage(Level = LogLevel.Information, Message = "Device tier, during a take: {What}")]
    private static partial void LogRuntime(ILogger logger, string what);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier work stopped ({Failure}); the running model stays")]
    private static partial void LogWorkFailed(ILogger logger, string failure);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Device tier: model-tier.json could not be written")]
    private static partial void LogRecordNotWritten(ILogger logger);
}
