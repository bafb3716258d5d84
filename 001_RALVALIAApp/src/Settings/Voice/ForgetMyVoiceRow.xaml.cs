using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice;

public sealed partial class ForgetMyVoiceRow : UserControl
{
    public ForgetMyVoiceRow(VoiceSettingsViewModel viewModel)
    {
        // The viewmodel is set before InitializeComponent, because the x:Bind paths read ViewModel
        // when the bindings first evaluate.
        ViewModel = viewModel;
        InitializeComponent();
    }

    public VoiceSettingsViewModel ViewModel { get; }

    // The detail and the decision are the viewmodel's to make - the
    // view raises no prompt of its own to second-guess it with.
    private async void OnClick(object sender, RoutedEventArgs e)
    {
        // This runs only when the button is enabled, because ForgetEnabled gates the click.
        await ViewModel.ForgetAsync();
    }
}
