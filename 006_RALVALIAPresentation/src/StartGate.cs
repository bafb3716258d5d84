namespace RALVALIA.Presentation;

/// <summary>
/// Whether Start is disabled, and the help line that says why.
/// </summary>
public readonly record struct StartGateState(bool IsDisabled, string Help);

/// <summary>
/// Start Prompter: one rule for whether it can be pressed and what its help says.
/// </summary>
public static class StartGate
{
    public const string Title = "Start Prompter";

    public const string ShortcutLabel = "Ctrl+Enter";

    public const string ReadyStartHelp = "Shows your script and follows your voice when RALVALIA is ready (Ctrl+Enter)";

    public const string CountdownHelp = "Shows your script and follows your voice after the countdown (Ctrl+Enter)";
    public const string WaitsForModelHelp = "Start Prompter is available once RALVALIA is ready.";

    public const string WaitsForVoiceSetupHelp = "Finish setting up your voice first.";

    public const string WriteFirstHelp = "Add some words to read first.";

    public const string LicenseHelp = "RALVALIA needs a license to follow your voice.";

    public const string NeedsLicenseHelp = "RALVALIA needs a license. Activate it in Settings › License.";

    /// <summary>The help of a Start that can go ahead: at once, or after the countdown.</summary>
    public static string OrdinaryHelp(bool readyStart = true) => readyStart
            ? ReadyStartHelp
            : CountdownHelp;

    /// <summary>
    /// True when no load is pending and voice tracking is not allowed.
    /// </summary>
    public static bool NeedsLicense(bool loadIsPending, bool allowsVoiceTracking)
        => !loadIsPending && !allowsVoiceTracking;

    /// <summary>
    /// Start is disabled without a script, without words, while the model loads, while a sheet or talk is
    /// open, during voice setup, or after a preparation failure. The help names the first reason; a refused
    /// license only changes the help.
    /// </summary>
    public static StartGateState State(bool hasScript, bool hasWords, bool waitsForModel, bool licenseRefuses,
        string? splitHelp = null, bool sheetUp = false, bool talkOpen = false, bool setupReading = false,
        bool readyStart = true, string? preparationFailure = null)
    {
        // A script with no words is disabled and named apart from having no script at all.
        bool refusesWriteFirst = hasScript && !hasWords;
        // The license refusal is not in this list, so it never disables Start.
        bool eitherButton = !hasScript || refusesWriteFirst || waitsForModel || preparationFailure is not null
            || sheetUp || talkOpen || setupReading;
        string reason;
        // The order sets which single reason shows: failure, voice setup, model load, missing
        // words, then the rest.
        if (preparationFailure is not null) reason = preparationFailure;
        else if (setupReading) reason = WaitsForVoiceSetupHelp;
        else if (waitsForModel) reason = WaitsForModelHelp;
        else if (refusesWriteFirst) reason = WriteFirstHelp;
        else reason = splitHelp ?? (licenseRefuses ? LicenseHelp : OrdinaryHelp(readyStart));
        return new(eitherButton, reason);
    }

    /// <summary>The decision without the script's word check, for callers that have none.</summary>
    public static StartGateState StateWithoutPrechecks(bool hasScript, bool waitsForModel, bool needsLicense,
        bool talkOpen = false, bool setupReading = false, bool readyStart = true)
    {
        // Here a missing license does disable Start, unlike State.
        bool eitherButton = !hasScript || waitsForModel || needsLicense || talkOpen || setupReading;
        string reason;
        // Voice setup outranks model loading, which outranks the license.
        if (setupReading) reason = WaitsForVoiceSetupHelp;
        else if (waitsForModel) reason = WaitsForModelHelp;
        else if (needsLicense) reason = NeedsLicenseHelp;
        else reason = OrdinaryHelp(readyStart);
        return new StartGateState(eitherButton, reason);
    }
}
