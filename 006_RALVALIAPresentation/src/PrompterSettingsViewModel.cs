using CommunityToolkit.Mvvm.ComponentModel;

namespace RALVALIA.Presentation;

using System.Globalization;
using System.Linq;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Settings;

/// <summary>
/// The prompter's own look: style, text size, lines, mirroring and the countdown before reading begins.
/// Every change is saved at once.
/// </summary>
public sealed class PrompterSettingsViewModel : ObservableObject, System.IDisposable
{
    private readonly SettingsStore _settings;

    public PrompterSettingsViewModel(SettingsStore settings)
    {
        _settings = settings;
        // Subscribed for the object's lifetime; Dispose unsubscribes, so an undisposed instance
        // stays reachable from the store.
        _settings.Changed += OnChanged;
    }

    // Style is an integer so the combobox can drive it, saved immediately.
    public int StyleIndex
    {
        get => (int)_settings.Current.Style;
        // Setters only save; the property notifications come from the store's Changed event.
        set => _settings.Update(s => s with { Style = (PrompterStyle)value });
    }

    public double TextSize
    {
        get => _settings.Current.TextSize;
        set => _settings.Update(s => s with { TextSize = value });
    }

    // Double so a slider can drive it; the value is a whole number.
    public double Lines
    {
        get => _settings.Current.Lines;
        // NaN is dropped; other values are truncated toward zero, so 3.9 saves as 3.
        set { if (!double.IsNaN(value)) _settings.Update(s => s with { Lines = (int)value }); }
    }

    public bool Mirror
    {
        get => _settings.Current.Mirror;
        set => _settings.Update(s => s with { Mirror = value });
    }

    // The countdown before reading begins.
    public int CountdownIndex
    {
        // An unknown saved choice gives -1, which is clamped to the first item.
        get => System.Math.Max(0, CountdownChoices.All.ToList().IndexOf(_settings.Current.CountdownChoice));
        set
        {
            // Out-of-range indexes, including -1 from a cleared selection, are ignored.
            if (value >= 0 && value < CountdownChoices.All.Count)
                _settings.Update(s => s with { CountdownSeconds = CountdownChoices.Seconds(CountdownChoices.All[value]) });
        }
    }

    public string SizeText => _settings.Current.TextSize.ToString(CultureInfo.CurrentCulture);
    /// <summary>
    /// Only Full style allows mirroring; the help line below follows the same test.
    /// </summary>
    public bool MirrorEnabled => _settings.Current.Style == PrompterStyle.FullScreen;

    public string MirrorHelp => MirrorEnabled
        ? "For teleprompter glass: flips the text left to right."
        : "For teleprompter glass in Full Screen. Under the Camera is never mirrored.";

    public void Dispose() => _settings.Changed -= OnChanged;
    /// <summary>
    /// Any settings change refreshes every binding on the page.
    /// </summary>
    private void OnChanged(AppSettings _) => OnPropertyChanged(string.Empty);
}
