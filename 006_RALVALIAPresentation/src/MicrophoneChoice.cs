using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;

namespace RALVALIA.Presentation;

/// <summary>The microphone-panel decisions kept out of the window code-behind, testable without a device.</summary>
internal static class MicrophoneChoice
{
    /// <summary>The id the microphone control stores for Windows' default recording device.</summary>
    public const string WindowsDefaultId = "";

    /// <summary>Whether the microphone the picker offers is the entry that stands for Windows' default recording device.</summary>
    public static bool IsWindowsDefault(Microphone microphone)
    {
        return microphone.Id.Length == 0;
    }

    /// <summary>Decides which microphone the panel shows. A recorded id that still resolves keeps its place; otherwise the microphone Windows currently uses, or failing that the first listed one, is shown,
    /// and the bool reports that the recorded choice is outdated.</summary>
    public static (Microphone Chosen, bool OutdatedChoice) Resolve(IReadOnlyList<Microphone> listed, string? chosenId, IInputDeviceChoice? devices)
    {
        // An empty list yields a null microphone with the outdated flag set, so callers must check
        // the count before using the chosen entry.
        if (listed.Count == 0) return (null!, true);
        if (chosenId is not null)
        {
            // Ids match by exact ordinal equality; an empty id still matches the entry standing
            // for Windows' default device.
            var chosen = listed.FirstOrDefault(microphone => microphone.Id == chosenId);
            if (chosen is not null) return (chosen, false);
        }
        // With no device source or no current id, the first listed microphone is shown.
        var currentId = devices?.CurrentId;
        var windowsDefault = currentId is null ? null : listed.FirstOrDefault(microphone => microphone.Id == currentId);
        return (windowsDefault ?? listed[0], true);
    }
}
