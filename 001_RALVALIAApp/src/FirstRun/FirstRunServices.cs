using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RALVALIA.App.Platform;
using RALVALIA.App.Repair;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Presentation;
using RALVALIA.Presentation.FirstRun;

namespace RALVALIA.App.FirstRun;

/// <summary>The DI wiring for the set-up assistant — kept here, so the first-run surface's own registrations
/// live with its code. <c>FirstRunWindow</c> is transient (one per run) and its model is a transient too — built
/// fresh for each window, never reused. Every seam the model and the steps consume is registered here, so a host
/// that never calls this fails with a clean resolution error.</summary>
internal static class FirstRunServices
{
    /// <summary>
    /// Extension entry point for the set-up assistant; dataFolder is used both for the calibration
    /// file path and by WindowsSetupReadiness, so both point at the same folder.
    /// </summary>
    public static IServiceCollection AddFirstRun(this IServiceCollection services, string dataFolder)
    {
        // The singleton seams first — the calibration store, then the record, then the hand-off carrier, then
        // the engine-backed guided enrolment.
        var calibration = new JsonMicCalibrationStore(Path.Combine(dataFolder, "mic-calibration.json"));
        // Registered as an instance, so the container hands out this one store and the file path
        // is fixed when AddFirstRun runs, not at first resolve.
        services.AddSingleton<IMicCalibrationStore>(calibration);
        services.AddSingleton<ISetupAssistantRecord, SettingsSetupAssistantRecord>();
        services.AddSingleton<FirstReadHandOff>();
        // TryAdd keeps any enrolment a host registered earlier; plain Add calls below would
        // instead add a second registration, and the last one wins on resolve.
        services.TryAddSingleton<IGuidedEnrolment, EngineGuidedEnrolment>();

        // The one microphone seam: the prompt Step 4 shows before the try-run starts, and the catalog state the
        // try-run's `Microphone` failure reads — one source read through, so the two cannot disagree.
        // Registered singleton, engine-backed.
        services.TryAddSingleton<IMicrophoneAccessSource>(provider => new CatalogMicrophoneAccess(
            provider.GetRequiredService<IMicrophoneCatalog>(),
            () => MicrophoneAccess.Allowed));

        services.AddSingleton<IFirstReadPrompter>(provider => new PrompterPresenterAdapter(
            provider.GetRequiredService<IPrompterPresenter>()));

        services.AddSingleton<IInputDeviceChoice, InputDeviceChoice>();
        // Registered under its concrete type only, so consumers must ask for WindowsSetupReadiness
        // itself. The talk-running check resolves MainViewModel each time it is called, not at
        // construction.
        services.AddSingleton(provider => new WindowsSetupReadiness(
            dataFolder,
            provider.GetRequiredService<IMicrophoneAccessSource>(),
            provider.GetRequiredService<IInputDeviceChoice>(),
            provider.GetRequiredService<IReadingEngine>(),
            PowerSource.Read,
            () => RepairKitHost.IsTalkRunning(provider.GetRequiredService<MainViewModel>())));
        services.AddSingleton<RepairKitHost>();
        services.AddSingleton<ISetupActions, SetupActions>();
        services.AddSingleton<ILicensePresence, LicenseServicePresence>();
        services.TryAddSingleton<IEngineReadiness>(provider => new EngineTaskReadiness(
            provider.GetRequiredService<IReadingEngine>(),
            provider.GetRequiredService<Action<Action>>()));

        // The moved first read: the app-scoped host that owns its one speaking task (the singleton), plus the
        // narrow model-facing seam over it.
        services.AddSingleton<FirstReadTakeHost>();
        // Forwards to the concrete singleton so both service types yield the same host instance; a
        // separate AddSingleton here would build a second host with its own speaking task.
        services.AddSingleton<IFirstReadTakeHost>(provider => provider.GetRequiredService<FirstReadTakeHost>());

        // The calibration take seam — registered TryAdd*-style like the readiness seams above, so a host that
        // registers its own session wins the seam.
        services.TryAddSingleton<IMicCalibrationSession, EngineMicCalibrationSession>();

        // Transient — one per window launch and per model.
        services.AddTransient<FirstReadModel>(provider => new FirstReadModel(
            services: new FirstReadServices(
                Engine: provider.GetRequiredService<IEngineReadiness>(),
                Microphone: provider.GetRequiredService<IMicrophoneAccessSource>(),
                Licence: provider.GetRequiredService<ILicensePresence>(),
                Takes: provider.GetRequiredService<IFirstReadTakeHost>(),
                Guided: provider.GetRequiredService<IGuidedEnrolment>(),
                Calibration: provider.GetRequiredService<IMicCalibrationSession>(),
                Actions: provider.GetRequiredService<ISetupActions>(),
                Record: provider.GetRequiredService<ISetupAssistantRecord>(),
                HandOff: provider.GetRequiredService<FirstReadHandOff>()),
            clock: provider.GetRequiredService<TimeProvider>(),
            post: provider.GetRequiredService<Action<Action>>()));
        // The lambda defers the ledger lookup until freeTimeRemains is invoked, so it reads
        // IsUsedUp at that moment rather than when the view model is built.
        services.AddTransient<FirstRunViewModel>(provider => new FirstRunViewModel(
            model: provider.GetRequiredService<FirstReadModel>(),
            freeTimeRemains: () => !provider.GetRequiredService<FreeTimeLedger>().IsUsedUp));

        // Transient, so each launch gets a fresh window, view model and FirstReadModel.
        services.AddTransient<FirstRunWindow>();
        return services;
    }
}
