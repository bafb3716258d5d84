using Microsoft.Win32;

namespace RALVALIA.Infrastructure.Updates;

/// <summary>Readings of the PC the updater waits on before it interrupts anyone.</summary>
public static class UpdateQuietReadings
{
    private const string MicrophoneStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>
    /// Whether any app has the microphone open now: Windows' privacy records show a use that has
    /// started and not stopped. Null when the records cannot be read.
    /// </summary>
    public static bool? MicrophoneInUse()
    {
        try
        {
            using var store = Registry.CurrentUser.OpenSubKey(MicrophoneStore);
            if (store is null) return null;
            using var desktop = store.OpenSubKey("NonPackaged");
            return InUse(store) || (desktop is not null && InUse(desktop));
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static bool InUse(RegistryKey apps)
    {
        foreach (var name in apps.GetSubKeyNames())
        {
            using var app = apps.OpenSubKey(name);
            if (app?.GetValue("LastUsedTimeStart") is long start && start != 0
                && app.GetValue("LastUsedTimeStop") is long stop && stop == 0)
                return true;
        }
        return false;
    }
}
