using Microsoft.Win32;
using RALVALIA.Core.Reading;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>The Windows privacy switches for the microphone, as they stand for this desktop app.</summary>
public static class MicrophoneAccessProbe
{
    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    public static MicrophoneAccess Read()
    {
        try
        {
            // The machine-wide switch (or a policy) comes first; then the user's, then the user's
            // switch for desktop apps.
            if (Value(Registry.LocalMachine, Store) is "Deny") return MicrophoneAccess.Restricted;
            var user = Value(Registry.CurrentUser, Store);
            var desktop = Value(Registry.CurrentUser, Store + @"\NonPackaged");
            if (user is "Deny" || desktop is "Deny") return MicrophoneAccess.Denied;
            return user is "Allow" || desktop is "Allow" ? MicrophoneAccess.Allowed : MicrophoneAccess.Unknown;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return MicrophoneAccess.Unknown;
        }
    }

    private static string? Value(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return key?.GetValue("Value") as string;
    }
}
