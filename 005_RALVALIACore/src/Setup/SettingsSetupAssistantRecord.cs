using RALVALIA.Core.Settings;

namespace RALVALIA.Core.Setup;

/// <summary>
/// The application's first-run record, in the settings file the running application reads on
/// its next start.
/// </summary>
public sealed class SettingsSetupAssistantRecord : ISetupAssistantRecord
{
    private readonly SettingsStore _settings;

    public SettingsSetupAssistantRecord(SettingsStore settings) { _settings = settings; }

    public bool IsCompleted => _settings.Current.WelcomeDone;

    /// <summary>
    /// Writes through the settings store, so the flag survives into the application's next start.
    /// </summary>
    public void MarkCompleted() => _settings.Update(s => s with { WelcomeDone = true });
}
