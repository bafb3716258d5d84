/*
 * Drives self-updates for an unpackaged install. It checks a feed, downloads and verifies a setup
 * file, offers it to the user, and launches it either at once or at quit. A dispatcher timer, user
 * commands and view-model property changes all feed one set of flags (_busy, _pending, _hold,
 * _installRequested, _prepareRequested, _offerPending, _installOnQuit). Each tick acts on the
 * first of these that applies. Every network, dialog and install step first checks
 * Quiet().PresentationAllowed and stops when it turns false. Only one operation runs at a time,
 * tracked by _busy and a cancellation source linked to _lifetime. At most one dialog is open at a
 * time, tracked by _dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Updates;
using RALVALIA.Infrastructure.Updates;

namespace RALVALIA.App.Updates;

/// <summary>
/// Coordinates direct updates without competing for downloads, prompts, warnings, or installer ownership.
/// </summary>
public sealed class DirectUpdater : ObservableObject, IDisposable
{
    /// <summary>
    /// One client serves feed reads and downloads for the updater's whole life, and Dispose
    /// releases it.
    /// </summary>
    private readonly UpdateClient _client = new(null, UpdateChannel.AllowLoopback);
    private readonly SettingsStore _settings;
    private readonly MainWindow _window;
    private readonly Func<UpdateQuietInputs> _live;
    private readonly DispatcherQueueTimer _timer;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Version _version;
    private readonly string _folder;
    private readonly Task _sweep;
    /// <summary>
    /// Set only while a check, preparation or install runs, and linked to _lifetime. Either
    /// GuardActivity or Dispose can therefore cancel the running step, and each step's finally
    /// block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// The microphone probe runs on the thread pool. A tick starts it, and a later tick collects
    /// its result into _microphone and _sampledAt, so the UI thread never waits on the probe.
    /// </summary>
    private Task<(bool? InUse, DateTimeOffset SampledAt)>? _microphoneRead;
    private bool? _microphone;
    private DateTimeOffset _sampledAt;
    private ContentDialog? _dialog;
    private UpdateManifest? _pending;
    /// <summary>
    /// Path of the downloaded setup. It is reused by the `??=` downloads until DiscardReadySetup
    /// clears and deletes it.
    /// </summary>
    private string? _readySetup;
    private bool _polling;
    private bool _busy;
    private bool _installRequested;
    private bool _disposed;
    private XamlRoot? _settingsHost;
    private UpdateCheckStatus _status;
    private Version? _readyVersion;
    private bool _answerOnMainWindow;
    /// <summary>
    /// A read-only handle with FileShare.Read on the verified setup. While it stays open, nothing
    /// can write to the file between verification and launch. TakeInstallOnQuit hands it to
    /// QuitInstall.
    /// </summary>
    private FileStream? _hold;
    private bool _prepareRequested;
    private bool _offerPending;
    private bool _installOnQuit;
    /// <summary>
    /// Set when GuardActivity hides the open dialog or ShowAsync fails to show it. OfferOnceAsync
    /// reads it to tell a withdrawn offer from a real "Not Now".
    /// </summary>
    private bool _dialogInterrupted;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetSystemMetrics(int index);

    public DirectUpdater(
        MainWindow window,
        SettingsStore settings,
        Func<UpdateQuietInputs> live,
        string dataFolder)
    {
        _window = window;
        _settings = settings;
        _live = live;
        // The running version is the baseline for every outcome and display string.
        _version = UpdateVersions.Running(typeof(DirectUpdater).Assembly);
        _folder = Path.Combine(dataFolder, "Updates");
        // Old downloads are swept in the background. Preparation and install await this task, so a
        // new download never lands in the folder while the sweep is still running over it.
        _sweep = Task.Run(() => UpdateDownloads.Sweep(_folder));
        CheckCommand = new AsyncRelayCommand(() => CheckAsync(userInitiated: true), CanCheck);
        MenuCheckCommand = new AsyncRelayCommand(CheckFromMenuAsync, CanCheck);
        InstallCommand = new AsyncRelayCommand(InstallAsync, CanInstall);
        _timer = window.DispatcherQueue.CreateTimer();
        _timer.Interval = UpdatePolicy.QuietPollInterval;
        _timer.Tick += OnTick;
        window.ViewModel.PropertyChanged += OnReadingChanged;
        // Packaged installs never poll. CanCheck, CanInstall and each operation also refuse to run
        // when packaged, so the commands stay disabled as well.
        if (!PackageIdentity.IsPackaged)
        {
            _timer.Start();
        }
    }

    public IAsyncRelayCommand CheckCommand { get; }

    public IAsyncRelayCommand MenuCheckCommand { get; }

    public IAsyncRelayCommand InstallCommand { get; }

    /// <summary>The single passive status owned by both check commands.</summary>
    public UpdateCheckStatus Status
    {
        get => _status;
        // The equality check suppresses redundant notifications. CheckAsync relies on this when it
        // resets _status before assigning, which forces a refresh when only _readyVersion changed.
        private set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusGlyph));
            OnPropertyChanged(nameof(StatusWords));
            OnPropertyChanged(nameof(StatusVisibility));
            OnPropertyChanged(nameof(InstallVisibility));
            // Install availability depends on status-driven visibility, so the command is
            // re-evaluated with every status change.
            InstallCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Display is computed twice, once for the glyph and once for the text, from the same three
    /// inputs, so the two always describe the same state.
    /// </summary>
    public string StatusGlyph => UpdateCheckRules.Display(_status, _readyVersion, _version).glyph;

    public string StatusWords => UpdateCheckRules.Display(_status, _readyVersion, _version).text;

    public Visibility StatusVisibility =>
        _status == UpdateCheckStatus.Idle ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The install button is offered exactly while a verified setup waits to be installed; no other state shows it.</summary>
    public Visibility InstallVisibility =>
        _status is UpdateCheckStatus.Ready or UpdateCheckStatus.InstallOnQuit ? Visibility.Visible : Visibility.Collapsed;

    public void AttachSettings(XamlRoot root) => _settingsHost = root;

    /// <summary>Only the window whose page is still shown may call this.</summary>
    public void DetachSettings(XamlRoot root)
    {
        // A page that has already been replaced cannot clear the host registered by the newer
        // page, because only the exact root that was attached is forgotten.
        if (ReferenceEquals(_settingsHost, root)) _settingsHost = null;
    }

    /// <summary>Backs the consent dialog and the settings page with the same saved preference.</summary>
    public bool AutomaticUpdates
    {
        get => _settings.Current.AutomaticUpdates;
        set
        {
            // The saved setting is the only store. The getter reads it back, so the consent toggle
            // and the settings page cannot disagree.
            _settings.Update(settings => settings with { AutomaticUpdates = value });
            OnPropertyChanged();
        }
    }

    private bool CanCheck()
        => !_disposed && !_busy && !PackageIdentity.IsPackaged && Quiet().PresentationAllowed;

    private bool CanInstall()
        => !_disposed && !_busy && _pending is not null && !PackageIdentity.IsPackaged && Quiet().PresentationAllowed;

    /// <summary>
    /// Combines the caller's live readings with the last microphone sample. A sample counts only
    /// while IsMicrophoneSampleFresh accepts its age; otherwise MicrophoneInUse is null (unknown)
    /// instead of a stale value.
    /// </summary>
    private UpdateQuietInputs Quiet()
    {
        bool microphoneKnown = UpdatePolicy.IsMicrophoneSampleFresh(DateTimeOffset.UtcNow, _sampledAt);
        return _live() with { MicrophoneInUse = microphoneKnown ? _microphone : null };
    }

    private void OnReadingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Any view-model property change re-evaluates whether updates may present themselves, so a
        // change between ticks takes effect without waiting for the timer.
        GuardActivity();
    }

    private void GuardActivity()
    {
        // When presentation becomes disallowed, the running network step is cancelled, an open
        // dialog is hidden and marked as interrupted, and the consent notice is removed. The
        // commands are refreshed in every case.
        if (!Quiet().PresentationAllowed)
        {
            _operation?.Cancel();
            if (_dialog is not null) _dialogInterrupted = true;
            _dialog?.Hide();
            _window.SetUpdateConsent(null);
        }
        CheckCommand.NotifyCanExecuteChanged();
        MenuCheckCommand.NotifyCanExecuteChanged();
        InstallCommand.NotifyCanExecuteChanged();
    }

    private async void OnTick(DispatcherQueueTimer sender, object args)
    {
        // The handler is async void, so a slow tick could overlap the next one. _polling makes
        // overlapping ticks return immediately.
        if (_polling || _disposed) return;
        _polling = true;
        try
        {
            // The probe result is taken only once the task has finished. Awaiting a completed task
            // does not suspend, and a new probe starts straight away. The first tick therefore has
            // no sample, and Quiet() reports the microphone as unknown.
            if (_microphoneRead is { IsCompleted: true } finished)
            {
                (_microphone, _sampledAt) = await finished;
                _microphoneRead = null;
            }
            _microphoneRead ??= Task.Run(() => (UpdateQuietReadings.MicrophoneInUse(), DateTimeOffset.UtcNow));
            GuardActivity();
            if (!Quiet().PresentationAllowed) return;
            ShowConsentIfNeeded();
            // Priority order: a requested install first, then an offer for a file that is already
            // held, then preparation of a pending manifest, and only then a new check once the
            // poll interval is due. Each started step is not awaited here; it sets _busy itself,
            // which blocks later ticks until it ends.
            if (_busy) return;
            if (_installRequested && _pending is not null)
            {
                DownloadAndInstallAsync();
                return;
            }
            if (_offerPending && _hold is not null)
            {
                OfferOnceAsync();
                return;
            }
            if (_prepareRequested && _pending is not null)
            {
                PrepareAsync();
                return;
            }
            if (UpdateChannel.Feed is not null && UpdatePolicy.IsDue(DateTimeOffset.UtcNow, _settings.Current.LastUpdateCheck))
            {
                CheckAsync(userInitiated: false);
            }
        }
        catch (Exception error) when (IsExpected(error))
        {
            // The next quiet reading retries without guessing at state that is already safe.
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>One informational notice before the first unrequested network use; never modal, never again.</summary>
    private void ShowConsentIfNeeded()
    {
        // Shown at most once, because the UpdateConsentShown flag is written as soon as the notice
        // is placed, whether or not the user touches the toggle.
        if (_settings.Current.UpdateConsentShown || !Quiet().PresentationAllowed) return;
        var toggle = new ToggleSwitch
        {
            IsOn = _settings.Current.AutomaticUpdates,
            Header = "Keep RALVALIA up to date automatically?",
        };
        AutomationProperties.SetAutomationId(toggle, "UpdateConsentToggle");
        AutomationProperties.SetName(toggle, "Keep RALVALIA up to date automatically?");
        // The toggle writes the shared AutomaticUpdates preference directly, which also raises its
        // change notification for the settings page.
        toggle.Toggled += (_, _) => AutomaticUpdates = toggle.IsOn;
        var notice = new InfoBar
        {
            Title = "Keep RALVALIA up to date automatically?",
            Content = toggle,
            IsOpen = true,
            IsClosable = true,
            Severity = InfoBarSeverity.Informational,
        };
        // Closing the notice only removes it from the window; the saved consent and preference
        // stay as set.
        notice.Closed += (_, _) => _window.SetUpdateConsent(null);
        _window.SetUpdateConsent(notice);
        // A dismissed notice never asks twice; its toggle still governs every later check.
        _settings.Update(settings => settings with { UpdateConsentShown = true });
    }

    private async Task CheckAsync(bool userInitiated)
    {
        if (_disposed || _busy || PackageIdentity.IsPackaged) return;
        ShowConsentIfNeeded();
        var settings = _settings.Current;
        // Both background and manual checks pass through MayCheck with the current consent,
        // preference and live readings. A refusal exits before any status change or network use.
        if (!UpdatePolicy.MayCheck(settings.UpdateConsentShown, settings.AutomaticUpdates, userInitiated, Quiet()))
        {
            return;
        }
        if (userInitiated) Status = UpdateCheckStatus.Checking;
        var feed = UpdateChannel.Feed;
        if (feed is null)
        {
            if (userInitiated) Status = UpdateCheckStatus.Unavailable;
            return;
        }

        _busy = true;
        CheckCommand.NotifyCanExecuteChanged();
        MenuCheckCommand.NotifyCanExecuteChanged();
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            // The check time is written before the fetch, so a failed or cancelled fetch still
            // counts toward IsDue and does not trigger an immediate retry on the next tick.
            _settings.Update(current => current with { LastUpdateCheck = DateTimeOffset.UtcNow });
            var fetched = await _client.ReadFeedAsync(feed, _operation.Token);
            // Preferences and the live state are rechecked; the manifest cost only the network use.
            if (!UpdatePolicy.MayCheck(_settings.Current.UpdateConsentShown, _settings.Current.AutomaticUpdates, userInitiated, Quiet()))
            {
                if (userInitiated) Status = UpdateCheckStatus.Idle;
                return;
            }
            // Outcome compares the fetched release and minimum OS with the running version and OS.
            // Any result other than Ready, such as UpToDate, ends a background check silently and
            // is shown only for a manual one.
            var outcome = UpdateCheckRules.Outcome(fetched.Release, _version, fetched.MinimumOs, Environment.OSVersion.Version);
            if (outcome != UpdateCheckStatus.Ready)
            {
                if (userInitiated) Status = outcome;
                return;
            }
            var version = UpdateVersions.Display(fetched.Release);
            // The skip is matched against the display string that was saved when the user chose
            // "Skip This Version".
            if (!userInitiated && settings.SkippedUpdateVersion == version)
            {
                return; // an automatic check never speaks of the version its owner declined
            }
            // A changed SHA-256 is a different package even when the version is unchanged.
            var previous = _pending;
            // With no previous manifest the release comparison is true and the setup is discarded,
            // which is harmless when nothing is held. If the same release comes back with the same
            // hash, the file already downloaded or held is kept.
            if (previous?.Release != fetched.Release
                || !string.Equals(
                    previous.Sha256,
                    fetched.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                DiscardReadySetup();
            }
            _pending = fetched;
            _readyVersion = fetched.Release;
            var ready = _installOnQuit ? UpdateCheckStatus.InstallOnQuit : UpdateCheckStatus.Ready;
            if (!userInitiated)
            {
                // A background check asks for preparation only when no verified file is held yet.
                _prepareRequested = _hold is null;
                // The backing field is reset first, so the setter always sees a change and
                // republishes StatusWords with the new _readyVersion, even when the status was
                // already Ready.
                _status = UpdateCheckStatus.Idle;
                Status = ready;
                return;
            }
            // A manual check never stays silent behind a dialog on a window it cannot reach.
            if (!_answerOnMainWindow && !UpdateCheckRules.OffersDialog(userInitiated, _settingsHost is not null))
            {
                _status = UpdateCheckStatus.Idle;
                Status = ready;
                return;
            }

            // ShowAsync returns None when it cannot show the dialog. None takes the same path as
            // "Remind Me Later" and leaves the status at ready.
            var result = await ShowAsync(new ContentDialog
            {
                Title = "A new version of RALVALIA is available!",
                Content = new ScrollViewer { MaxHeight = 360, Content = new TextBlock { Text = $"RALVALIA {version} is now available—you have {UpdateVersions.Display(_version)}. Would you like to download it now?\n\n{fetched.Notes}", TextWrapping = TextWrapping.Wrap } },
                PrimaryButtonText = "Install Update", SecondaryButtonText = "Skip This Version", CloseButtonText = "Remind Me Later",
                DefaultButton = ContentDialogButton.Primary,
            });
            // Any answer other than Primary leaves the status at ready. Secondary also records the
            // skip, so later background checks stay quiet about this version.
            if (result == ContentDialogResult.Secondary) _settings.Update(current => current with { SkippedUpdateVersion = version });
            if (result == ContentDialogResult.Primary) _installRequested = true;
            else Status = ready;
        }
        catch (OperationCanceledException) when (_operation?.IsCancellationRequested == true)
        {
            if (userInitiated) Status = UpdateCheckStatus.Idle;
        }
        catch (Exception error) when (IsExpected(error))
        {
            // Failure is local and never restarts the application.
            if (userInitiated) Status = UpdateCheckStatus.Unavailable;
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            // _busy is cleared before the follow-up runs below, because DownloadAndInstallAsync
            // and PrepareAsync both return early while _busy is set.
            _busy = false;
            CheckCommand.NotifyCanExecuteChanged();
            MenuCheckCommand.NotifyCanExecuteChanged();
            InstallCommand.NotifyCanExecuteChanged();
        }

        // An install is chosen over preparation. The install still requires presentation to be
        // allowed at this moment; otherwise _installRequested stays set for a later tick.
        if (_installRequested && Quiet().PresentationAllowed) await DownloadAndInstallAsync();
        else if (_prepareRequested) await PrepareAsync();
    }

    /// <summary>A background check should already have the file; this downloader owns exactly this hold and hash.</summary>
    private async Task PrepareAsync()
    {
        // Preparation runs only for a pending manifest with no file held yet, and only while
        // background network use is permitted.
        if (_disposed || _busy || _pending is not { } update
            || _hold is not null || PackageIdentity.IsPackaged) return;
        var settings = _settings.Current;
        if (!UpdatePolicy.MayCheck(settings.UpdateConsentShown, settings.AutomaticUpdates, userInitiated: false, Quiet()))
        {
            return;
        }
        _busy = true;
        CheckCommand.NotifyCanExecuteChanged();
        MenuCheckCommand.NotifyCanExecuteChanged();
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            await _sweep;
            // A file left from an interrupted preparation is reused instead of downloaded again.
            _readySetup ??= await _client.DownloadAsync(update, _folder, _operation.Token);
            // The handle is opened before hashing, and its FileShare.Read denies writers. The
            // bytes that VerifyAsync checks are therefore the bytes still on disk when the handle
            // is later used for launch.
            var hold = new FileStream(_readySetup, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                await UpdateClient.VerifyAsync(_readySetup, update, _operation.Token);
            }
            catch
            {
                // A failed verification must not leak the handle. It is closed before rethrowing,
                // so the handler below can delete the file.
                hold.Dispose();
                throw;
            }
            _hold = hold;
            _prepareRequested = false;
            _offerPending = true;
        }
        catch (OperationCanceledException) when (_operation?.IsCancellationRequested == true)
        {
            // This unrequested portion remains available for a later quiet preparation.
        }
        catch (Exception error) when (IsExpected(error))
        {
            // Any other expected failure drops the download completely and stops preparation
            // retries until a later check requests them again.
            _prepareRequested = false;
            DiscardReadySetup();
            Status = UpdateCheckStatus.Idle;
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            _busy = false;
            CheckCommand.NotifyCanExecuteChanged();
            MenuCheckCommand.NotifyCanExecuteChanged();
            InstallCommand.NotifyCanExecuteChanged();
        }
        // The offer is attempted as soon as preparation ends. If presentation is not allowed now,
        // _offerPending stays set and OnTick retries it.
        if (_offerPending) await OfferOnceAsync();
    }

    /// <summary>The once-per-release answer for work that was not requested; its dialog never blocks the queue it yields to.</summary>
    private async Task OfferOnceAsync()
    {
        // Requires a verified, held file, no open dialog and no running operation, so the offer
        // never competes with another prompt or step.
        if (_disposed || _busy || _dialog is not null || _pending is not { } update
            || _hold is null || !Quiet().PresentationAllowed) return;
        var version = UpdateVersions.Display(update.Release);
        var settings = _settings.Current;
        // ShowInPlace and ArmWithoutAsking return without a dialog; any other value falls through to ask once.
        switch (UpdateCheckRules.OfferAfterDownload(update.Release, settings.UpdateOfferedVersion, settings.InstallOnQuitVersion))
        {
            case UpdateOffer.ShowInPlace:
                _offerPending = false;
                Status = UpdateCheckStatus.Ready;
                return;
            case UpdateOffer.ArmWithoutAsking:
                _offerPending = false;
                _installOnQuit = true;
                Status = UpdateCheckStatus.InstallOnQuit;
                return;
        }
        // Cleared before showing, so that only an interruption of this dialog withdraws this
        // offer.
        _dialogInterrupted = false;
        var offer = new ContentDialog
        {
            Title = $"RALVALIA {version} is ready",
            Content = new ScrollViewer { MaxHeight = 360, Content = new TextBlock { Text = "It installs when you quit RALVALIA. Nothing changes until then.\n\n" + update.Notes, TextWrapping = TextWrapping.Wrap } },
            PrimaryButtonText = "Install on Quit", SecondaryButtonText = "Skip This Version", CloseButtonText = "Not Now",
            DefaultButton = ContentDialogButton.Primary,
        };
        var answer = await ShowAsync(offer);
        // A dialog that never appeared, or one the user walked away from, is the same once-per-release
        // free offer withdrawn: no flag is written and the next quiet reading may offer again.
        if (offer.XamlRoot is null || _dialogInterrupted || (answer == ContentDialogResult.None && !Quiet().PresentationAllowed)
            || _pending != update)
        {
            return;
        }
        _offerPending = false;
        // Any counted answer records the offer for this version, so OfferAfterDownload will not
        // ask about it again.
        _settings.Update(current => current with { UpdateOfferedVersion = version });
        switch (answer)
        {
            case ContentDialogResult.Primary:
                _installOnQuit = true;
                _settings.Update(current => current with { InstallOnQuitVersion = version });
                Status = UpdateCheckStatus.InstallOnQuit;
                break;
            case ContentDialogResult.Secondary:
                _settings.Update(current => current with { SkippedUpdateVersion = version });
                // Skipping also deletes the held setup. The next check stays quiet because the
                // skipped version is now saved.
                DiscardReadySetup();
                Status = UpdateCheckStatus.Idle;
                break;
            default:
                Status = UpdateCheckStatus.Ready; // "Not Now": this release is not asked about again
                break;
        }
    }

    /// <summary>Runs before the normal shutdown so pages and services release their existing dependencies first.</summary>
    public QuitInstall? TakeInstallOnQuit()
    {
        // Returns null unless everything is in place: the user armed install-on-quit, and a setup
        // is both downloaded and held. In that case shutdown simply proceeds without installing.
        if (!_installOnQuit || _readySetup is not { } setupPath || _hold is not { } hold
            || _pending is not { } update || PackageIdentity.IsPackaged) return null;
        try
        {
            // Shutdown already owns the process; never begin reading a file that might change now.
            if (SessionEnding()) return null;
            // The launch payload is the exact file that completed the background verification.
            hold.Position = 0;
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(hold), Convert.FromHexString(update.Sha256)))
            {
                return null; // ordinary shutdown proceeds; the answer remains available for the next clean exit
            }
            var start = new ProcessStartInfo(setupPath) { UseShellExecute = false };
            start.ArgumentList.Add("/VERYSILENT");
            start.ArgumentList.Add("/SUPPRESSMSGBOXES");
            start.ArgumentList.Add("/NORESTART");
            start.ArgumentList.Add("/CLOSEAPPLICATIONS");
            var testData = UpdateChannel.InternalDataFolder;
            if (testData is not null) start.ArgumentList.Add("/TESTDATADIR=" + testData);
            start.ArgumentList.Add("/DIR=" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            start.ArgumentList.Add("/LOG=" + Path.Combine(_folder, "install.log"));
            // Ownership of the handle passes to QuitInstall. Clearing the field keeps Dispose from
            // closing the handle before the launch.
            _hold = null;
            _installOnQuit = false;
            return new QuitInstall(hold, start);
        }
        catch (Exception error) when (IsExpected(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Metric index passed to GetSystemMetrics; a nonzero result is read as the session ending.
    /// </summary>
    private const int SessionEndingIndex = 0x2000;

    /// <summary>True once Windows has announced the shutdown of its own volition.</summary>
    private static bool SessionEnding()
        => GetSystemMetrics(SessionEndingIndex) != 0;

    /// <summary>A normal request still waits for a verified main-window presentation; exclusivity comes from the caller.</summary>
    private async Task InstallAsync()
    {
        // The flag is set even if the call below returns early because of _busy or the live state.
        // OnTick later sees the flag with a pending manifest and retries the install.
        if (_pending is null) return;
        _installRequested = true;
        await DownloadAndInstallAsync();
    }

    private async Task DownloadAndInstallAsync()
    {
        // A busy updater or a disallowed presentation leaves the request in place instead of
        // failing it.
        if (_busy || _pending is not { } update || !Quiet().PresentationAllowed || PackageIdentity.IsPackaged)
        {
            return;
        }
        _busy = true;
        CheckCommand.NotifyCanExecuteChanged();
        MenuCheckCommand.NotifyCanExecuteChanged();
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            await _sweep;
            _readySetup ??= await _client.DownloadAsync(update, _folder, _operation.Token);
            // The live state is checked again after the potentially long download and again after
            // verification. A change in between ends the install quietly with the request still
            // set.
            if (!Quiet().PresentationAllowed) return;
            // The handle stays open, denying writers, through verification and process start, and
            // is closed only when this method leaves.
            using var hold = new FileStream(_readySetup, FileMode.Open, FileAccess.Read, FileShare.Read);
            await UpdateClient.VerifyAsync(_readySetup, update, _operation.Token);
            if (!Quiet().PresentationAllowed) return;
            var start = new ProcessStartInfo(_readySetup) { UseShellExecute = false };
            start.ArgumentList.Add("/VERYSILENT");
            start.ArgumentList.Add("/SUPPRESSMSGBOXES");
            start.ArgumentList.Add("/NORESTART");
            start.ArgumentList.Add("/CLOSEAPPLICATIONS");
            // Unlike the quit path, this launch passes the restart switch, because the user asked
            // to install now.
            start.ArgumentList.Add("/RESTARTSAYA=yes");
            var testDataFolder = UpdateChannel.InternalDataFolder;
            if (testDataFolder is not null)
            {
                start.ArgumentList.Add("/TESTDATADIR=" + testDataFolder);
            }
            start.ArgumentList.Add("/DIR=" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            start.ArgumentList.Add("/LOG=" + Path.Combine(_folder, "install.log"));
            // A null process is turned into an IOException, so it takes the same failure path as
            // other launch errors.
            using var process = Process.Start(start) ?? throw new IOException("The updater could not start.");
            _installRequested = false;
            _installOnQuit = false;
            // The window closes only after the setup process has started. The flags are cleared
            // first, so a quit-time handoff does not launch the setup a second time.
            _window.Close();
        }
        catch (OperationCanceledException) when (_operation?.IsCancellationRequested == true)
        {
            // Nothing was replaced and no settings write occurred.
        }
        catch (Exception error) when (IsExpected(error))
        {
            _installRequested = false;
            DiscardReadySetup();
            // Failure is reported in the settings page's status line when a page is attached;
            // otherwise a dialog appears on the main window.
            if (_settingsHost is not null) Status = UpdateCheckStatus.Unavailable;
            else await UnavailableAsync();
        }
        finally
        {
            _operation?.Dispose();
            _operation = null;
            _busy = false;
            CheckCommand.NotifyCanExecuteChanged();
            MenuCheckCommand.NotifyCanExecuteChanged();
            InstallCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Its fresh check may run while another is visible; exclusivity belongs only to that check.</summary>
    private async Task CheckFromMenuAsync()
    {
        // While this flag is set, ShowAsync uses the main window's root. CheckAsync's manual path
        // also shows its dialog even when no settings page is attached.
        _answerOnMainWindow = true;
        try
        {
            await CheckAsync(userInitiated: true);
            // The status that CheckAsync leaves behind decides the follow-up dialog. A Ready
            // status was already handled by CheckAsync's own dialog.
            switch (Status)
            {
                case UpdateCheckStatus.UpToDate:
                    await MessageAsync("You’re up to date!", $"RALVALIA {_version} is currently the newest version available.");
                    break;
                case UpdateCheckStatus.Unavailable:
                    await UnavailableAsync();
                    break;
            }
        }
        finally
        {
            // Reset in finally, so a failed check cannot leave later dialogs pinned to the main
            // window.
            _answerOnMainWindow = false;
        }
    }

    /// <summary>
    /// The held handle is closed before the file is deleted, because it is open on the same path.
    /// Any armed install or pending offer for this file is dropped as well.
    /// </summary>
    private void DiscardReadySetup()
    {
        var path = _readySetup;
        _readySetup = null;
        _hold?.Dispose();
        _hold = null;
        _installOnQuit = false;
        _offerPending = false;
        if (path is not null) UpdateDownloads.TryDelete(path);
    }

    private Task UnavailableAsync() => MessageAsync("Updates are unavailable", "Please download the latest RALVALIA from downloads.example.");

    private Task MessageAsync(string title, string message)
        => ShowAsync(new ContentDialog { Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "OK" });

    private async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // Without the main-window flag, the attached settings page is preferred and the main
        // window is the fallback.
        var root = _answerOnMainWindow ? _window.Content.XamlRoot : _settingsHost ?? _window.Content.XamlRoot;
        // Only one dialog may be open. A second request, a disallowed presentation or a missing
        // root returns None without showing anything.
        if (_disposed || _dialog is not null || !Quiet().PresentationAllowed || root is null)
        {
            return ContentDialogResult.None;
        }
        dialog.XamlRoot = root;
        _dialog = dialog;
        try
        {
            return await DialogFit.ShowFittedAsync(dialog);
        }
        catch (Exception error) when (error is InvalidOperationException or COMException)
        {
            // Another task owns the root; recording withdrawal also withdraws a free home-screen offer cleanly.
            _dialogInterrupted = true;
            return ContentDialogResult.None;
        }
        finally
        {
            // Cleared only if this call still owns the slot.
            if (ReferenceEquals(_dialog, dialog)) _dialog = null;
        }
    }

    /// <summary>
    /// The exceptions that the updater absorbs as ordinary failures. Anything else passes through
    /// every catch filter in this class.
    /// </summary>
    private static bool IsExpected(Exception error)
        => error is OperationCanceledException or IOException or UnauthorizedAccessException
            or HttpRequestException or JsonException or FormatException or KeyNotFoundException
            or InvalidOperationException or CryptographicException or System.ComponentModel.Win32Exception;

    public void Dispose()
    {
        // Dispose can safely be called more than once. Cancelling _lifetime also cancels any
        // linked operation token before the client and token source are released.
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _window.ViewModel.PropertyChanged -= OnReadingChanged;
        _lifetime.Cancel();
        _dialog?.Hide();
        _hold?.Dispose();
        _hold = null;
        _client.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Owns the verified file for the short handoff; the launch itself happens only after the window and its pages are gone.
    /// </summary>
    public sealed class QuitInstall
    {
        /// <summary>
        /// Handle that keeps writers off the verified setup until the installer has been started.
        /// </summary>
        private readonly FileStream _hold;
        private readonly ProcessStartInfo _start;
        public QuitInstall(FileStream hold, ProcessStartInfo start) { _hold = hold; _start = start; }
        public void Start()
        {
            try
            {
                // The handle is released only after Process.Start returns. The process object is
                // disposed at once without waiting for the installer. An expected failure here is
                // dropped silently.
                using (_hold)
                using (Process.Start(_start)) { }
            }
            catch (Exception error) when (IsExpected(error))
            {
            }
        }
    }
}
