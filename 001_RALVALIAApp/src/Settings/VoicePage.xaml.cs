using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using Windows.System;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings;

public sealed partial class VoicePage : UserControl
{
    private readonly SettingsStore _settings;
    private readonly MainViewModel _main;

    private bool _syncingPractice;

    public VoicePage(MicrophoneViewModel viewModel, VoiceSettingsViewModel voice,
        SettingsStore settings, MainViewModel main, SettingsWindow owner)
    {
        _settings = settings;
        _main = main;
        ViewModel = viewModel;

        InitializeComponent();

        // The voice rows are interactive, so they're assembled in code into the cards XAML leaves open; the
        // level row is a sibling of the device picker, not a cells-of-the-dialog body, so it gets a host too.
        RecognizeHost.Content = new RecognizeMyVoiceRow(voice);
        SetUpHost.Content = new SetUpMyVoiceAgainRow(voice);
        ForgetHost.Content = new ForgetMyVoiceRow(voice);
        LevelHost.Content = new LevelMeterRow(owner, settings, main);

        // This runs before the first sync so the voice rows start from current state.
        voice.PageShown();
        SyncPracticeLearning();
        _settings.Changed += OnPracticeSettingsChanged;
        _main.PropertyChanged += OnPracticeLockChanged;
        // Both handlers capture this page, so leaving them on the longer-lived store and main view
        // model would keep the page alive and syncing after it unloads.
        Unloaded += (_, _) =>
        {
            _settings.Changed -= OnPracticeSettingsChanged;
            _main.PropertyChanged -= OnPracticeLockChanged;
        };
        // The niche is shared with the prompter, so the engine leaves with the page—whether the dialog is
        // parked or finally destroyed, the card hasn't sat in the niche since.
        Unloaded += (_, _) => voice.Dispose();
    }

    public MicrophoneViewModel ViewModel { get; }

    /// <summary>Shows the stored preference without writing it back, and locks it while a talk is open.</summary>
    private void SyncPracticeLearning()
    {
        // Every path that changes IsOn or IsEnabled here must sit between this line and the reset
        // below, or the toggle handler will treat it as a user choice.
        _syncingPractice = true;
        PracticeLearning.IsOn = _settings.Current.LearnsFromPracticeRuns;
        // The setup read reports through this same property, so the flag is checked on its own—the selector
        // untaps once it's over, with no other edge to wait for.
        PracticeLearning.IsEnabled = !_main.TalkOpen && _main.VoiceSetupReading?.Invoke() != true;
        // The mouse can't land on a dimmed control, so this line is what tells a learner where ticking the box
        // happens—disabled alone reads as the switch being broken.
        PracticeLocked.Visibility = PracticeLearning.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        _syncingPractice = false;
    }

    /// <summary>The preference can be reset from the hidden sidecar, which must not leave it disagreeing.</summary>
    private void OnPracticeSettingsChanged(AppSettings settings) => SyncPracticeLearning();

    /// <summary>A talk can open while this page is up, so the lock can't be left waiting for the page to be re-entered.</summary>
    private void OnPracticeLockChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
        SyncPracticeLearning();

    private void OnPracticeLearningToggled(object sender, RoutedEventArgs args)
    {
        // Setting IsOn inside SyncPracticeLearning raises Toggled too; the flag stops that echo
        // from writing the stored value back. The IsEnabled check drops any flip that arrives
        // while a talk or setup read holds the lock.
        if (_syncingPractice || !PracticeLearning.IsEnabled)
            return;
        // Only this handler writes the preference, and only from a real user flip, so the store
        // sees one update per toggle.
        _settings.Update(settings => settings with { LearnsFromPracticeRuns = PracticeLearning.IsOn });
    }

    private void OnMicrophoneChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared or unmatched selection arrives as null or as another type; it is skipped so
        // the view model keeps its last microphone.
        if (MicrophoneBox.SelectedItem is Core.Reading.Microphone mic)
            ViewModel.Selected = mic;
    }

    private async void OnPrivacyClick(object sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
    }

    private async void OnSoundClick(object sender, RoutedEventArgs e)
    {
        await Launcher.LaunchUriAsync(new Uri("ms-settings:sound"));
    }
}
