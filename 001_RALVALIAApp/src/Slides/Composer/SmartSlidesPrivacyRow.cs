/*
 * Shows a smart-slides switch that is kept in step with a shared SmartSlidesPreferences object.
 * Turning it off calls RevokeConsent at once, while turning it on first asks through
 * SmartSlidesConsentDialog. After each user toggle, and on each PropertyChanged while the row is
 * loaded, Apply copies IsSmart back onto the switch. The _applying flag stops that write from
 * being handled as a user toggle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Presentation.Slides;
using RALVALIA.Core.Slides.Smart;
using System;
using System.ComponentModel;

namespace RALVALIA.App.Slides.Composer;

/// <summary>The smart-slides privacy switch.</summary>
internal sealed class SmartSlidesPrivacyRow : StackPanel
{
    private readonly SmartSlidesPreferences _preferences;
    private readonly ToggleSwitch _toggle;
    private bool _applying;

    public SmartSlidesPrivacyRow(SmartSlidesPreferences preferences)
    {
        _preferences = preferences;
        Spacing = 8;
        Margin = new Thickness(0, 24, 0, 12);
        // IsOffered is read only here, so later changes to it don't show or hide the row.
        Visibility = preferences.IsOffered ? Visibility.Visible : Visibility.Collapsed;

        _toggle = new ToggleSwitch { Header = "Smart slides", IsOn = preferences.IsSmart };
        AutomationProperties.SetName(_toggle, "Smart slides");
        AutomationProperties.SetAutomationId(_toggle, "SmartSlidesSettingsToggle");
        _toggle.Toggled += OnToggled;
        Children.Add(_toggle);
        Children.Add(new TextBlock
        {
            Text = "Smart slides send one paragraph at a time to make each slide. You can turn this off at any time.",
            TextWrapping = TextWrapping.Wrap
        });

        // The handler is attached only while the row is in the tree, and Apply on load picks up
        // any change made while it was unloaded.
        Loaded += delegate { _preferences.PropertyChanged += OnPreferencesChanged; Apply(); };
        Unloaded += delegate { _preferences.PropertyChanged -= OnPreferencesChanged; };
    }

    private void OnPreferencesChanged(object? sender, PropertyChangedEventArgs args) => Apply();

    private void Apply()
    {
        _applying = true;
        _toggle.IsOn = _preferences.IsSmart;
        _applying = false;
    }

    private async void OnToggled(object sender, RoutedEventArgs args)
    {
        if (_applying)
        {
            return;
        }

        if (!_toggle.IsOn)
        {
            _preferences.RevokeConsent();
        }
        else
        {
            // When the preference is already smart this yields false without showing the dialog.
            // Consent is granted only on a yes, and only if the row still has a XamlRoot after the
            // await.
            var granted = !_preferences.IsSmart && await SmartSlidesConsentDialog.AskAsync(XamlRoot);
            if (granted && XamlRoot is not null)
            {
                _preferences.GrantConsent();
            }
        }
        Apply();
    }
}
