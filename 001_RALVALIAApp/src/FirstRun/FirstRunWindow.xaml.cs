using System.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.Core.Setup;
using RALVALIA.Presentation.FirstRun;
using Windows.System;

namespace RALVALIA.App.FirstRun;

/// <summary>The first-run guide: a welcome, then voice setup (invitation, microphone, a sample read and
/// help when it fails), then the hand-off to the user's own scripts.</summary>
public sealed partial class FirstRunWindow : Window
{
    public FirstRunViewModel ViewModel { get; }
    private readonly RALVALIA.Core.Settings.SettingsStore _settings;
    /// <summary>
    /// Last focus-relevant state seen; starts as the all-default tuple, so the first change that
    /// differs from it moves focus.
    /// </summary>
    private (FirstRunStep Step, VoiceAccess Access, FirstReadMicrophone Microphone, FirstReadReading Reading, FirstReadFailureAction Failure) _focusKey;

    public FirstRunWindow(FirstRunViewModel viewModel, RALVALIA.Core.Settings.SettingsStore settings)
    {
        ViewModel = viewModel;
        _settings = settings;
        InitializeComponent();
        Platform.WindowIcon.Apply(this);
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Tall;
        Place();

        // Focus is re-placed only when the step or its primary action actually moves.
        ViewModel.PropertyChanged += OnViewModelChanged;
        ViewModel.Model.Finished += OnFinished;
        _settings.Changed += Apply;
        Activated += OnActivated;
        Closed += OnClosed;

        Apply(_settings.Current);

        // Keyboard first — and focus is re-placed by FocusPrimary() on every real change, so focus
        // never rests on a control that has just been swapped out or had its panel hidden.
        Root.Loaded += (_, _) => FocusPrimary();
        Root.PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>The guide has nothing more to show and hands back to the App.</summary>
    public event EventHandler? Completed;

    /// <summary>Closing without ever finishing setup. Fires once, from <see cref="OnClosed"/>.</summary>
    public event EventHandler? Abandoned;

    private void Place()
    {
        double s = NativeWindow.Scale(this);
        var dipWidth = 1040d;
        var dipHeight = 708d;
        var idealWidth = (int)(dipWidth * s);
        var idealHeight = (int)(dipHeight * s);
        // Fit the chosen DIP size first, then clamp to the display's work area.
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id,
            Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
        // Resize to the ideal size first so the frame thickness can be measured as outer size
        // minus client size at this scale.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(idealWidth, idealHeight));
        int frameWidth = AppWindow.Size.Width - AppWindow.ClientSize.Width;
        int frameHeight = AppWindow.Size.Height - AppWindow.ClientSize.Height;
        // Minimum is 640 by 596 DIPs of client area plus the measured frame. At scale 1.5 with an
        // 8 by 40 frame that is 968 by 934 pixels.
        Windows.Graphics.SizeInt32 min = new((int)(640 * s) + frameWidth, (int)(596 * s) + frameHeight);
        // The work area caps the ideal size, but the minimum wins, so on a small display the
        // window can overhang the work area rather than shrink below 640 DIPs.
        int width = Math.Max(min.Width, Math.Min(idealWidth + frameWidth, area.Width));
        int height = Math.Max(min.Height, Math.Min(idealHeight + frameHeight, area.Height));
        AppWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        var size = AppWindow.Size;
        // Centre using the size actually applied, which can differ from the one requested.
        AppWindow.Move(new Windows.Graphics.PointInt32(
            area.X + (area.Width - size.Width) / 2,
            area.Y + (area.Height - size.Height) / 2));
        // The minimum is only enforced when the presenter is overlapped; other presenters keep the
        // size set above.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
        {
            p.PreferredMinimumWidth = min.Width;
            p.PreferredMinimumHeight = min.Height;
        }
    }

    private void Apply(RALVALIA.Core.Settings.AppSettings settings)
    {
        // Reapplied on every settings change, so toggling screen-sharing hiding or theme takes
        // effect while the guide is open.
        NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);
        Root.RequestedTheme = Themes.ElementThemeOf(settings.Theme);
        // The titlebar buttons belong to Windows, but they are drawn for the titlebar's own theme preference.
        AppWindow.TitleBar.PreferredTheme = Themes.TitleBarThemeOf(settings.Theme);
    }

