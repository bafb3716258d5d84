using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice
{
    /// <summary>
    /// The single view for every voice flow step. It renders the generic
    /// <see cref="GuidedVoiceReadViewModel"/>.
    /// </summary>
    public sealed partial class VoiceSetupView : UserControl
    {
        public VoiceSetupView(GuidedVoiceReadViewModel viewModel)
        {
            // Assigned before InitializeComponent so the x:Bind paths into ViewModel already have
            // a source when the generated bindings are first set up.
            ViewModel = viewModel;
            InitializeComponent();
        }

        public GuidedVoiceReadViewModel ViewModel { get; }

        /// <summary>
        /// Each button only forwards to the view model, which decides what the action means for the
        /// current step.
        /// </summary>
        private void OnPrimary(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ViewModel.Primary();
        private void OnSecondary(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ViewModel.Secondary();
        private void OnTertiary(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ViewModel.Tertiary();
    }
}
