namespace RALVALIA.Core.Licensing;

/// <summary>
/// Read-only gate for work during and after a trial.
/// </summary>
public static class ProWorkLock
{
    /// <summary>The status line shown wherever an open document reads as read-only.</summary>
    public const string LockedLine = "Editing needs RALVALIA Pro. You can still open and export your work.";

    /// <summary>The modal body when someone tries to edit on a locked document.</summary>
    public const string LockedMessage = "Writing, editing, importing and presenting need RALVALIA Pro. You can still open and export your scripts and slides. Enter your license key or buy RALVALIA.";

    /// <summary>The single upgrade action on the locked-edit dialog.</summary>
    public const string LockedAction = "See Plans…";

    /// <summary>
    /// True when work becomes read-only right now: an active trial state, a trial that needs
    /// renewal, or an ended trial whose end is known.
    /// </summary>
    public static bool Locks(LicenseStatus status, bool trialEndKnown)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Every trial state locks. TrialEnded locks only when its end is known, and all other
        // states stay editable.
        return status.State switch
        {
            LicenseState.TrialEnded => trialEndKnown,
            LicenseState.TrialActive => true,
            LicenseState.TrialLastDay => true,
            LicenseState.TrialGrace => true,
            LicenseState.TrialNeedsRenewal => true,
            _ => false,
        };
    }

    /// <summary>
    /// Whether the verified trial end exists and the trial is used up. An ended trial whose
    /// end is unknown opens rather than locking.
    /// </summary>
    public static bool TrialEndKnown(FreeTimeLedger ledger)
    {
        ArgumentNullException.ThrowIfNull(ledger);
        var record = ledger.Calendar?.Snapshot;
        // Both conditions are needed: a confirmed, undamaged calendar snapshot and a used-up
        // ledger. A null Calendar or Snapshot gives false.
        return record is { Confirmed: true, Damaged: false } && ledger.IsUsedUp;
    }

    /// <summary>The title on the locked-edit dialog — the ended line for an ended trial,
    /// otherwise the license headline.</summary>
    public static string Title(LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // TrialNeedsRenewal gets the ended title, even though Locks also treats it as locked.
        return status.State == LicenseState.TrialEnded
            || status.State == LicenseState.TrialNeedsRenewal
            ? "Your 7-day trial has ended."
            : LicenseCopy.Headline(status);
    }
}
