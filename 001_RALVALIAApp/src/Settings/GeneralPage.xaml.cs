#nullable enable
namespace RALVALIA.App.Settings
{
    public sealed partial class GeneralPage : global::Microsoft.UI.Xaml.Controls.UserControl
    {

        public GeneralPage(RALVALIA.Presentation.GeneralViewModel viewModel, RALVALIA.App.Updates.DirectUpdater updater)
        {
            this.ViewModel = viewModel;
            this.Updater = updater;
            this.InitializeComponent();
            // Shows the updates section only when the app runs without package identity.
            this.UpdatesSection.Visibility =
                Platform.PackageIdentity.IsPackaged ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            // Holds the root that Loaded attached, so Unloaded detaches that same root rather than
            // reading XamlRoot again at teardown.
            Microsoft.UI.Xaml.XamlRoot? attached = null;
            // Each load attaches the updater and starts tier watching, and Unloaded reverses both.
            this.Loaded += (_, _) => { attached = this.XamlRoot; this.Updater.AttachSettings(this.XamlRoot); this.ViewModel.WatchTiers(true); };
            this.Unloaded += (_, _) => { this.Updater.DetachSettings(attached); this.ViewModel.WatchTiers(false); };
        }

        public RALVALIA.App.Updates.DirectUpdater Updater { get; }
        public RALVALIA.Presentation.GeneralViewModel ViewModel { get; }
    }
}
