using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice;

/// <summary>
/// "Recognize my voice (advanced)" row: a pop-up of choices bound to the
/// view model's setting index, with a status line, an optional locked
/// notice and help text underneath.
/// </summary>
public sealed partial class RecognizeMyVoiceRow : UserControl
{
    public RecognizeMyVoiceRow(VoiceSettingsViewModel viewModel)
    {
        // Assigned before InitializeComponent so the x:Bind bindings never read a null ViewModel.
        ViewModel = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Get-only, so the bindings always point at one view model for the row's lifetime.
    /// </summary>
    public VoiceSettingsViewModel ViewModel { get; }
}
