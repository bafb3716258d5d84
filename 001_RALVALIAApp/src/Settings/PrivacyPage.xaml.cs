namespace RALVALIA.App.Settings;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Session;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Composer;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;

/// <summary>
/// The Privacy section: the crash-report toggle, the smart-slides row (only when the feature is
/// offered), the toggle for whether RALVALIA keeps what it heard, and the Delete-logs-on-this-PC row.
/// Saving the logs is decided at launch, so a changed toggle says it applies after a restart and
/// offers Restart now. The delete asks first and reports how many items it removed.
/// </summary>
public sealed partial class PrivacyPage : UserControl
{
    private const string StandingHelp =
        "Saves what RALVALIA heard, on this PC only, for troubleshooting and the list of words RALVALIA had trouble hearing. Delete anytime.";

    private const string AfterRestartHelp = "Applies when RALVALIA restarts";

    /// <summary>
    /// Shown while reading: Delete logs and Restart now are disabled then, while the toggles stay live.
    /// </summary>
    private const string TalkLockedHelp = "Available when you stop reading.";

    private const string DeleteConfirmTitle = "Delete the reading logs on this PC?";

    private const string DeleteConfirmMessage = "The logs of what RALVALIA heard are removed. This can’t be undone.";

    private readonly SettingsStore _settings;

    private readonly MainViewModel _main;

    private readonly string _logsFolder;

    private readonly bool _saveLogsAtLaunch;

    private bool _applying;

    /// <summary>
    /// The delete confirmation is open. <see cref="_takeBeganWhileDialogOpen"/> records that reading began
    /// while it was open, so a confirmation that follows does not delete anything.
    /// </summary>
    private bool _deleteDialogOpen;

    private bool _takeBeganWhileDialogOpen;

    // Saving the logs is fixed at launch, so "saving is on" means "was on at launch"; the launch
    // snapshot is taken from the app when it has one, else from the stored value.
    public PrivacyPage(
        SmartSlidesPreferences? smartPreferences,
        SettingsStore settings,
        MainViewModel main,
        string logsFolder,
        RALVALIA.Presentation.Slides.Share.Camera.RalvaliaCameraViewModel? camera = null)
    {
        this.InitializeComponent();
        if (smartPreferences?.IsOffered == true &&
            this.Content is StackPanel panel)
        {
            // Index 2 follows the title (0) and the script promise (1), so the smart-slides row
            // sits above the crash-report toggle.
            panel.Children.Insert(2, new SmartSlidesPrivacyRow(smartPreferences));
            ScriptPrivacyPromise.Text =
                "Your script stays on this PC unless you choose Smart slides.";
        }

        // The camera row goes under the smart-slides row, or under the promise when there is none.
        if (camera is not null && this.Content is StackPanel cameraPanel)
        {
            // When the smart-slides row was inserted at 2, it pushed the toggle down, so the
            // camera row goes to 3 to stay directly beneath it.
            cameraPanel.Children.Insert(
                smartPreferences?.IsOffered == true ? 3 : 2,
                new RALVALIA.App.Slides.RalvaliaCameraSettingsRow(camera));
        }

        _settings = settings;
        _main = main;
        _logsFolder = logsFolder;
        // When the app has no launch snapshot (null), the stored value stands in for it, so no
        // restart is reported until the stored value changes.
        _saveLogsAtLaunch = App.SaveReadingLogsAtLaunch ?? settings.Current.SaveReadingLogs;
        _settings.Changed += this.OnSettingsChanged;
        _main.PropertyChanged += this.OnMainChanged;
        // Unhooking on Unloaded keeps the store and view model from calling Apply on a page that
        // is no longer shown.
        this.Unloaded += (_, _) =>
        {
            _settings.Changed -= this.OnSettingsChanged;
            _main.PropertyChanged -= this.OnMainChanged;
        };
        this.Apply();
    }

    private void OnSettingsChanged(AppSettings settings) => this.Apply();

