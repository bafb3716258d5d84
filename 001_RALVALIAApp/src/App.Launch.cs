/*
 * Starts the app: it registers the services, view models and windows in a dependency-injection
 * container, builds the host, and then wires the home window, tray, updater, crash reports,
 * session and power guards, the talk marker and activation handling. Most registrations are
 * singleton factories, so an object is built when it is first resolved, not in the order it was
 * registered. The post delegate made first is shared by many services to run work on the UI
 * thread. The settings store is created before the host is built because the logging choice
 * depends on it. QuietInputs, IdleSeconds and NetworkConstrained give the updater the current
 * state it checks before it interrupts anyone.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using RALVALIA.App.Done;
using RALVALIA.App.FirstRun;
using RALVALIA.App.Platform;
using RALVALIA.App.Settings;
using RALVALIA.App.Shell;
using RALVALIA.App.Updates;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Core.Diagnostics;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Core.Updates;
using RALVALIA.Core.Voice;
using RALVALIA.Core.LearnWords;
using RALVALIA.Core.Readiness;
using RALVALIA.Core.Session;
using RALVALIA.Infrastructure.Session;
using RALVALIA.Infrastructure;
using RALVALIA.Infrastructure.Diagnostics;
using RALVALIA.Infrastructure.Engine;
using RALVALIA.Infrastructure.Logging;
using RALVALIA.Infrastructure.Updates;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Voice;
using RALVALIA.Presentation.Slides;
using RALVALIA.App.Slides.Host;

namespace RALVALIA.App;

public partial class App
{
    /// <summary>
    /// Builds the services, opens the set-up assistant on a first launch and the home window
    /// otherwise, and starts the tray, the updater, the crash reports and the review.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The queue belongs to the UI thread that runs OnLaunched. Any service given post can send
        // work back to that thread without holding the queue itself.
        var queue = DispatcherQueue.GetForCurrentThread();
        Action<Action> post = action => UiDispatch.Post(queue, action);
        // running is the assembly's version. Its display form is handed to the services, and its
        // parts are sent with crash reports further down.
        var running = UpdateVersions.Running(typeof(App).Assembly);
        var version = UpdateVersions.Display(running);
        // The launch tick is compared later in QuietInputs. For example, 45,000 ms after launch
        // the app still counts as unsettled.
        var launched = Environment.TickCount64;
        // The data folder must exist before the settings, library, logs or marker files under it
        // are read or written.
        Directory.CreateDirectory(DataFolder);
        var logsFolder = Path.Combine(DataFolder, "logs");

        var builder = Host.CreateApplicationBuilder();
        // The default logging providers are removed, so a file logger is the only provider, and it
        // is added only when reading logs were on at launch.
        builder.Logging.ClearProviders();
        var services = builder.Services;
        // The last argument is a function of the provider that reads MainViewModel.TalkOpen, so
        // calling it resolves the view model through the container.
        services.AddRalvalia(DataFolder, version, post,
            provider => provider.GetRequiredService<MainViewModel>().TalkOpen);
        services.AddFirstRun(DataFolder);
        // The same SlidesMode check later decides whether the home window gets its slides wiring.
        if (SlidesMode.IsEnabled)
        {
            services.AddSlidesWorkspace();
        }
        // post is registered as a singleton, so other services can take the Action<Action> from
        // the container.
        services.AddSingleton(post);

        // The library, its text and its imports.
        services.AddSingleton<IScriptLibrary>(provider => new ScriptLibrary(DataFolder, provider.GetRequiredService<TimeProvider>()));
        // Text services and file import both call through EngineHost.TextCall, so resolving either
        // one builds the EngineHost.
        services.AddSingleton<ITextServices>(provider => new TextServices(provider.GetRequiredService<EngineHost>().TextCall));
        services.AddSingleton<IFileImport>(provider => new FileImport(provider.GetRequiredService<EngineHost>().TextCall, new PdfPigLineSource()));
        services.AddSingleton(provider => new ScriptTrash(DataFolder, provider.GetRequiredService<TimeProvider>()));

        // The windows behind the presentation seams.
        services.AddSingleton(provider => new WindowHub(provider, provider.GetRequiredService<SettingsStore>()));
        services.AddSingleton<IPrompterPresenter>(provider => provider.GetRequiredService<WindowHub>());
        services.AddSingleton<ISettingsNavigator>(provider => provider.GetRequiredService<WindowHub>());
        services.AddSingleton<IConfirmation>(provider => provider.GetRequiredService<WindowHub>());
        services.AddSingleton<IProWorkLockPresenter>(provider => provider.GetRequiredService<WindowHub>());
        services.AddSingleton<IProWorkGate>(provider => new ProWorkGate(
            provider.GetRequiredService<LicenseService>(),
            provider.GetRequiredService<FreeTimeLedger>(),
            provider.GetRequiredService<IReadingEngine>(),
            provider.GetRequiredService<IProWorkLockPresenter>()));
        services.AddSingleton(provider => new FreeTimeGate(
            provider.GetRequiredService<FreeTimeLedger>(),
            provider.GetRequiredService<IFreeTimeStore>(),
            provider.GetRequiredService<IConfirmation>(),
            provider.GetRequiredService<ISettingsNavigator>(),
            provider.GetRequiredService<TimeProvider>()));

        // The voice: one hub over the engine, the settings rows on top of it.
        services.AddSingleton(provider => new VoiceHub(provider.GetRequiredService<IReadingEngine>(), post));
        // VoiceDialogs gets a function rather than a root, so the settings window's XamlRoot is
        // read when a dialog is shown, not when the model is built.
        services.AddSingleton(provider => new VoiceSettingsModel(
            provider.GetRequiredService<VoiceHub>(),
            new VoiceDialogs(() => provider.GetRequiredService<WindowHub>().SettingsXamlRoot),
            provider.GetRequiredService<GuidedVoiceLauncher>()));
        // The launcher receives CreateFlow instead of a flow, so each call builds a new
        // GuidedVoiceFlow, and each flow builds its own reading session through its factory.
        services.AddSingleton(provider =>
        {
            var hub = provider.GetRequiredService<VoiceHub>();
            var engines = provider.GetRequiredService<IReadingEngine>();
            var clock = provider.GetRequiredService<TimeProvider>();
            var calibration = provider.GetRequiredService<IMicCalibrationSession>();
            var devices = provider.GetRequiredService<IInputDeviceChoice>();
            var licence = provider.GetRequiredService<ILicensePresence>();
            // The access check runs each time it is asked. Without voice tracking in the licence
            // the result is RequiresPro. With it, the result is Ready once the engine task has
            // completed successfully, and Preparing while the task is still running. The enrolment
            // sink is null when the hub has no Control at the moment the session is built.
            GuidedVoiceFlow CreateFlow() => new(
                () => new GuidedReadingSession(
                    new GuidedReadingFeed(engines, new PrompterAdapter(provider.GetRequiredService<IPrompterPresenter>()), post, clock,
                        calibration, devices, provider.GetRequiredService<IMicCalibrationStore>()),
                    new GuidedScorer(litCountsAsOnTime: false),
                    hub.Control is { } control ? new VoiceControlEnrolmentSink(control) : null),
                hub.Control,
                () => !licence.AllowsVoiceTracking ? GuidedVoiceAccess.RequiresPro
                    : engines.Engine.IsCompletedSuccessfully ? GuidedVoiceAccess.Ready : GuidedVoiceAccess.Preparing,
                clock: clock, post: post, calibration: calibration, devices: devices);
            return new GuidedVoiceLauncher(CreateFlow, hub, provider.GetRequiredService<SettingsStore>(),
                provider.GetRequiredService<ISettingsNavigator>());
        });

        // Words the user taught RALVALIA, and the words it had trouble hearing.
        services.AddSingleton(provider => new LearnWordsService(
            provider.GetRequiredService<IReadingEngine>(),
            new LearnedWordsStore(Path.Combine(DataFolder, "learned-words.json")),
            new LearnWordsScriptStore(Path.Combine(DataFolder, "learn-words"))));
        // The trouble-word history lives in the logs folder next to the reading logs.
        services.AddSingleton(_ => new TroubleWordHistory(logsFolder));

        // The view models.
        services.AddSingleton(provider => new LibraryViewModel(
            provider.GetRequiredService<IScriptLibrary>(),
            provider.GetRequiredService<ITextServices>(),
            provider.GetRequiredService<TimeProvider>(),
            post,
            provider.GetRequiredService<ScriptTrash>(),
            provider.GetRequiredService<IProWorkGate>()));
        services.AddSingleton(provider => new ScriptEditorViewModel(
            provider.GetRequiredService<IScriptLibrary>(),
            provider.GetRequiredService<ITextServices>(),
            provider.GetRequiredService<TimeProvider>(),
            post,
            provider.GetRequiredService<ILanguageIdentifier>(),
            provider.GetRequiredService<ISentenceSplitter>(),
            learnWords: provider.GetRequiredService<LearnWordsService>(),
            troubleWords: provider.GetRequiredService<TroubleWordHistory>(),
            proWork: provider.GetRequiredService<IProWorkGate>()));
        services.AddSingleton(provider =>
        {
            var license = provider.GetRequiredService<LicenseService>();
            var ledger = provider.GetRequiredService<FreeTimeLedger>();
            var clock = provider.GetRequiredService<TimeProvider>();
            // model is declared before it is assigned so the DeviceTrial lambda can capture it.
            // The variable is set only after the initializer finishes, so that lambda must not run
            // during construction.
            MainViewModel? model = null;
            model = new MainViewModel(
                provider.GetRequiredService<SettingsStore>(),
                license,
                provider.GetRequiredService<IReadingEngine>(),
                provider.GetRequiredService<IMicrophoneCatalog>(),
                provider.GetRequiredService<IPrompterPresenter>(),
                provider.GetRequiredService<ISettingsNavigator>(),
                provider.GetRequiredService<FreeTimeGate>(),
                ledger,
                provider.GetRequiredService<LibraryViewModel>(),
                provider.GetRequiredService<IScriptLibrary>(),
                provider.GetRequiredService<ITextServices>(),
                clock,
                post,
                provider.GetRequiredService<ILanguageIdentifier>(),
                provider.GetRequiredService<ISentenceSplitter>(),
                provider.GetRequiredService<IProcessPriority>(),
                provider.GetRequiredService<IInputDeviceChoice>())
            {
                ModelTiers = provider.GetRequiredService<IModelTierHost>(),
                Voice = provider.GetRequiredService<VoiceHub>(),
                DeviceTrial = new FreeTimeTrialCoordinator(license, ledger, clock, () => model!.TalkOpen),
            };
            return model;
        });
        services.AddSingleton(provider => new LicenseViewModel(
            provider.GetRequiredService<LicenseService>(),
            provider.GetRequiredService<IConfirmation>(),
            provider.GetRequiredService<FreeTimeLedger>(),
            provider.GetRequiredService<LibraryViewModel>()));
        // The settings page view models are transient: each resolve gives a fresh instance. The
        // home-side view models are singletons.
        services.AddTransient(provider => new GeneralViewModel(
            provider.GetRequiredService<SettingsStore>(),
            provider.GetRequiredService<IModelTierSettings>()));
        services.AddTransient(provider => new PrompterSettingsViewModel(provider.GetRequiredService<SettingsStore>()));
        services.AddTransient(provider => new MicrophoneViewModel(
            provider.GetRequiredService<SettingsStore>(),
            provider.GetRequiredService<IMicrophoneCatalog>(),
            provider.GetRequiredService<IInputDeviceChoice>()));
        services.AddTransient(provider => new VoiceSettingsViewModel(provider.GetRequiredService<VoiceSettingsModel>()));

        // The windows themselves.
        services.AddTransient(provider => new SettingsWindow(provider.GetRequiredService<SettingsStore>(), provider));
        services.AddSingleton(provider => new MainWindow(
            provider.GetRequiredService<MainViewModel>(),
            provider.GetRequiredService<SettingsStore>(),
            provider.GetRequiredService<LibraryViewModel>(),
            provider.GetRequiredService<ScriptEditorViewModel>(),
            provider.GetRequiredService<ITextServices>(),
            provider.GetRequiredService<IFileImport>(),
            new HomeStatusBar(),
            provider.GetRequiredService<IScriptLibrary>(),
            provider.GetRequiredService<FirstReadHandOff>(),
            provider.GetRequiredService<PaceController>(),
            provider.GetRequiredService<IPaceEtaSource>(),
            provider.GetRequiredService<IInputDeviceChoice>()));
        // The updater gets QuietInputs as a function, so each check reads the current talk,
        // microphone, idle and network state rather than the state at launch.
        services.AddSingleton(provider => new DirectUpdater(
            provider.GetRequiredService<MainWindow>(),
            provider.GetRequiredService<SettingsStore>(),
            () => QuietInputs(provider, launched),
            DataFolder));
        // The stop hint receives an empty string when the key action passes no line.
        services.AddSingleton<IShortcutHost>(provider =>
        {
            var model = provider.GetRequiredService<MainViewModel>();
            var settingsStore = provider.GetRequiredService<SettingsStore>();
            var hub = provider.GetRequiredService<WindowHub>();
            return new GlobalHotkeys(provider.GetRequiredService<MainWindow>(), settingsStore, model,
                new GlobalKeyActions(model.Transport, provider.GetRequiredService<TimeProvider>(), post,
                    () => settingsStore.Current.GlobalShortcuts, line => hub.ShowStopHint(line ?? "")));
        });

        // The store is built outside the container because SaveReadingLogs must be read before the
        // logging providers are fixed by Build. The same instance is registered below, so the
        // container and this method share it.
        var settings = new SettingsStore(Path.Combine(DataFolder, "settings.json"));
        // Saving what RALVALIA heard is decided once, at launch.
        SaveReadingLogsAtLaunch = settings.Current.SaveReadingLogs;
        // The file logger is added only when the setting was on at launch. Changing the setting
        // later takes effect at the next launch.
        if (SaveReadingLogsAtLaunch == true)
        {
            builder.Logging.AddProvider(new FileLoggerProvider(logsFolder));
        }
        services.AddSingleton(settings);

        // No registration can be added after Build. Everything below resolves from this provider.
        _host = builder.Build();
        var provider = _host.Services;

        var viewModel = provider.GetRequiredService<MainViewModel>();
        var hubWindows = provider.GetRequiredService<WindowHub>();
        var licenseModel = provider.GetRequiredService<LicenseViewModel>();
        _crashReportsOptIn = () => settings.Current.AutomaticCrashReports;
        CrashReports = new CrashReports(DataFolder, () => viewModel.TalkOpen, CrashReportChannel.Endpoint,
            // The release is sent as three parts and its fourth part as the build, as the update feed names them.
            appVersion: running.ToString(3), appBuild: running.Revision > 0 ? running.Revision.ToString(CultureInfo.InvariantCulture) : null,
            automaticReportsEnabled: _crashReportsOptIn);
        // Reports kept from earlier runs go out now, within the daily limit, when the user opted in.
        _ = CrashReports.DrainAsync();

        // Resolving MainWindow builds it with all of its dependencies. hub.Main is set right away
        // so the hub can reach the home window.
        var main = provider.GetRequiredService<MainWindow>();
        hubWindows.Main = main;
        _closeMainWindow = main.Close;
        var engine = provider.GetRequiredService<EngineHost>();
        // On quit the home window can ask the engine host to flush its native state.
        main.FlushNativeBeforeQuit = engine.TryFlushForTermination;
        // A Windows logoff or shutdown writes the settings when it asks and again when it ends.
        var sessionEnd = new SessionEndGuard(() => settings.Flush());
        // The guard's flush runs both when Windows asks whether the session may end and when it
        // ends.
        main.CanEndSystemSession = sessionEnd.QueryEndSession;
        main.SessionEnding = () => sessionEnd.EndSession(true);
        if (SlidesMode.IsEnabled)
        {
            // The slides workspace is built the first time it is asked for.
            SlidesWorkspace? existing = null;
            // The workspace is cached in existing after its first resolve. While it has never been
            // built, a deferred quit may always complete.
            SlidesWorkspace Workspace() => existing ??= provider.GetRequiredService<SlidesWorkspace>();
            main.SetSlidesAvailable(true);
            main.SlidesRequested += (_, _) => Workspace().Open();
            main.CanCompleteDeferredQuit = () => existing?.CanCompleteDeferredQuit ?? true;
            main.InstallQuickDeck(provider, Workspace, () => existing);
        }
        Tray = new TrayStatusHost(main, viewModel, settings, hubWindows, post);
        var done = DoneWiring.Install(provider, hubWindows, main, post);
        var updater = provider.GetRequiredService<DirectUpdater>();
        // The shortcut host is resolved and discarded so the singleton is built now rather than on
        // first request; the container keeps the instance.
        _ = provider.GetRequiredService<IShortcutHost>();
        // Sleep, lock and disconnect pause a reading; a low battery saves where the talk is.
        _ = new SessionNotifications(main,
            new TalkGuards(viewModel.Transport, provider.GetRequiredService<TimeProvider>(), post),
            new BatteryLowResponder(PowerSource.Read, () => engine.TryFlushForTermination()));
        // Voice following gets ready in the background; the Start gate settles when it has.
        viewModel.WatchEngine();
        // My voice reads the engine's voice control once the engine is ready.
        _ = provider.GetRequiredService<VoiceHub>().AttachAsync();
        // Home's speech model size line follows the tier service's warning; Changed arrives on the UI thread.
        var tiers = provider.GetRequiredService<IModelTierSettings>();
        // The warning is set once now and then again on every Changed.
        viewModel.DeviceTierWarning = tiers.Current.Warning;
        tiers.Changed += () => viewModel.DeviceTierWarning = tiers.Current.Warning;
        // Reading logs exist only when saving was on at launch, and they are disposed when the
        // home window closes.
        var readingLogs = SaveReadingLogsAtLaunch == true ? new ReadingLogs(viewModel, logsFolder) : null;
        // A talk that closed early last time is offered to continue.
        var marker = new TalkLiveMarkerFile(DataFolder);
        // ReadPreviousRun gets the current time. When it returns a record, the resume offer is
        // shown, and marker.Delete is handed over so the offer can clear the marker.
        if (marker.ReadPreviousRun(DateTimeOffset.Now) is { } previous)
        {
            viewModel.PresentResumeOffer(previous, previous.ScriptId,
                viewModel.LicenceAllowsResume(), marker.Delete);
        }
        // While a talk runs the marker holds where it has reached; a talk that ends normally clears it.
        viewModel.TalkStarted += (session, scriptId, _) =>
        {
            // Practice sessions never write the marker, so only a real talk can be offered for
            // resuming.
            if (session.IsPractice) return;
            // Each applied cursor overwrites the marker with the Talk phase, the script id, the
            // time and the engine's snapshot. A null snapshot is parsed as an empty string.
            session.CursorApplied += () => marker.Write(new TalkMarkerRecord(
                TalkMarkerPhase.Talk, scriptId, DateTimeOffset.Now,
                TalkMarkerSnapshot.Parse(engine.Engine.Result.SnapshotJson() ?? "")));
        };
        viewModel.TalkClosed += marker.Delete;
        // On close, an install chosen for quit is started first, and then each owner is disposed.
        // The host is disposed last because the services above came from it, and Exit ends the
        // process.
        main.Closed += (_, _) =>
        {
            // An update the user chose to install on quit starts once the home window is gone.
            updater.TakeInstallOnQuit()?.Start();
            updater.Dispose();
            done.Dispose();
            Tray?.Dispose();
            Tray = null;
            CrashReports?.Dispose();
            marker.Dispose();
            readingLogs?.Dispose();
            _host.Dispose();
            Exit();
        };

        // A second launch, and the account link coming back from the browser, arrive here. The
        // direct download registers the link's scheme itself; a package declares it.
        if (!PackageIdentity.IsPackaged && Environment.ProcessPath is { } executable)
        {
            // The app registers the scheme of the account redirect link, with this executable as
            // the handler.
            ActivationRegistrationManager.RegisterForProtocolActivation(
                new Uri(DirectSession.RedirectUri).Scheme, "", "RALVALIA", executable);
        }
        var instance = AppInstance.GetCurrent();
        // Later activations are posted to the UI thread before Handle runs.
        instance.Activated += (_, activation) => post(() => Handle(main, hubWindows, licenseModel, activation));

        // When the set-up assistant has not been completed, its window is resolved here.
        if (!provider.GetRequiredService<ISetupAssistantRecord>().IsCompleted)
        {
            var firstRun = provider.GetRequiredService<FirstRunWindow>();
            // A non-null _firstRun marks the assistant as open. QuietInputs reads it for both
            // SetupAssistantOpen and LaunchSettled.
            _firstRun = firstRun;
            // Finishing and abandoning the assistant both clear the field and bring up the home
            // window.
            void Leave()
            {
                _firstRun = null;
                main.Activate();
            }
            firstRun.Completed += (_, _) => Leave();
            firstRun.Abandoned += (_, _) => Leave();
        }
        // The launch's own activation goes through the same Handle call as later ones, and runs
        // directly because this method is already on the UI thread.
        Handle(main, hubWindows, licenseModel, instance.GetActivatedEventArgs());
    }

    /// <summary>What the updater waits on before it interrupts anyone.</summary>
    private static UpdateQuietInputs QuietInputs(IServiceProvider provider, long launched)
    {
        var model = provider.GetRequiredService<MainViewModel>();
        // LaunchSettled needs both a closed assistant and at least 60,000 ms since launch. A
        // missing VoiceSetupReading counts as no round running.
        return new UpdateQuietInputs(
            TakeOpen: model.TalkOpen,
            LiveSession: model.IsLive,
            MicrophoneInUse: UpdateQuietReadings.MicrophoneInUse(),
            LaunchSettled: _firstRun is null && Environment.TickCount64 - launched >= LaunchSettleMilliseconds,
            SetupAssistantOpen: _firstRun is not null,
            VoiceMemoryRoundRunning: model.VoiceSetupReading?.Invoke() ?? false,
            IdleSeconds: IdleSeconds(),
            NetworkConstrained: NetworkConstrained());
    }

    /// <summary>How long after launch the app counts as settled.</summary>
    private const long LaunchSettleMilliseconds = 60_000;

    /// <summary>Seconds since the last keyboard or mouse input anywhere in the session.</summary>
    private static double? IdleSeconds()
    {
        // The Win32 call requires the Size field to hold the struct's size before it is called.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both ticks are uint milliseconds, and the unchecked subtraction stays correct across the
        // wrap. For example, a tick of 5,000 against a last input of 4,294,966,296 gives 6,000 ms,
        // or 6 seconds. A failed call gives null.
        return GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.Time) / 1000d : null;
    }

    /// <summary>A metered or roaming connection is one the updater does not download over.</summary>
    private static bool NetworkConstrained()
    {
        // With no internet profile the cost is null and the network counts as unconstrained.
        // Otherwise, roaming or any cost type other than Unrestricted counts as constrained.
        var cost = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile()?.GetConnectionCost();
        return cost is not null && (cost.Roaming || cost.NetworkCostType != Windows.Networking.Connectivity.NetworkCostType.Unrestricted);
    }

    /// <summary>
    /// The sequential layout of Size then Time matches the Win32 LASTINPUTINFO structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    /// <summary>
    /// GetLastInputInfo fills the struct with the tick of the last input event in the session.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
