/*
 * Requests a device free-time trial from the license service. It makes one quick attempt at start
 * and runs a launch loop that retries with growing delays until no trial is needed or one is
 * current. Every request passes through one lock, so at most one server request is in flight and
 * callers arriving meanwhile share its task. Requests are refused while a talk is open, the ledger
 * is damaged, or after disposal. Dispose cancels the lifetime token that both the delays and the
 * requests observe.
 */
using RALVALIA.Core.Licensing;

namespace RALVALIA.Presentation;

public sealed class FreeTimeTrialCoordinator : IDisposable
{
    public static readonly TimeSpan StartWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// These are the delays between launch-loop attempts, and the last value repeats once they run
    /// out. Attempt 0 waits 30 s, attempt 5 waits 1800 s, and attempt 9 also waits 1800 s.
    /// </summary>
    private static readonly int[] RetrySeconds = [30, 60, 120, 300, 600, 1800];

    private readonly LicenseService license;
    private readonly FreeTimeLedger ledger;
    private readonly TimeProvider clock;
    private readonly Func<bool> talkIsOpen;
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _lifetime = new();
    private Task<ActivationOutcome>? _inFlight;
    private bool _launchStarted;
    private volatile bool _disposed;

    public FreeTimeTrialCoordinator(
        LicenseService license, FreeTimeLedger ledger, TimeProvider clock,
        Func<bool> talkIsOpen)
    {
        this.license = license;
        this.ledger = ledger;
        this.clock = clock;
        this.talkIsOpen = talkIsOpen;
    }

    public bool ServerEndedTrial => ledger.Calendar?.Snapshot is { Confirmed: true } &&
        ledger.IsUsedUp;

    public bool NeedsTrial => (license.NeedsDeviceTrial || (ledger.Calendar is not null &&
        license.Status.Claims?.FreeSeconds is not null)) && !ledger.IsDamaged && !ServerEndedTrial;

    public bool HasCurrentTrial =>
        license.Status is { State: LicenseState.None, Claims.FreeSeconds: not null } &&
        ledger.Calendar?.NeedsOnline != true;

    public void StartAtLaunch()
    {
        using (_gate.EnterScope())
        {
            // The flag is set under the gate, so concurrent callers cannot start two loops, and a
            // disposed coordinator never starts one.
            if (_launchStarted || _disposed) return;
            _launchStarted = true;
        }
        // The task is not awaited; the loop catches its own cancellation.
        _ = LaunchLoopAsync();
    }

    /// <summary>Makes one trial request at start, waiting at most <see cref="StartWait"/>.</summary>
    public async Task QuickAttemptAtStartAsync(CancellationToken cancel)
    {
        if (!NeedsTrial) return;
        // The timeout only stops this wait after StartWait. The request keeps running as the
        // shared in-flight task, which a later caller joins.
        try { await RequestAsync().WaitAsync(StartWait, clock, cancel); }
        catch (TimeoutException) { }
    }

    /// <summary>The retry after the talk closes: uses the same serialized
    /// request as the launch loop.</summary>
    public Task<ActivationOutcome> RequestAfterTalkAsync() =>
        ledger.IsDamaged || talkIsOpen()
            ? Task.FromResult(ActivationOutcome.Superseded)
            : RequestAsync();

    private async Task LaunchLoopAsync()
    {
        try
        {
            var attempt = 0;
            while (NeedsTrial && !_lifetime.IsCancellationRequested)
            {
                // While a talk is open no request is made, but the delay below still runs and the
                // attempt count still grows.
                if (!talkIsOpen()) await RequestAsync();
                // A trial that is now current, or no longer needed, ends the loop without another
                // wait.
                if (!NeedsTrial || HasCurrentTrial) return;
                await Task.Delay(
                    TimeSpan.FromSeconds(RetrySeconds[Math.Min(attempt++, RetrySeconds.Length - 1)]),
                    clock, _lifetime.Token);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
    }

    private Task<ActivationOutcome> RequestAsync()
    {
        using (_gate.EnterScope())
        {
            // A refused request reports Superseded without contacting the server.
            if (_disposed || talkIsOpen() || ledger.IsDamaged)
                return Task.FromResult(ActivationOutcome.Superseded);
            // A caller arriving while a request is pending gets the same task instead of a second
            // server call.
            if (_inFlight is { IsCompleted: false }) return _inFlight;
            // Used time is sent in whole seconds, truncated, so 90.7 s sends 90. The predicate
            // lets the service recheck the refusal conditions later.
            _inFlight = license.RequestDeviceTrialAsync(ledger.Used.Ticks / TimeSpan.TicksPerSecond,
                () => !_disposed && !talkIsOpen() && !ledger.IsDamaged, _lifetime.Token);
            return _inFlight;
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
        }
        // Cancel runs outside the lock. It ends any pending delay and request, and the loop's
        // filtered catch absorbs the cancellation.
        _lifetime.Cancel();
    }
}
