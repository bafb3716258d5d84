using System.ComponentModel;
using RALVALIA.Core.Settings;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>
/// Whether Smart Slides writes the slides: offered, and consented to at the current consent
/// version. The consent is kept in the settings store and handed to the access policy.
/// </summary>
public sealed class SmartSlidesPreferences : INotifyPropertyChanged
{
    private readonly SettingsStore _settings;
    private readonly SmartSlidesAccessPolicy _policy;

    public SmartSlidesPreferences(SettingsStore settings, SmartSlidesAccessPolicy policy, bool isOffered)
    {
        _settings = settings;
        _policy = policy;
        IsOffered = isOffered;
        _policy.SetFeatureEnabled(isOffered);
        _policy.SetConsent(IsSmart);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOffered { get; }

    /// <summary>A consent given to an earlier version does not count.</summary>
    public bool IsSmart => IsOffered && _settings.Current.SmartSlidesConsentVersion == SmartSlidesFeature.ConsentVersion;

    public void GrantConsent() => Change(SmartSlidesFeature.ConsentVersion, DateTimeOffset.Now);

    public void RevokeConsent() => Change(null, null);

    private void Change(string? version, DateTimeOffset? date)
    {
        var before = IsSmart;
        _settings.Update(settings => settings with { SmartSlidesConsentVersion = version, SmartSlidesConsentDate = date });
        _policy.SetConsent(IsSmart);
        if (before != IsSmart) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSmart)));
    }
}
