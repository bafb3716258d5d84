using System.Text.RegularExpressions;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// What the license screen and its presenter say when something goes wrong — kept together so the
/// screen looks like one hand wrote it, and so the same situation always gets the same words.
/// </summary>
public static class LicenseCopy
{
    public const string BuyUrl = "https://www.voicecue.example/pricing";
    public const string SupportUrl = "https://www.voicecue.example/contact";
    public const string DownloadUrl = "https://www.voicecue.example/download";
    public const string PlanName = "RALVALIA Pro";

    /// <summary>
    /// DeactivateButton ends in an ellipsis because it opens the DeactivateTitle confirmation, and
    /// DeactivateAction is the button that actually carries out the deactivation.
    /// </summary>
    public const string DeactivateButton = "Deactivate This PC…";
    public const string DeactivateTitle = "Deactivate RALVALIA on this PC?";
    public const string DeactivateMessage =
        "Voice following stops here, and the license is free to use on another computer.";
    public const string DeactivateAction = "Deactivate";
    public const string SeatsFull =
        "This key is in use on another computer. On that computer, open Settings › License and " +
        "choose Deactivate. Then try again here.";
    // After Restore the old button disappears, so the wizard must point at the new link instead.
    public const string SeatsFullAfterRestore =
        "This key is in use on another computer. On that computer, open Settings › License and " +
        "choose Deactivate. Then choose Restore to request a new activation link.";
    public const string RestoreSent =
        "If a subscription matches that email, a sign-in link is on its way. Open it on this PC " +
        "and keep RALVALIA open.";
    public const string RestoreFailed =
        "The restore link could not be requested. Try again, or paste your license key.";
    public const string CheckoutCouldNotStart =
        "RALVALIA could not start checkout. Please try again.";
    public const string CheckoutBrowserUnavailable =
        "RALVALIA could not open your browser. Please try again.";
    public const string CheckoutOpened =
        "Choose your plan in the browser. Keep RALVALIA open to finish activation.";
    public const string CheckoutPlansLine =
        "Monthly and yearly plans are available on voicecue.example. Checkout opens in your browser.";
    public const string OtherComputerUnavailable =
        "That computer isn't available? Contact Support";

    public const string UpdateRequiredNotice =
        "A newer version of RALVALIA is needed. Check for updates to continue.";
    public const string UpdateRequiredAction = "Check for Updates…";
    public const string DownloadLatest = "Download the Latest RALVALIA";
    /// <summary>
    /// This text serves the ReleasePending deactivation outcome. The key is gone locally while the
    /// seat may still count on the server until a later online release.
    /// </summary>
    public const string DeactivateUnconfirmed =
        "The license was removed from this PC. Its seat on the server could not be released yet; " +
        "RALVALIA releases it by itself the next time this PC is online. If another PC reaches the " +
        "device limit before then, contact support using your license email.";
    public const string VerifyFailed =
        "Verification didn't go through. Check the connection and try again.";
    /// <summary>
    /// ResetAction follows the same pattern: ResetTitle and ResetMessage confirm, and ResetConfirm
    /// commits.
    /// </summary>
    public const string ResetAction = "Reset License…";
    public const string ResetTitle = "Reset the license on this PC?";
    public const string ResetMessage =
        "You'll enter your key again. That needs an internet connection.";
    public const string ResetConfirm = "Reset";
    /// <summary>
    /// Every checkout outcome except Opened and BrowserUnavailable maps to the could-not-start
    /// text, including values added to the enum later.
    /// </summary>
    public static string Message(CheckoutOutcome outcome) => outcome switch
    {
        CheckoutOutcome.Opened => CheckoutOpened,
        CheckoutOutcome.BrowserUnavailable => CheckoutBrowserUnavailable,
        _ => CheckoutCouldNotStart,
    };

    /// <summary>
    /// The fallback arm catches any activation outcome not listed, so a new enum value shows a
    /// generic retry message rather than throwing.
    /// </summary>
    public static string Message(ActivationOutcome outcome) => outcome switch
    {
        ActivationOutcome.Activated =>
            "This PC is activated.",
        ActivationOutcome.KeyShape =>
            "Enter the license key from your purchase email. It looks like RALVALIA-XXXX-XXXX-XXXX.",
        ActivationOutcome.NotFound =>
            "RALVALIA couldn't find that key. Check it against your purchase email.",
        ActivationOutcome.SeatsFull =>
            SeatsFull,
        ActivationOutcome.Revoked =>
            "This license has been canceled.",
        ActivationOutcome.Expired =>
            "This license has expired.",
        ActivationOutcome.Unreachable =>
            "RALVALIA couldn't reach the license server. Check that this PC is online, then try again.",
        // Network and key are fine here: saying "check your connection" would send someone on an
        // errand that plainly succeeds.
        ActivationOutcome.StorageFailed =>
            "RALVALIA couldn't save the license on this PC. Your key and your internet connection " +
            "are fine. Try again in a moment.",
        ActivationOutcome.LinkInvalid =>
            "That activation link is no longer valid. Start checkout or restore from RALVALIA again.",
        ActivationOutcome.LinkExpired =>
            "That activation link has expired. Start restore from RALVALIA again.",
        ActivationOutcome.UpdateRequired =>
            UpdateRequiredNotice,
        ActivationOutcome.NewTrialsLimited =>
            FreeTimeCopy.NewTrialsLimitedTitle(null),
        ActivationOutcome.LinkUpdateRequired =>
            $"Update RALVALIA, then start restore again.",
        ActivationOutcome.TalkDeferred =>
            "Finish your talk, then try again.",
        ActivationOutcome.LinkTalkRetry =>
            "Finish your talk, then open the activation link again.",
        ActivationOutcome.LinkTalkDeferred =>
            "Finish your talk, then choose Restore to request a new activation link.",
        _ => "Activation didn't finish. Try again in a moment.",
    };

