using System;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;

namespace RALVALIA.Presentation;

/// <summary>
/// The commercial pro-work gate: a thin adapter over the LicenseService for the key state and
/// the FreeTimeLedger for the trial. The decision itself is ProWorkLock.Locks(); this class only
/// supplies the two facts it needs and reports when the key's status changes.
/// </summary>
public sealed class ProWorkGate : IProWorkGate, IDisposable
{
    private readonly LicenseService _license;
    private readonly FreeTimeLedger _ledger;
    private readonly Func<bool> _bypass;
    private readonly IProWorkLockPresenter _presenter;

    /// <summary>
    /// Builds the real gate. The bypass is the three things that must never wear the lock:
    /// the internal build flag, the stand-in engine, and playback of a recorded script.
    /// </summary>
    public ProWorkGate(LicenseService license, FreeTimeLedger ledger, IReadingEngine engine, IProWorkLockPresenter presenter)
        : this(license, ledger, () => InternalBuild || engine.UsesStandInEngine || engine.ReplaysRecording, presenter)
    {
    }

    /// <summary>Test seam: the bypass answer and the presenter are injectable so the gate is testable without the app's engine.</summary>
    public ProWorkGate(LicenseService license, FreeTimeLedger ledger, Func<bool> bypass, IProWorkLockPresenter presenter)
    {
        _license = license;
        _ledger = ledger;
        _bypass = bypass;
        _presenter = presenter;
        // This subscription holds the gate alive as long as the licence service; Dispose removes
        // it.
        _license.StatusChanged += OnStatusChanged;
    }

    /// <summary>
    /// Always false here, so the bypass rests only on the engine's two flags.
    /// </summary>
    private static bool InternalBuild => false;

    /// <summary>Fires when the key's status changes.</summary>
    public event Action? Changed;

    /// <summary>The full ProWorkLock decision, read live.</summary>
    public bool IsLocked => !_bypass() && ProWorkLock.Locks(_license.Status, ProWorkLock.TrialEndKnown(_ledger));

    /// <summary>Reports whether the action may proceed, and when it may not, shows that it needs the paid edition.</summary>
    public bool Admits(ProWorkDoor door, ProWorkPlace place = ProWorkPlace.Home)
    {
        // The status is read once so the lock decision and the title shown come from the same
        // value.
        var status = _license.Status;
        // The bypass is checked first and short-circuits, so a bypassed gate never consults the
        // licence or the trial ledger.
        if (_bypass() || !ProWorkLock.Locks(status, ProWorkLock.TrialEndKnown(_ledger))) return true;
        // Only the refused path shows the presenter; admitted calls stay silent.
        _presenter.ShowLocked(door, place, ProWorkLock.Title(status),
            "Writing, editing, importing and presenting need RALVALIA Pro. You can still open and export your scripts and slides. Enter your license key or buy RALVALIA.");
        return false;
    }

    /// <summary>Stops listening for status changes.</summary>
    public void Dispose() => _license.StatusChanged -= OnStatusChanged;

    /// <summary>
    /// Forwards without arguments; listeners re-read IsLocked rather than receive the new status.
    /// </summary>
    private void OnStatusChanged() => Changed?.Invoke();
}
