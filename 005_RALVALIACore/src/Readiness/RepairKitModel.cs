/*
 * Runs readiness checks, each optionally preceded by a fix, against the injected readiness service
 * and keeps the latest snapshot for display. Each run raises Changed when it starts and when it
 * ends. A run is refused while another is in progress or a talk is running.
 */
using RALVALIA.Core.Setup;
namespace RALVALIA.Core.Readiness;
public sealed class RepairKitModel
{
    private readonly ISetupReadiness _readiness;
    private readonly Func<bool>? _talkRunning;
    private SetupReadinessSnapshot _snapshot;
    public RepairKitModel(ISetupReadiness readiness, Func<bool>? talkRunning = null)
    {
        _readiness = readiness;
        _talkRunning = talkRunning;
        // The placeholder snapshot has no issues and a preparing engine, so IsClear stays false
        // until a check completes.
        _snapshot = new([], false, EngineReadiness.Preparing);
    }
    public bool IsChecking { get; private set; }
    public bool HasChecked { get; private set; }
    public bool CanCheck => !IsChecking && _talkRunning?.Invoke() != true;
    public IReadOnlyList<SetupReadinessIssue> Items => _snapshot.Issues;
    public bool IsClear => HasChecked && !IsChecking && Items.Count == 0 && _snapshot.ChecksComplete && _snapshot.EngineState == EngineReadiness.Ready;
    /// <summary>
    /// Shows "Checking…" before the first run finishes and during any run; a complete result that
    /// is not clear yields null.
    /// </summary>
    public string? Status => HasChecked && !IsChecking ? _snapshot.EngineState == EngineReadiness.Failed ? "Couldn’t finish" : _snapshot.EngineState == EngineReadiness.Preparing ? "Getting ready…" : _snapshot.ChecksComplete ? IsClear ? "Every check passed." : null : "Couldn’t finish" : "Checking…";
    public event Action? Changed;
    public Task CheckAllAsync() => RunAsync(null);
    public Task FixAsync(SetupReadinessIssue item) { ArgumentNullException.ThrowIfNull(item); return item.Fix is { } fix && Items.Contains(item) ? RunAsync(fix) : Task.CompletedTask; }
    public void RefreshAvailability() => Changed?.Invoke();
    private async Task RunAsync(ReadinessFix? fix)
    {
        if (!CanCheck)
        { return; }
        IsChecking = true;
        Changed?.Invoke();
        try
        {
            if (fix is not null)
            { await _readiness.PerformAsync(fix); }
            // A talk that starts during the fix skips the check; one that starts during the check
            // discards its result and keeps the old snapshot.
            if (_talkRunning?.Invoke() == true)
            { return; }
            var snapshot = await _readiness.CheckAsync();
            if (_talkRunning?.Invoke() != true)
            { _snapshot = snapshot; HasChecked = true; }
        }
        finally { IsChecking = false; Changed?.Invoke(); }
    }
}
