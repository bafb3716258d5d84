namespace RALVALIA.Core.Updates;

/// <summary>What a check unit does with a downloaded update.</summary>
public enum UpdateOffer
{
    /// <summary>The version has not been offered yet.</summary>
    AskOnce,
    /// <summary>The version has already been offered.</summary>
    ShowInPlace,
    /// <summary>The deferred install already holds this version, so nothing is added.</summary>
    ArmWithoutAsking,
}

/// <summary>The rules of a check unit, free of timers, the network, and the interface.</summary>
public static class UpdateCheckRules
{
    /// <summary>Classifies a decoded release against this build, this machine, and the channel's minimum.</summary>
    public static UpdateCheckStatus Outcome(Version? newest, Version current, Version? minimumOs, Version os)
    {
        // No decoded release is reported as unavailable, not as up to date.
        if (newest is null) return UpdateCheckStatus.Unavailable;
        // An equal version counts as up to date; only a strictly newer release moves on to the OS
        // check.
        if (newest <= current) return UpdateCheckStatus.UpToDate;
        // The OS check runs only for a newer release, so an old machine on the current version
        // still reads up to date. A null minimum allows every OS.
        if (minimumOs is not null && os < minimumOs) return UpdateCheckStatus.Unavailable;
        return UpdateCheckStatus.Ready;
    }

    /// <summary>Whether a ready release warrants a dialog; only an automatic check while settings are closed opens one.</summary>
    public static bool OffersDialog(bool userInitiated, bool settingsOpen) => !userInitiated && !settingsOpen;

    /// <summary>The upgrade row's glyph and text for a recorded outcome.</summary>
    public static (string glyph, string text) Display(UpdateCheckStatus status, Version? ready, Version current) => status switch
    {
        UpdateCheckStatus.Checking => ("\uE895", "Checking…"),
        UpdateCheckStatus.UpToDate => ("\uE73E", $"Up to date (RALVALIA {current})"),
        UpdateCheckStatus.Unavailable => ("\uE7BA", "Updates are unavailable. Get RALVALIA at download.example."),
        UpdateCheckStatus.Ready => ("\uE896", ready is null ? "An update is ready" : "RALVALIA " + UpdateVersions.Display(ready) + " is ready"),
        UpdateCheckStatus.InstallOnQuit => ("\uE896", ready is null
            ? "An update installs when you quit RALVALIA"
            : "RALVALIA " + UpdateVersions.Display(ready) + " installs when you quit RALVALIA"),
        _ => ("", ""),
    };

    /// <summary>What this check unit will do with a finished download, decided from its own and the deferred install's recorded versions.</summary>
    /// <remarks>Comparison is between the same display text the rest of the interface uses; null names nothing and equals nothing.</remarks>
    public static UpdateOffer OfferAfterDownload(Version release, string? offeredVersion, string? installOnQuitVersion)
    {
        var display = UpdateVersions.Display(release);
        // The deferred install is checked first, so a version both offered and armed is armed
        // without asking again.
        if (installOnQuitVersion == display) return UpdateOffer.ArmWithoutAsking;
        if (offeredVersion == display) return UpdateOffer.ShowInPlace;
        return UpdateOffer.AskOnce;
    }

    /// <summary>Whether the setup must carry a valid Authenticode signature: when the running app is signed or the setup carries one.</summary>
    public static bool AuthenticodeRequired(bool runningAppSigned, bool setupCarriesSignature) =>
        runningAppSigned || setupCarriesSignature;
}
