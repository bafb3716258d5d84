using System;
using System.Linq;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Presentation;

namespace RALVALIA.App.FirstRun;

/// <summary>
/// Adapts the Calibration → Reading shell to the existing presentation presenter, so the 
/// engine never references WinUI. The presenter owns its own lifetime; we forward Open with its
/// completion callback and Close on our own session-end path.
/// </summary>
internal sealed class PrompterPresenterAdapter : IFirstReadPrompter
{
    private readonly IPrompterPresenter presenter;

    public PrompterPresenterAdapter(IPrompterPresenter presenter) => this.presenter = presenter;

    public void Open(ReadingSession session, Action closed) => presenter.Open(session, closed);
    public void Close() => presenter.Close();
}

/// <summary>Reports the input device the user chose, falling back to the system default capture device.</summary>
internal sealed class InputDeviceChoice : IInputDeviceChoice
{
    private readonly RALVALIA.Core.Settings.SettingsStore settings;
    private readonly IMicrophoneCatalog catalog;

    public InputDeviceChoice(RALVALIA.Core.Settings.SettingsStore settings, IMicrophoneCatalog catalog)
    {
        this.settings = settings;
        this.catalog = catalog;
    }

    public string? CurrentId
    {
        // The catalog is listed on every read, so the answer follows devices as they are plugged
        // in or removed.
        get
        {
            // Never return a stale preference that is absent from the current microphone list.
            var microphones = catalog.List();
            var chosen = settings.Current.MicrophoneId;
            if (chosen != null && microphones.Any(m => m.Id == chosen))
                return chosen;

            try
            {
                // Role.Console picks the default capture endpoint for general use. The enumerator
                // and device are disposed before returning, so only the ID string leaves.
                using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(
                    NAudio.CoreAudioApi.DataFlow.Capture,
                    NAudio.CoreAudioApi.Role.Console);
                return defaultDevice.ID;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // If the default endpoint cannot be read, the first listed microphone is used.
                // With an empty list the result is null.
                return microphones.Count > 0 ? microphones[0].Id : null;
            }
        }
    }

    /// <summary>
    /// Returns null when the id is not in the current microphone list.
    /// </summary>
    public string? NameOf(string id) => catalog.List().FirstOrDefault(m => m.Id == id)?.Name;
}

/// <summary>Setup actions: the OS microphone privacy page, the setup check and the Licence settings section.</summary>
internal sealed class SetupActions : ISetupActions
{
    private readonly ISettingsNavigator navigator;
    private readonly RALVALIA.App.Repair.RepairKitHost repair;

    public SetupActions(ISettingsNavigator navigator, RALVALIA.App.Repair.RepairKitHost repair)
    {
        this.navigator = navigator;
        this.repair = repair;
    }

    public void OpenMicrophonePrivacySettings()
    {
        // The launch task is discarded, so whether the settings page actually opened is never
        // observed here.
        _ = Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
    }

    public void OpenCheckMySetup() => repair.Open();

    public void OpenLicence() => navigator.Open(SettingsSection.License);
}