    /// <summary>Re-evaluates lock and button state when TalkOpen changes.</summary>
    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(MainViewModel.TalkOpen))
        {
            return;
        }
        // Reading began while the delete confirmation is up: note it before Apply() so a
        // confirmation that still arrives does not delete.
        if (_main.TalkOpen && _deleteDialogOpen)
        {
            _takeBeganWhileDialogOpen = true;
        }
        this.Apply();
    }

    private void Apply()
    {
        // Setting IsOn raises Toggled, and the handlers return while this flag is set, so showing
        // the stored value never writes it back to the store.
        _applying = true;
        CrashReportsToggle.IsOn = _settings.Current.AutomaticCrashReports;
        SaveReadingLogsToggle.IsOn = _settings.Current.SaveReadingLogs;
        _applying = false;

        // A stored value that differs from the launch snapshot only takes effect after a restart.
        bool needsRestart = _settings.Current.SaveReadingLogs != _saveLogsAtLaunch;
        // For example, if RALVALIA launched with saving on and the toggle is now off, false != true,
        // so the restart note and Restart now appear. Turning the toggle back on hides them again.
        SaveLogsHelp.Text = needsRestart
            ? $"{StandingHelp} {AfterRestartHelp}"
            : StandingHelp;

        // While reading, Restart now and Delete logs are disabled and the note says why.
        bool talkOpen = _main.TalkOpen;
        RestartNowButton.Visibility = needsRestart
            ? Visibility.Visible
            : Visibility.Collapsed;
        RestartNowButton.IsEnabled = !talkOpen;
        DeleteLogsButton.IsEnabled = !talkOpen;
        // Any Apply while not reading empties the note, and that includes an earlier "Deleted"
        // result.
        DeleteLogsNote.Text = talkOpen ? TalkLockedHelp : "";
    }

    private void OnCrashReportsToggled(object sender, RoutedEventArgs args)
    {
        if (_applying)
        {
            return;
        }

        _settings.Update(settings => settings with { AutomaticCrashReports = CrashReportsToggle.IsOn });
    }

    // The store owns the write, the same as the crash-report toggle above; the change applies after a restart.
    private void OnSaveReadingLogsToggled(object sender, RoutedEventArgs args)
    {
        if (_applying)
        {
            return;
        }

        _settings.Update(settings => settings with { SaveReadingLogs = SaveReadingLogsToggle.IsOn });
    }

    private void OnRestartNowClick(object sender, RoutedEventArgs args)
    {
        // A click racing the disabled state must not slip through: nothing restarts while reading.
        if (_main.TalkOpen)
        {
            return;
        }
        if (!App.RestartViaNormalQuit())
        {
            // The restart did not start; clicking again would do nothing, so show that.
            RestartNowButton.IsEnabled = false;
        }
    }

    private async void OnDeleteLogsClick(object sender, RoutedEventArgs args)
    {
        // Inert while reading, and only one confirmation at a time.
        if (_main.TalkOpen || _deleteDialogOpen)
        {
            return;
        }

        // Cleared for each new confirmation, so reading that started during an earlier dialog does
        // not block this one.
        _takeBeganWhileDialogOpen = false;
        _deleteDialogOpen = true;
        try
        {
            ContentDialog confirmation = new()
            {
                RequestedTheme = (this.XamlRoot.Content as FrameworkElement)?.ActualTheme
                    ?? ElementTheme.Default,
                XamlRoot = this.XamlRoot,
                Title = DeleteConfirmTitle,
                Content = DeleteConfirmMessage,
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            if (await DialogFit.ShowFittedAsync(confirmation) != ContentDialogResult.Primary)
            {
                return;
            }

            // Reading began while the confirmation was open: the delete does not run.
            if (_main.TalkOpen || _takeBeganWhileDialogOpen)
            {
                DeleteLogsNote.Text = TalkLockedHelp;
                return;
            }
            int removed = ReadingLogsEraser.Erase(_logsFolder);
            // Zero removed items reads "Deleted (0 items)."; only exactly one uses the singular.
            DeleteLogsNote.Text = removed == 1
                ? "Deleted (1 item)."
                : $"Deleted ({removed} items).";
        }
        finally
        {
            // This runs on Cancel, on the early returns and on exceptions alike, so a later click
            // can open a confirmation again.
            _deleteDialogOpen = false;
        }
    }
}