    private void OnActivated(object? sender, WindowActivatedEventArgs e)
    {
        // Any return to the window may follow a change in Windows Settings, so the model re-reads it.
        if (e.WindowActivationState != WindowActivationState.Deactivated) ViewModel.Model.Refresh();
    }

    /// <summary>Closing is the single point teardown flows through. Unsubscribe the settings watcher so a
    /// closed window stops being applied to, and release the model's own handlers so a closed First Run
    /// stops holding anything alive.</summary>
    private void OnClosed(object sender, WindowEventArgs args)
    {
        _settings.Changed -= Apply;
        ViewModel.PropertyChanged -= OnViewModelChanged;
        ViewModel.Model.Finished -= OnFinished;
        // Read before disposing the model, since the answer decides whether Abandoned fires.
        bool abandoned = !ViewModel.Model.IsFinished;
        ViewModel.Dispose();
        ViewModel.Model.Dispose();
        // Raised after disposal, so handlers must not touch this window's view model or model.
        if (abandoned) Abandoned?.Invoke(this, EventArgs.Empty);
    }

    // ── Model subscriptions ───────────────────────────────────────────────────────────
    /// <summary>The guide has nothing more to show. Hand back to the App.</summary>
    private void OnFinished()
    {
        // Completed is raised before Close, and OnClosed then sees IsFinished set, so a finished
        // guide never also raises Abandoned.
        Completed?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        var m = ViewModel.Model;
        // Only these five values decide which control FocusPrimary picks, so changes to text-only
        // properties leave focus where the user put it.
        var key = (m.Step, m.VoiceAccess, m.Microphone, m.Reading, m.FailureView.Primary);
        if (key == _focusKey) return;
        _focusKey = key;
        FocusPrimary();
    }

    // ── Keyboard ──────────────────────────────────────────────────────────────────────
    /// <summary>Every primary action and its keyboard shortcut, handled at the root so one place knows
    /// the whole map. Letter shortcuts use Ctrl; quiet exits use Alt+Enter; Try a Sample keeps the
    /// unmodified Escape.</summary>
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = IsDown(VirtualKey.Control);
        bool alt = IsDown(VirtualKey.Menu);
        var m = ViewModel.Model;
        bool handled = false;

        // Ctrl together with Alt matches none of the branches, so AltGr (reported as Ctrl+Alt)
        // typing passes through untouched.
        if (ctrl && !alt)
        {
            switch (e.Key)
            {
                // Each shortcut is guarded by the same visibility flags as its button, so a key
                // never triggers an action the user cannot see.
                case VirtualKey.R
                    when ViewModel.ShowInvitation && ViewModel.InvitationIsReady:
                    m.ReadSample(); handled = true; break;
                case VirtualKey.R when ViewModel.ShowFailure && ViewModel.FailureShowsQuietReadAgain:
                    m.ReadAgain(); handled = true; break;
                case VirtualKey.K when ViewModel.ShowReading && ViewModel.ReadingShowsCheckSetup:
                    m.CheckMySetup(); handled = true; break;
                case VirtualKey.N when ViewModel.ShowNowYours:
                    m.WriteScript(); handled = true; break;
                case VirtualKey.I when ViewModel.ShowNowYours:
                    m.ImportFile(); handled = true; break;
                case VirtualKey.L when ViewModel.ShowNowYours && ViewModel.ShowLicenceCard:
                    m.ActivateLicence(); handled = true; break;
            }
        }
        else if (alt && !ctrl && e.Key == VirtualKey.Enter)
        {
            // A quiet exit is intentionally not the same verb as the filled primary action.
            if ((ViewModel.ShowInvitation && ViewModel.InvitationQuietContinue) || ViewModel.ShowFailure)
            { m.ContinueToScripts(); handled = true; }
            else if ((ViewModel.ShowMicrophone && ViewModel.MicrophoneShowsContinueWithout) || ViewModel.ShowReading)
            { m.ContinueWithoutVoice(); handled = true; }
        }
        else if (!ctrl && !alt && e.Key == VirtualKey.Escape && ViewModel.ShowNowYours)
        { m.TrySample(); handled = true; }

