using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RALVALIA.Presentation;

using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;

/// <summary>
/// Settings → General: the engine sizes on this computer, the window look, and what RALVALIA looks like in the
/// notification area.
/// </summary>
public sealed partial class GeneralViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly IModelTierSettings? _tiers;

    public GeneralViewModel(SettingsStore settings, IModelTierSettings? tiers = null)
    {
        _settings = settings;
        _tiers = tiers;
    }

    // Ba lựa chọn của speech model — giá trị enum là chỉ số.
    public int SpeechModelIndex
    {
        get => (int)_settings.Current.SpeechModel;
        set
        {
            // Out-of-range values and the current choice are ignored, so no save or notification
            // happens for them.
            if (value < 0 || value > 2 || value == (int)_settings.Current.SpeechModel) return;
            // The measured line is raised by name on top of the blanket notification.
            Change(s => s with { SpeechModel = (ModelTierPreference)value }, "SpeechModelLine");
        }
    }

    /// <summary>
    /// The line under the speech model: "Not measured yet." without tier settings, otherwise the measured
    /// speeds and, when there is one, the computer's warning.
    /// </summary>
    public string SpeechModelLine
    {
        get
        {
            // Without tier settings the line never changes, and watching or measuring does
            // nothing.
            if (_tiers is null) return "Not measured yet.";
            string? warning = SpeechModelCopy.Warning(_tiers.Current.Warning);
            string measured = SpeechModelCopy.Measured(_tiers.Record, CultureInfo.CurrentCulture);
            return warning is null ? measured : measured + " " + warning;
        }
    }

    /// <summary>
    /// Watches <see cref="IModelTierSettings.Changed"/> while the page is on screen, and not the rest of the
    /// time.
    /// </summary>
    public void WatchTiers(bool watching)
    {
        if (_tiers is null) return;
        // Removing first keeps a repeated call with true from subscribing twice.
        _tiers.Changed -= OnTiersChanged;
        if (watching) _tiers.Changed += OnTiersChanged;
    }

    private void OnTiersChanged() => OnPropertyChanged(nameof(SpeechModelLine));

    /// <summary>Measures again, on this click.</summary>
    [RelayCommand]
    private async Task MeasureAgainAsync()
    {
        if (_tiers is null) return;
        // ConfigureAwait(true) resumes on the captured context, so the notifications below are
        // raised there.
        await _tiers.MeasureAgainAsync().ConfigureAwait(true);
        OnPropertyChanged(nameof(SpeechModelLine));
        // The index is raised too because measuring may change the saved speech model.
        OnPropertyChanged(nameof(SpeechModelIndex));
    }

    public int ThemeIndex
    {
        get => (int)_settings.Current.Theme;
        // No range check here, unlike the speech model index; any integer is cast straight to the
        // enum.
        set => Change(s => s with { Theme = (ThemeChoice)value });
    }

    /// <summary>
    /// "Hide RALVALIA from screen sharing and recordings". Asks screen-sharing and recording apps to leave the
    /// script and the prompter out; the line underneath says what it does.
    /// </summary>
    public bool HideFromScreenSharing
    {
        get => _settings.Current.HideFromScreenSharing;
        set => Change(s => s with { HideFromScreenSharing = value }, nameof(HideHelp));
    }

    public string HideHelp => _settings.Current.HideFromScreenSharing
        ? "Asks screen-sharing and recording apps to leave your script and the Prompter out. Some apps ignore this, so do a test share first."
        : "Your script shows when you share your screen or record.";

    /// <summary>
    /// "Show RALVALIA in the notification area": an icon that shows the reading status and pauses or stops a
    /// reading.
    /// </summary>
    public bool ShowInNotificationArea
    {
        get => _settings.Current.ShowInNotificationArea;
        set => Change(s => s with { ShowInNotificationArea = value });
    }

    public string ShowInNotificationAreaHelp =>
        "The notification area icon shows the reading status and pauses or stops a reading.";

    private void Change(Func<AppSettings, AppSettings> change, params string[] derived)
    {
        _settings.Update(change);
        // An empty name tells bindings every property changed; derived names are also raised one
        // by one.
        OnPropertyChanged(string.Empty);
        foreach (string name in derived) OnPropertyChanged(name);
    }
}