    /// <summary>Adds where RALVALIA is running to what the server said, so there's no guessing.</summary>
    public static string ThisPc(string deviceName) => $"This PC: {deviceName}";

    /// <summary>
    /// Only SeatsFull uses the device name. Every other outcome ignores deviceName and
    /// needsNewRestoreLink and returns the same text as the one-argument overload.
    /// </summary>
    public static string Message(ActivationOutcome outcome, string deviceName,
        bool needsNewRestoreLink = false)
    {
        // The SeatsFull check comes first so the plain Message(outcome) call is never used for the
        // seat-full case when a device name is available.
        if (outcome != ActivationOutcome.SeatsFull) return Message(outcome);

        // The two seat-full texts differ only in their final step, so the caller must pass
        // needsNewRestoreLink to match which button is still on screen.
        var instruction = needsNewRestoreLink ? SeatsFullAfterRestore : SeatsFull;
        // The device line goes on its own line after the instruction, for example "…Then try again
        // here.\nThis PC: OFFICE-DESK".
        return $"{instruction}\n{ThisPc(deviceName)}";
    }

    /// <summary>
    /// The message for a license that was NOT switched on — trying again or startup.
    /// </summary>
    public static string? Message(CheckOutcome outcome) => outcome switch
    {
        CheckOutcome.UpdateRequired => UpdateRequiredNotice,
        CheckOutcome.Unreachable or CheckOutcome.Revoked or
            CheckOutcome.Expired or CheckOutcome.NotFound or CheckOutcome.NotActivated or
            CheckOutcome.Malformed => VerifyFailed,
        CheckOutcome.StorageFailed => Message(ActivationOutcome.StorageFailed),
        _ => null,
    };

    /// <summary>Null when this PC is clean.</summary>
    public static string? Message(DeactivationOutcome outcome) => outcome switch
    {
        DeactivationOutcome.ReleasePending => DeactivateUnconfirmed,
        // Say what happened rather than "check your connection" — network is fine here.
        DeactivationOutcome.StorageFailed => Message(ActivationOutcome.StorageFailed),
        DeactivationOutcome.TalkDeferred => "Available when you stop reading.",
        _ => null,
    };

    /// <summary>The plain sentence headline for a state — asserted, never asked.</summary>
    public static string Headline(LicenseStatus status) => status.State switch
    {
        LicenseState.None => "Activate RALVALIA to follow your voice.",
        LicenseState.TrialNeedsRenewal => "Activate RALVALIA to follow your voice.",
        LicenseState.Expired => "This license has expired.",
        LicenseState.OfflineTooLong => "RALVALIA hasn't been able to check your license for 30 days.",
        LicenseState.Revoked => "This license is no longer valid on this PC.",
        LicenseState.Unreadable => "RALVALIA can't read the license saved on this PC.",
        LicenseState.UnknownSigner => "RALVALIA can't read the license saved on this PC.",
        LicenseState.AnotherPc => "This license was set up on another PC.",
        LicenseState.Courtesy => "Your subscription period has ended.",
        LicenseState.CourtesyAhead => "Your subscription period has ended.",
        _ => "RALVALIA Pro is active on this PC.",
    };

    /// <summary>
    /// What happens and what to do about it — the same words whoever calls this, so
    /// the settings panel and the nag can never drift apart.
    /// </summary>
    public static string Detail(LicenseStatus status)
        => Detail(status, DateTimeOffset.Now);