        // Unhandled keys keep routing, so Enter, Space and Tab still reach the focused control.
        if (handled) e.Handled = true;
    }

    private static bool IsDown(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>Put keyboard on the panel's single hero action the moment a paragraph becomes live,
    /// so arriving users never need to find a button. Deferred past the visibility swap — focusing a
    /// control whose panel is still Collapsed does nothing.</summary>
    private void FocusPrimary()
    {
        Control? target = null;
        if (ViewModel.ShowWelcome) target = WelcomeBeginButton;
        else if (ViewModel.ShowInvitation) target = ViewModel.InvitationIsReady ? ContinueButton
            : ViewModel.InvitationNeedsRepair ? RepairButton : null;
        else if (ViewModel.ShowMicrophone) target = ViewModel.MicrophoneShowsContinue ? MicrophoneContinueButton
            : ViewModel.MicrophoneShowsOpenSettings ? OpenSettingsButton
            : ViewModel.MicrophoneShowsTryAgain ? TryAgainButton : null;
        else if (ViewModel.ShowFailure) target = ViewModel.FailurePrimaryIsSettings ? FailureSettingsButton
            : ViewModel.FailurePrimaryIsReadAgain ? FailureReadAgainButton : FailureCheckSetupButton;
        else if (ViewModel.ShowNowYours) target = TrySampleButton;
        // Posted rather than called directly so the bound panel visibility has been updated before
        // Focus runs.
        if (target is not null) UiDispatch.Post(DispatcherQueue, () => target.Focus(FocusState.Programmatic));
    }

    // ── Actions ───────────────────────────────────────────────────────────────────────
    private void OnBeginSetupClick(object sender, RoutedEventArgs e) => ViewModel.Model.BeginMicrophoneSetup();
    private void OnContinueClick(object sender, RoutedEventArgs e) => ViewModel.Model.ContinueToScripts();
    private void OnReadSampleClick(object sender, RoutedEventArgs e) => ViewModel.Model.ReadSample();
    private void OnMicrophoneContinueClick(object sender, RoutedEventArgs e)
        => ViewModel.Model.CompleteMicrophoneSetup();
    private void OnAllowClick(object sender, RoutedEventArgs e) => ViewModel.Model.AllowMicrophone();
    private void OnOpenSettingsClick(object sender, RoutedEventArgs e) => ViewModel.Model.OpenMicrophoneSettings();
    private void OnContinueWithoutClick(object sender, RoutedEventArgs e) => ViewModel.Model.ContinueWithoutVoice();
    /// <summary>
    /// Do This Later and Continue Without both mean skipping voice setup, so both share one model
    /// action.
    /// </summary>
    private void OnDoThisLaterClick(object sender, RoutedEventArgs e) => ViewModel.Model.ContinueWithoutVoice();
    private void OnCheckSetupClick(object sender, RoutedEventArgs e) => ViewModel.Model.CheckMySetup();
    private void OnReadAgainClick(object sender, RoutedEventArgs e) => ViewModel.Model.ReadAgain();
    private void OnTrySampleClick(object sender, RoutedEventArgs e) => ViewModel.Model.TrySample();
    private void OnWriteClick(object sender, RoutedEventArgs e) => ViewModel.Model.WriteScript();
    private void OnImportClick(object sender, RoutedEventArgs e) => ViewModel.Model.ImportFile();
    private void OnActivateClick(object sender, RoutedEventArgs e) => ViewModel.Model.ActivateLicence();
}
