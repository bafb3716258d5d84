namespace RALVALIA.Core.Reading;

/// <summary>
/// Decides microphone access from the consent facts. A policy setting is decisive; otherwise any Deny value
/// among the machine, user, desktop-apps and app values denies access.
/// </summary>
public static class MicrophoneAccessRules
{
    public const string SettingsUri = "ms-settings:privacy-microphone";
    /// <summary>
    /// How often the access decision is re-evaluated after the user is sent to the settings page.
    /// </summary>
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(2);

    public static MicrophoneAccess Decide(ConsentFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Policy 2 forces deny.
        if (facts.PolicyLetAppsAccess == 2) return MicrophoneAccess.Restricted;
        // Policy 1 forces allow.
        if (facts.PolicyLetAppsAccess == 1) return MicrophoneAccess.Allowed;

        // Only reached when no policy value of 1 or 2 is set. One Deny at any of the four levels
        // denies; every value unset grants access.
        return Denies(facts.MachineValue) || Denies(facts.UserValue) || Denies(facts.DesktopAppsValue)
               || Denies(facts.AppValue)
            ? MicrophoneAccess.Denied
            : MicrophoneAccess.Allowed;
    }

    /// <summary>
    /// The non-packaged consent store names its key after the executable path with '\' replaced by '#'.
    /// </summary>
    public static string NonPackagedKeyName(string exePath)
    {
        ArgumentNullException.ThrowIfNull(exePath);
        // For example C:\App\a.exe becomes C:#App#a.exe. A path with no backslash comes back
        // unchanged.
        return exePath.Replace('\\', '#');
    }

    /// <summary>Only a Deny value denies; an unset or other value grants consent.</summary>
    private static bool Denies(string? value) =>
        string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
}
