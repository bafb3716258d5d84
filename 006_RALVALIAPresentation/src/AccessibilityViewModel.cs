using CommunityToolkit.Mvvm.ComponentModel;

namespace RALVALIA.Presentation;

using RALVALIA.Core.Settings;

/// <summary>
/// Settings → Accessibility: the dyslexia-friendly switch (the typeface you read with everywhere you look at
/// text), and an increase-contrast switch for the prompter on top of it.
/// </summary>
public sealed class AccessibilityViewModel : ObservableObject
{
    private readonly SettingsStore _settings;

    public AccessibilityViewModel(SettingsStore settings)
    {
        _settings = settings;
    }

    public bool DyslexiaFriendlyText
    {
        get => _settings.Current.DyslexiaFriendlyText;
        set
        {
            // Every set saves and notifies, even when the value is unchanged.
            _settings.Update(s => s with { DyslexiaFriendlyText = value });
            OnPropertyChanged(nameof(DyslexiaFriendlyText));
        }
    }

    /// <summary>
    /// Saved and raised on its own; nothing else on this page is refreshed when it changes.
    /// </summary>
    public bool PrompterIncreaseContrast
    {
        get => _settings.Current.PrompterIncreaseContrast;
        set
        {
            _settings.Update(s => s with { PrompterIncreaseContrast = value });
            OnPropertyChanged(nameof(PrompterIncreaseContrast));
        }
    }
}
