namespace RALVALIA.Presentation;

using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Licensing;

/// <summary>
/// The license surface, owned entirely here. Every activation outcome is rendered through
/// <see cref="ShowResult"/>, whose message comes from <see cref="LicenseCopy"/>,
/// so the wrong-product, not-valid and already-activated lines cannot drift between this control and any other.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    /// <summary>The pricing page.</summary>
    public static string OptionsUrl => "https://www.prompter-app.example/pricing";

    /// <summary>The contact page.</summary>
    public static string SupportUrl => "https://www.prompter-app.example/contact";

    private readonly LicenseService _license;
    private readonly IConfirmation _confirmation;
    private readonly FreeTimeLedger _freeTime;
    private readonly LibraryViewModel? _library;

    // What you have to DO, not the outcome, so the primary reads "Try Again" after an offline attempt.
    private ActivationOutcome? _activationResult;
    private Notice? _verifyResult;
    private (string Headline, string Detail) _verifyWarning;

    public LicenseViewModel(
        LicenseService license,
        IConfirmation confirmation,
        FreeTimeLedger freeTime,
        LibraryViewModel? library = null)
    {
        _license = license;
        _confirmation = confirmation;
        _freeTime = freeTime;
        _library = library;
        KeyText = "";
        EmailText = "";

        _license.StatusChanged += OnStatusChanged;
        _license.UpdateRequirementChanged += OnUpdateRequirementChanged;
        OfferTheRecordedKey();

        // The one state that makes checkout pointless is the one the library already truthfully badges.
        if (_library is not null)
        {
            // The handler is never detached; it lives as long as the library view model keeps this
            // instance referenced.
            _library.PropertyChanged += (_, e) =>
            {
                // CanOpenCheckout depends on talk state the toolkit cannot see, so it is re-raised
                // here by hand.
                if (e.PropertyName == nameof(LibraryViewModel.IsTalkLive)) OnPropertyChanged(nameof(CanOpenCheckout));
            };
        }
    }

    public event Action? KeyFocusRequested;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string keyText;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendLinkCommand))]
    private string emailText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(CanOpenCheckout))]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand), nameof(SendLinkCommand))]
    private bool isWorking;

    /// <summary>
    /// The next required update is information about this installation, not an expiring message.
    /// </summary>
    public bool ShowUpdateNotice => _license.UpdateRequirement is not null;

    partial void OnResultChanged(Notice? value)
    {
        // A notice from any other source replaces the check warning, so the marker is dropped to
        // stop ClearVerifyResult from later erasing an unrelated note.
        if (!ReferenceEquals(value, _verifyResult)) _verifyResult = null;
        if (value is null)
        {
            // An empty result also forgets the last activation outcome, returning the primary
            // label from "Try Again" to the status-driven label.
            _activationResult = null;
            OnPropertyChanged(nameof(ActivateLabel));
        }
    }

    public bool IsIdle => !IsWorking;

    /// <summary>
    /// Checkout opens only while idle, and stays grey while talk is live.
    /// </summary>
    public bool CanOpenCheckout => IsIdle && _library?.IsTalkLive != true;

    /// <summary>The summary outcome or diagnostic.</summary>
    [ObservableProperty]
    private Notice? result;

    /// <summary>
    /// The calm truth: the trial-setup lines while this PC's trial needs an online check, otherwise the licence copy.
    /// </summary>
    public string Headline => NeedsTrialSetup
        ? (_license.NewTrialsLimited ? FreeTimeCopy.NewTrialsLimitedTitle() : "Your trial needs an online check.")
        : LicenseCopy.Headline(_license.Status);

    public string Detail => NeedsTrialSetup
        ? (_license.NewTrialsLimited
            ? FreeTimeCopy.NewTrialsLimitedLine()
            : "Connect to confirm this PC's trial, then choose Start Prompter.")
        : LicenseCopy.Detail(_license.Status);

    /// <summary>
    /// Trial setup wording is skipped once free time is used up or the ledger is damaged, so those
    /// states fall back to the licence copy.
    /// </summary>
    private bool NeedsTrialSetup => _license.NeedsDeviceTrial && !_freeTime.IsUsedUp && !_freeTime.IsDamaged;

    public bool IsLicensed => _license.Status.State is LicenseState.Active or LicenseState.Grace
        or LicenseState.OfflineTooLong or LicenseState.Expired or LicenseState.Courtesy or LicenseState.CourtesyAhead;

    public bool ShowKeyEntry => !IsLicensed;
    public bool CanCheck => IsLicensed;
    public LicenseFix Fix => LicenseCopy.Fix(_license.Status);
    public bool ShowRenew => Fix == LicenseFix.Renew && IsLicensed;
    public bool ShowTryAgain => Fix == LicenseFix.TryAgain;
    public bool ShowReset => _license.Status is { State: LicenseState.Unreadable, Resettable: true };

    // What you have to DO, not the outcome: after an offline attempt the look-up is unreachable but
    // the right answer changes from "check your key" to "try again once you are back online".
    public string ActivateLabel =>
        _activationResult is ActivationOutcome.Unverified or ActivationOutcome.Unreachable
            or ActivationOutcome.StorageFailed
            ? "Try Again"
            : LicenseCopy.FixLabel(Fix == LicenseFix.Renew ? LicenseFix.Renew : LicenseFix.Activate);

    public async Task OpenCheckoutAsync(Func<Uri, Task<bool>> openBrowser)
    {
        // Guards direct calls as well as the bound button, since this method is not a command with
        // its own CanExecute.
        if (!CanOpenCheckout) return;
        IsWorking = true;
        Result = null;
        try
        {
            var outcome = await _license.OpenCheckoutAsync(openBrowser);
            _verifyResult = null;
            // Cleared before assigning so the checkout message is not mistaken for a check
            // warning.
            Result = new Notice(string.Empty, LicenseCopy.Message(outcome),
                outcome == CheckoutOutcome.Opened ? NoticeKind.Informational : NoticeKind.Warning, Announce: true);
        }
        finally { IsWorking = false; }
    }

    public async Task CompleteDirectAsync(string uri) =>
        ShowResult(await _license.CompleteDirectAsync(uri, CancellationToken.None), needsNewRestoreLink: true);

    /// <summary>Renders one outcome as the note the text entry panel reads.</summary>
    /// <param name="needsNewRestoreLink">The restore link expires on first use; this action cannot retry it.</param>
    public void ShowResult(ActivationOutcome outcome, bool needsNewRestoreLink = false)
    {
        // Set before Result changes, so OnResultChanged sees no stale verify marker to compare
        // against.
        _verifyResult = null;
        // Must be stored before raising ActivateLabel, which reads it to decide between "Try
        // Again" and the status label.
        _activationResult = outcome;
        OnPropertyChanged(nameof(ActivateLabel));
        var message = LicenseCopy.Message(outcome, _license.DeviceName, needsNewRestoreLink);
        var kind = outcome == ActivationOutcome.Activated ? NoticeKind.Success : NoticeKind.Warning;
        var action = outcome switch
        {
            ActivationOutcome.Unverified => NoticeAction.ContactSupport,
            ActivationOutcome.UpdateRequired or ActivationOutcome.LinkUpdateRequired => NoticeAction.UpdateRalvalia,
            _ => NoticeAction.None,
        };
        Result = new Notice(string.Empty, message, kind, Announce: true, Action: action);
    }

    private void OfferTheRecordedKey()
    {
        // Refills the field only when it is blank, so a key the user is typing is never
        // overwritten by the revoked key's claims.
        if (_license.Status is { State: LicenseState.Revoked, Claims: { } claims } &&
            KeyText.Trim().Length == 0)
        {
            KeyText = claims.LicenseKey;
        }
    }

    private void OnStatusChanged()
    {
        // A check warning survives a status change only while the headline and detail it was
        // raised against are unchanged; otherwise it describes a state no longer shown.
        if (_verifyResult is not null && _verifyWarning != (Headline, Detail)) ClearVerifyResult();
        OfferTheRecordedKey();
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(ShowKeyEntry));
        OnPropertyChanged(nameof(CanCheck));
        OnPropertyChanged(nameof(Fix));
        OnPropertyChanged(nameof(ShowTryAgain));
        OnPropertyChanged(nameof(ShowRenew));
        OnPropertyChanged(nameof(ShowReset));
        OnPropertyChanged(nameof(ActivateLabel));
        RefreshFreeTime();
    }

    private void OnUpdateRequirementChanged() => OnPropertyChanged(nameof(ShowUpdateNotice));

    /// <summary>
    /// Remaining unlicensed time, for the licensing surface.
    /// Everything here has one producer: <see cref="FreeTimeCopy"/>, against <see cref="FreeTimeLedger"/>.
    /// </summary>
    public string FreeTimeText => FreeTimeCopy.LeftLine(_freeTime.Left);

    /// <summary>
    /// Shown only off a calendar, and only while the licence status allows free time or new trials are limited.
    /// </summary>
    public bool ShowFreeTime => _freeTime.Calendar is null &&
                                (_license.Status.CanUseFreeTime || _license.NewTrialsLimited);

    /// <summary>
    /// The ledger is not observable and does not know the PC's licence changed, so the one code
    /// that is already there to ask re-raises, and the surface re-reads.
    /// </summary>
    public void RefreshFreeTime()
    {
        // Headline and Detail read the ledger too, so they are raised with the free-time lines
        // even when only status changed.
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(FreeTimeText));
        OnPropertyChanged(nameof(ShowFreeTime));
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        // Clearing first also resets the previous activation outcome through OnResultChanged, so
        // the label does not show "Try Again" while the new attempt runs.
        Result = null;
        IsWorking = true;
        var outcome = await _license.ActivateAsync(KeyText, CancellationToken.None);
        // Cleared before ShowResult so CanOpenCheckout and the command states are current when the
        // outcome note is announced.
        IsWorking = false;
        ShowResult(outcome);
        // Only a successful activation empties the field; on failure the key stays for correction
        // or retry.
        if (outcome == ActivationOutcome.Activated) KeyText = "";
        else if (outcome == ActivationOutcome.SeatsFull) KeyFocusRequested?.Invoke();
    }

    /// <summary>
    /// Whitespace-only keys count as empty, so a pasted blank line cannot start an activation.
    /// </summary>
    private bool CanActivate() => !IsWorking && KeyText.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanSendLink))]
    private async Task SendLinkAsync()
    {
        IsWorking = true;
        var sent = await _license.RequestRestoreLinkAsync(EmailText, CancellationToken.None);
        IsWorking = false;
        _verifyResult = null;
        Result = new Notice(
            string.Empty,
            sent
                ? "If a subscription matches that email, a sign-in link is on its way. Open it on this PC and keep RALVALIA open."
                : "The restore link could not be requested. Try again, or paste your license key.",
            sent ? NoticeKind.Informational : NoticeKind.Warning,
            Announce: true);
    }

    /// <summary>
    /// Only an '@' is required; any further address checking is left to the restore-link request.
    /// </summary>
    private bool CanSendLink() => !IsWorking && EmailText.Contains('@', StringComparison.Ordinal);

    [RelayCommand]
    private async Task CheckAsync()
    {
        ClearVerifyResult();
        var outcome = await _license.VerifyAsync(CancellationToken.None);
        var message = LicenseCopy.Message(outcome);
        // A null message means the check needs no note, and no verify warning is recorded.
        if (message is null) return;
        // Snapshot of the status text this warning belongs to, compared in OnStatusChanged.
        _verifyWarning = (Headline, Detail);
        Result = new Notice(string.Empty, message, NoticeKind.Warning, Announce: true,
            Action: outcome == CheckOutcome.NotActivated ? NoticeAction.ContactSupport : NoticeAction.None);
        // Recorded by reference after assignment, because OnResultChanged drops the marker
        // whenever Result holds any other instance.
        _verifyResult = Result;
    }

    private void ClearVerifyResult()
    {
        // Only clears the visible note when it is still the check warning, so a later activation
        // or checkout message is never wiped by a stale verify result.
        if (ReferenceEquals(Result, _verifyResult)) Result = null;
        _verifyResult = null;
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Declining the confirmation leaves the current note and licence untouched.
        if (!await _confirmation.ConfirmDeactivateAsync()) return;
        var message = LicenseCopy.Message(await _license.DeactivateAsync(CancellationToken.None));
        if (message is not null)
        {
            _verifyResult = null;
            Result = new Notice(string.Empty, message, NoticeKind.Warning, Announce: true);
        }
    }

    [RelayCommand]
    private void TryAgain() => _license.Reload();

    [RelayCommand]
    private async Task ResetAsync()
    {
        if (!await _confirmation.ConfirmResetAsync()) return;
        _license.ResetRecord();
    }
}
