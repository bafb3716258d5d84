/*
 * Shows accessibility settings backed by an injected view model. It reads the system animation
 * setting once, at construction, to label motion, and its buttons open the matching Windows
 * Settings pages instead of changing values in the app.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation;
using Windows.System;

namespace RALVALIA.App.Settings;

public sealed partial class AccessibilityPage : UserControl
{
    public AccessibilityPage(AccessibilityViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        // The label describes reduced motion, so it is the inverse of AnimationsEnabled: enabled
        // animations show "Off". It is not refreshed if the system setting changes later.
        MotionHelp.Text = new Windows.UI.ViewManagement.UISettings().AnimationsEnabled
            ? "Off — follows your PC" : "On — follows your PC";
    }

    public AccessibilityViewModel ViewModel { get; }

    private async void OnTextSizeClick(object sender, RoutedEventArgs e)
        => await Launcher.LaunchUriAsync(new Uri("ms-settings:easeofaccess-display"));

    private async void OnMotionClick(object sender, RoutedEventArgs e)
        => await Launcher.LaunchUriAsync(new Uri("ms-settings:easeofaccess-visualeffects"));
}
