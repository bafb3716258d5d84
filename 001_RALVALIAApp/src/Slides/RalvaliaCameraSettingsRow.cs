/*
 * Builds the RALVALIA camera settings section and keeps its switch, status text and remove button
 * in step with a RalvaliaCameraViewModel. Apply is the one path from view-model state into the
 * controls. It runs at construction, on each view-model change while the row is loaded, and after
 * every toggle or remove request. User actions go the other way, through SetEnabledAsync and
 * RemoveAsync.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides.Share.Camera;

namespace RALVALIA.App.Slides
{
    internal sealed class RalvaliaCameraSettingsRow : StackPanel
    {
        private readonly RalvaliaCameraViewModel _camera;
        private readonly ToggleSwitch _toggle;
        private readonly TextBlock _status;
        private readonly Button _remove;
        /// <summary>
        /// True while Apply writes to the controls, so the Toggled event raised by setting IsOn is
        /// not taken for a user action.
        /// </summary>
        private bool _applying;

        public RalvaliaCameraSettingsRow(RalvaliaCameraViewModel camera)
        {
            _camera = camera;
            Spacing = 8;
            Margin = new Thickness(0, 24, 0, 12);

            TextBlock header = new() { Text = "RALVALIA Camera", Style = (Style)Application.Current.Resources["SettingsSectionHeaderStyle"] };
            AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);

            _toggle = new ToggleSwitch { Header = "RALVALIA Camera" };
            AutomationProperties.SetName(_toggle, "RALVALIA Camera");
            AutomationProperties.SetAutomationId(_toggle, "RalvaliaCameraSettingsToggle");
            _toggle.Toggled += OnToggled;

            _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

            _remove = new Button { Content = "Remove RALVALIA Camera" };
            AutomationProperties.SetName(_remove, "Remove RALVALIA Camera");
            AutomationProperties.SetAutomationId(_remove, "RalvaliaCameraRemove");
            _remove.Click += OnRemove;

            Children.Add(header);
            Children.Add(_toggle);
            Children.Add(_status);
            Children.Add(new TextBlock
            {
                Text = "RALVALIA Camera works entirely on this computer. The picture goes straight from RALVALIA to the call app you choose. Nothing is uploaded, stored or sent anywhere else, and your script is never part of it.",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Application.Current.Resources["SettingsHelpStyle"]
            });
            Children.Add(_remove);

            // Subscribing only while loaded keeps the view model from holding a detached row
            // alive, and Apply on load catches changes missed while unloaded.
            Loaded += (_, _) => { _camera.PropertyChanged += OnCameraChanged; Apply(); };
            Unloaded += (_, _) => _camera.PropertyChanged -= OnCameraChanged;
            // Fills the controls now so the row is correct even before it is first loaded.
            Apply();
        }

        private void OnCameraChanged(object? sender, PropertyChangedEventArgs args) => Apply();

        private void Apply()
        {
            _applying = true;
            _toggle.IsOn = _camera.IsOn;
            _toggle.IsEnabled = _camera.CanToggle;
            _status.Text = _camera.Status;
            _remove.IsEnabled = _camera.CanRemove;
            _remove.Visibility = _camera.IsSupported ? Visibility.Visible : Visibility.Collapsed;
            _applying = false;
        }

        private async void OnToggled(object sender, RoutedEventArgs args)
        {
            // Without this guard, Apply setting IsOn would call SetEnabledAsync with the value it
            // just read from the view model.
            if (_applying) return;
            await _camera.SetEnabledAsync(_toggle.IsOn);
            // Re-syncs afterwards, so if the view model did not reach the requested state, the
            // switch moves back to match it.
            Apply();
        }

        private async void OnRemove(object sender, RoutedEventArgs args)
        {
            await _camera.RemoveAsync();
            Apply();
        }
    }
}
