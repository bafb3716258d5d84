/*
 * A settings row that holds the voice settings view model and, when clicked, awaits that model's
 * set-up-again operation.
 */
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice;

public sealed partial class SetUpMyVoiceAgainRow : UserControl
{
    public SetUpMyVoiceAgainRow(VoiceSettingsViewModel viewModel)
    {
        // ViewModel is assigned before InitializeComponent, so the markup can read it while
        // loading.
        ViewModel = viewModel;
        InitializeComponent();
    }

    public VoiceSettingsViewModel ViewModel { get; }

    private async void OnClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        await ViewModel.SetUpAgainAsync();
}