    /// <summary>
    /// Taking now as a parameter keeps the Courtesy text testable. The overload above passes the
    /// real clock.
    /// </summary>
    public static string Detail(LicenseStatus status, DateTimeOffset now) => status.State switch
    {
        LicenseState.None or LicenseState.TrialNeedsRenewal
            => "Your scripts and slides stay yours to open and export.",

        LicenseState.Expired
            => "Open License Options to subscribe again.",

        LicenseState.OfflineTooLong
            => "Connect this PC to the internet so RALVALIA can check it.",

        LicenseState.Revoked
            => "Your scripts and slides stay yours to open and export. To edit and follow your voice, activate a valid key.",

        LicenseState.Unreadable or LicenseState.UnknownSigner
            => "Your scripts and slides stay yours to open and export.",

        LicenseState.AnotherPc
            => "Activate it on this PC with the same key; it's already filled in.",

        LicenseState.Courtesy =>
            $"Talks keep starting until {Until(status.CourtesyEnds ?? now, now)}. Renew to keep going.",

        LicenseState.CourtesyAhead
            => "Your next talk still starts. Renew to keep going.",

        LicenseState.Grace =>
            $"Last checked {status.Claims.CheckedAt.LocalDateTime:d}. " +
            $"RALVALIA keeps working offline until " +
            $"{(status.Claims.CheckedAt + LicenseStatus.GraceFor).LocalDateTime:d}, " +
            "and checks again by itself when this PC is online.",

        _ => $"Valid until {status.Claims.ExpiresAt.LocalDateTime:D}.",
    };

    /// <summary>The one fix offered for a state — no menu, one sentence, one button.</summary>
    public static LicenseFix Fix(LicenseStatus status) => status.State switch
    {
        LicenseState.None => LicenseFix.Activate,
        LicenseState.Revoked => LicenseFix.Activate,
        LicenseState.TrialNeedsRenewal => LicenseFix.Activate,
        LicenseState.Grace => LicenseFix.CheckNow,
        LicenseState.OfflineTooLong => LicenseFix.CheckNow,
        LicenseState.Expired => LicenseFix.Renew,
        LicenseState.Courtesy => LicenseFix.Renew,
        LicenseState.CourtesyAhead => LicenseFix.Renew,
        LicenseState.Unreadable => LicenseFix.TryAgain,
        LicenseState.AnotherPc => LicenseFix.ActivateThisPc,
        LicenseState.UnknownSigner => LicenseFix.ActivateThisPc,
        _ => LicenseFix.None,
    };

    /// <summary>
    /// LicenseFix.Activate and any fix not listed here, LicenseFix.None included, both get the
    /// "Activate" label. Callers that must hide the button for None have to check the fix
    /// themselves.
    /// </summary>
    public static string FixLabel(LicenseFix fix) => fix switch
    {
        LicenseFix.CheckNow => "Check Now",
        LicenseFix.Renew => "Renew",
        LicenseFix.ActivateThisPc => "Activate This PC",
        LicenseFix.TryAgain => "Try Again",
        LicenseFix.DownloadLatest => DownloadLatest,
        _ => "Activate",
    };

    /// <summary>"2:14 PM today", "2:14 PM tomorrow", or "2:14 PM on 5/19/2025".</summary>
    public static string Until(DateTimeOffset when, DateTimeOffset now)
    {
        // Both instants are converted to local time before their dates are compared, so "today"
        // and "tomorrow" follow the user's calendar rather than the offsets stored in the values.
        var local = when.ToLocalTime();
        var time = local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        // The day is taken from now's local date, so a deadline at 1:00 AM the next local day
        // reads "1:00 AM tomorrow", even if fewer than 24 hours remain.
        var today = now.ToLocalTime().Date;

        // A deadline earlier today still reads "today". Earlier days fall through to the dated
        // form, because only today and tomorrow are singled out.
        if (local.Date == today) return $"{time} today";
        if (local.Date == today.AddDays(1)) return $"{time} tomorrow";
        // The time and date formats follow CurrentCulture, so the same deadline may read "14:14 on
        // 19/05/2025" under another culture.
        return $"{time} on {local.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}";
    }
}

/// <summary>
/// The shape of a RALVALIA key, and nothing else about it.
///
/// This deliberately does NOT say whether a key belongs to a customer. Any check that
/// ran offline would be defeated by reading this DLL — that is the whole reason the
/// server signs. Here we only catch the mistakes worth correcting before the network
/// is even touched: a pasted sentence, a truncated copy, a key in the wrong case.
/// </summary>
public static partial class LicenseKey
{
    /// <summary>The key as one token, or null when it cannot be a RALVALIA key at all.</summary>
    public static string? Normalize(string input)
    {
        // Trimming and upper-casing before matching is what lets a padded or lower-case paste
        // through: "  ralvalia-abcd-efgh-jkmn " comes back as "RALVALIA-ABCD-EFGH-JKMN". Spaces inside the
        // key are not removed, so a key split by a space still fails. The invariant upper-casing
        // keeps the result the same whatever the current culture's casing rules are.
        var key = input.Trim().ToUpperInvariant();
        // The returned token is the upper-cased form, always 19 characters: "RALVALIA-" plus three
        // groups of four joined by hyphens. Anything else gives null, never a partly cleaned
        // string.
        return Shape().IsMatch(key) ? key : null;
    }

    // Alphabet leaves out 0/O and 1/I/L.
    [GeneratedRegex(@"^RALVALIA-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$")]
    private static partial Regex Shape();
}
