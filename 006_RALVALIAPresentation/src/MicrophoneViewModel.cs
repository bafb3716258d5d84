using CommunityToolkit.Mvvm.ComponentModel;

namespace RALVALIA.Presentation;

using System.Collections.Generic;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;

/// <summary>
/// Which microphone RALVALIA listens with: Windows' default first, then every microphone the catalogue lists.
/// Choosing one saves at once.
/// </summary>
public sealed class MicrophoneViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private Microphone? _selected;

    /// <summary>
    /// Builds the list from the catalogue and selects the microphone the saved choice resolves to.
    /// </summary>
    public MicrophoneViewModel(SettingsStore settings, IMicrophoneCatalog catalog,
        IInputDeviceChoice? devices = null)
    {
        _settings = settings;
        // The catalogue is read once; later device changes do not reach this list.
        IReadOnlyList<Microphone> real = catalog.List();

        (Microphone? found, bool isDefault) =
            MicrophoneChoice.Resolve(real, settings.Current.MicrophoneId, devices);

        // The "Windows default" item has the id ""; when the default was resolved, its name stands
        // behind it in parentheses.
        if (found is null) { Microphones = real; return; }

        // The default item's id is empty, so the saved setting treats it as no particular
        // microphone.
        var defaultItem = new Microphone("", isDefault
            ? "Windows default (" + found.Name + ")" : "Windows default");
        // The default item always comes first, ahead of the catalogue's order.
        Microphones = [defaultItem, .. real];
        _selected = isDefault ? defaultItem : found;
    }

    public IReadOnlyList<Microphone> Microphones { get; }

    public Microphone? Selected
    {
        get => _selected;
        set
        {
            // An unchanged or null selection saves nothing.
            if (!SetProperty(ref _selected, value) || value is null) return;
            // Choosing the default item stores a null id rather than its empty id.
            string? id = MicrophoneChoice.IsWindowsDefault(value) ? null : value.Id;
            _settings.Update(s => s with { MicrophoneId = id });
        }
    }

    /// <summary>
    /// Counts the list as built, including the default item when one was added.
    /// </summary>
    public bool HasMicrophones => Microphones.Count > 0;
    public string Placeholder => HasMicrophones ? "Choose a microphone" : "No microphone found";

    /// <summary>
    /// "RALVALIA listens to this one while you read" when there is a microphone to listen with.
    /// </summary>
    public string Help => HasMicrophones
        ? "RALVALIA listens to this one while you read."
        : "Connect a microphone, and it shows up here.";
}
