/*
 * A user control that turns three state properties (reading phase, status text, microphone name)
 * into the visibility, text and enabled state of its child buttons, and forwards button clicks to
 * command properties the owner supplies. Any change to one of those three properties runs the same
 * Refresh pass, which rewrites all derived UI from the current values, so the order in which they
 * are set does not matter. The command properties have no change callback; they are read only at
 * click time through Run. The app menu keeps its markup state until AttachUpdates wires its
 * update-check item and makes it visible.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Core.Reading;
using Windows.System;

namespace RALVALIA.App.Shell;

/// <summary>
/// The Ready companion row: quiet status on the left, reading playback and the three
/// durable settings entries (menu, Voice, settings) on the right. All actions are ICommands
/// so the control stays free of MainWindow specifics; the owner wires them.
/// </summary>
public sealed partial class HomeStatusBar : UserControl
{
    /// <summary>
    /// Idle is the default, so a new bar starts in the quiet state; default values do not raise the
    /// change callback, which is why the constructor calls Refresh itself.
    /// </summary>
    public static readonly DependencyProperty PhaseProperty = DependencyProperty.Register(
        nameof(Phase), typeof(ReadingPhase), typeof(HomeStatusBar), new PropertyMetadata(ReadingPhase.Idle, OnStateChanged));

    public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
        nameof(StatusText), typeof(string), typeof(HomeStatusBar), new PropertyMetadata(string.Empty, OnStateChanged));

    public static readonly DependencyProperty MicrophoneNameProperty = DependencyProperty.Register(
        nameof(MicrophoneName), typeof(string), typeof(HomeStatusBar), new PropertyMetadata(string.Empty, OnStateChanged));

    /// <summary>
    /// Command properties register no callback because no visual state depends on them; each click
    /// reads the current value.
    /// </summary>
    public static readonly DependencyProperty PauseResumeCommandProperty = DependencyProperty.Register(
        nameof(PauseResumeCommand), typeof(ICommand), typeof(HomeStatusBar), new PropertyMetadata(null));

    public static readonly DependencyProperty StopCommandProperty = DependencyProperty.Register(
        nameof(StopCommand), typeof(ICommand), typeof(HomeStatusBar), new PropertyMetadata(null));

    public static readonly DependencyProperty VoiceSettingsCommandProperty = DependencyProperty.Register(
        nameof(VoiceSettingsCommand), typeof(ICommand), typeof(HomeStatusBar), new PropertyMetadata(null));

    public static readonly DependencyProperty SettingsCommandProperty = DependencyProperty.Register(
        nameof(SettingsCommand), typeof(ICommand), typeof(HomeStatusBar), new PropertyMetadata(null));

    public HomeStatusBar()
    {
        InitializeComponent();
        SettingsButton.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            // Ctrl+Comma (VK_OEM_COMMA has no named VirtualKey member).
            Key = (VirtualKey)188,
            Modifiers = VirtualKeyModifiers.Control,
        });
        // Without this call the labels and buttons would keep their markup state until one of the
        // state properties first changes.
        Refresh();
    }

    /// <summary>Shows the app menu and wires its update-check item to the given command.</summary>
    public void AttachUpdates(ICommand command)
    {
        CheckUpdateItem.Command = command;
        AppMenuButton.Visibility = Visibility.Visible;
    }

    public ReadingPhase Phase
    {
        get => (ReadingPhase)GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }
    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }
    public string MicrophoneName
    {
        get => (string)GetValue(MicrophoneNameProperty);
        set => SetValue(MicrophoneNameProperty, value);
    }
    public ICommand PauseResumeCommand
    {
        get => (ICommand)GetValue(PauseResumeCommandProperty);
        set => SetValue(PauseResumeCommandProperty, value);
    }
    public ICommand StopCommand
    {
        get => (ICommand)GetValue(StopCommandProperty);
        set => SetValue(StopCommandProperty, value);
    }
    public ICommand VoiceSettingsCommand
    {
        get => (ICommand)GetValue(VoiceSettingsCommandProperty);
        set => SetValue(VoiceSettingsCommandProperty, value);
    }
    public ICommand SettingsCommand
    {
        get => (ICommand)GetValue(SettingsCommandProperty);
        set => SetValue(SettingsCommandProperty, value);
    }

    static void OnStateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
        ((HomeStatusBar)sender).Refresh();

    void Refresh()
    {
        // Trace: Idle with empty status shows the Ready glyph and "Ready"; Starting shows a
        // disabled "Pause" plus Stop; Paused shows an enabled "Resume" plus Stop.
        var phase = Phase;
        var quiet = phase == ReadingPhase.Idle;
        var reading = phase is ReadingPhase.Reading or ReadingPhase.Paused or ReadingPhase.Starting;

        // A null status is treated as empty, so it still gets the Ready fallback when idle.
        var status = StatusText ?? string.Empty;
        ReadyGlyph.Visibility = quiet && status.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Outside Idle the raw status text is shown even when it is empty; "Ready" appears only in
        // the idle case.
        StatusLabel.Text = quiet && status.Length == 0 ? "Ready" : status;

        var microphone = MicrophoneName ?? string.Empty;
        // The microphone entry appears only when idle and a name is known; it hides during every
        // other phase.
        MicrophoneButton.Visibility = quiet && microphone.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MicrophoneLabel.Text = microphone;
        // The accessible name is updated even while the button is hidden; with no name it ends in
        // "Microphone, ".
        AutomationProperties.SetName(MicrophoneButton, "Microphone, " + microphone);

        PauseResumeButton.Visibility = reading ? Visibility.Visible : Visibility.Collapsed;
        PauseResumeButton.Content = phase == ReadingPhase.Paused ? "Resume" : "Pause";
        // Starting counts as reading for visibility but not for enabling, so the button is shown
        // but cannot be pressed yet.
        PauseResumeButton.IsEnabled = phase is ReadingPhase.Reading or ReadingPhase.Paused;
        StopButton.Visibility = reading ? Visibility.Visible : Visibility.Collapsed;
    }

    static void Run(ICommand command)
    {
        // A null command or one whose CanExecute returns false makes the click a no-op; null is
        // passed as the parameter to both calls.
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
    void OnMicrophoneClick(object sender, RoutedEventArgs e) => Run(VoiceSettingsCommand);
    void OnPauseResumeClick(object sender, RoutedEventArgs e) => Run(PauseResumeCommand);
    void OnStopClick(object sender, RoutedEventArgs e) => Run(StopCommand);
    void OnSettingsClick(object sender, RoutedEventArgs e) => Run(SettingsCommand);
}
