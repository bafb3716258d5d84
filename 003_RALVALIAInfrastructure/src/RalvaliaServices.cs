/*
 * Registers the application's services as singletons on a dependency-injection collection, with
 * file-backed stores placed under dataFolder. Most registrations are factories that run on first
 * resolution, so LicenseService can depend on FreeTimeLedger and IFreeTimeStore even though they
 * are registered after it. The license service, engine host and model-tier service are chained:
 * the host reads the engine token from the license service and subscribes to its status changes,
 * and the model-tier service wraps the host.
 */
using Microsoft.Extensions.DependencyInjection;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Core.Settings;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Core.Updates;
using RALVALIA.Infrastructure.Engine;
using RALVALIA.Infrastructure.Licensing;
using RALVALIA.Infrastructure.Text;

namespace RALVALIA.Infrastructure;

public static class RalvaliaServices
{
    public static IServiceCollection AddRalvalia(
        this IServiceCollection services,
        string dataFolder,
        string appVersion,
        Action<Action> post,
        Func<IServiceProvider, bool>? talkIsOpen = null)
    {
        // The machine identity is computed at most once, on first use, and shared by the license
        // service's device identity and the free-time store, so both derive from the same value.
        var identityMaterial = new Lazy<string>(() => MachineIdentity.StableId(dataFolder));

        services.AddSingleton(TimeProvider.System);

        services.AddSingleton(_ => new SettingsStore(Path.Combine(dataFolder, "settings.json")));

        services.AddSingleton(provider => LicenseClient.CreateHttpClient(appVersion, provider.GetService<SmartSlidesAccessPolicy>()));
        services.AddSingleton<IDeviceKey>(provider => new CngDeviceKey(provider.GetService<Microsoft.Extensions.Logging.ILogger<CngDeviceKey>>()));
        services.AddSingleton(provider => new LicenseClient(
            provider.GetRequiredService<System.Net.Http.HttpClient>(),
            provider.GetRequiredService<IDeviceKey>()));
        // The instance is built here, at registration time, unlike the factory registrations
        // around it, so its constructor runs even if nothing ever resolves it.
        services.AddSingleton<ILicenseStore>(new DpapiLicenseStore(Path.Combine(dataFolder, "license.dat"), "Software\\RALVALIA\\License"));
        services.AddSingleton(provider => new LicenseService(
            provider.GetRequiredService<LicenseClient>(),
            provider.GetRequiredService<ILicenseStore>(),
            DeviceIdentity.FromMachineId(identityMaterial.Value),
            DeviceIdentity.CleanName(Environment.MachineName),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<FreeTimeLedger>(),
            provider.GetRequiredService<IFreeTimeStore>(),
            () => talkIsOpen?.Invoke(provider) == true));
        services.AddSingleton<IFreeTimeStore>(_ => new FreeTimeStore(
            Path.Combine(dataFolder, "free-time.dat"),
            identityMaterial.Value));
        // The ledger is created once, from the same IFreeTimeStore singleton the license service
        // receives.
        services.AddSingleton(provider => FreeTimeLedger.From(provider.GetRequiredService<IFreeTimeStore>()));
        services.AddSingleton<ILanguageIdentifier>(provider => new ElsLanguageIdentifier(
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ElsLanguageIdentifier>>(),
            "elscore.dll"));
        services.AddSingleton<ISentenceSplitter>(provider => new IcuSentenceSplitter(
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IcuSentenceSplitter>>(),
            "icu.dll"));
        services.AddSingleton<IMicrophoneCatalog, global::RALVALIA.Infrastructure.Audio.Microphones>();
        services.AddSingleton<TalkClock>();
        services.AddSingleton(new PaceTargetStore(Path.Combine(dataFolder, "pace-targets.json")));
        services.AddSingleton<PaceController>();
        services.AddSingleton<IPaceEtaSource, NoPaceEta>();
        // Resolving the engine host also resolves LicenseService, so the license client, stores
        // and ledger are built first.
        services.AddSingleton(provider =>
        {
            var license = provider.GetRequiredService<LicenseService>();
            var warmCache = Path.Combine(dataFolder, "cache", "engine-warm");
            var host = new EngineHost(
                AppContext.BaseDirectory,
                provider.GetRequiredService<SettingsStore>(),
                provider.GetRequiredService<IMicrophoneCatalog>(),
                post,
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<EngineHost>>(),
                cacheFolder: warmCache)
            {
                LicenseToken = () => license.EngineToken
            };
            // Both objects are singletons, so this subscription lasts for the provider's lifetime
            // and pushes each license status change to the host.
            license.StatusChanged += host.LicenseChanged;
            return host;
        });
        // Forwarding registration: IReadingEngine resolves to the same EngineHost instance rather
        // than constructing a second one.
        services.AddSingleton<IReadingEngine>(provider => provider.GetRequiredService<EngineHost>());
        services.AddSingleton(provider =>
        {
            var host = provider.GetRequiredService<EngineHost>();
            // The light model store is built on the host's light source, so resolving
            // ModelTierService always creates the EngineHost first.
            var downloadedLight = new LightModelStore(dataFolder, host.LightSource);
            var record = new ModelTierRecordFile(Path.Combine(dataFolder, "model-tier.json"));
            var settings = provider.GetRequiredService<SettingsStore>();
            return new ModelTierService(
                host,
                settings,
                downloadedLight,
                record,
                appVersion,
                ModelTierService.CreateDownloadClient(appVersion),
                post,
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ModelTierService>>(),
                true);
        });
        // Both interfaces forward to the single ModelTierService instance, so settings and host
        // calls share its state.
        services.AddSingleton<IModelTierHost>(provider => provider.GetRequiredService<ModelTierService>());
        services.AddSingleton<RALVALIA.Core.Setup.IModelTierSettings>(provider => provider.GetRequiredService<ModelTierService>());
        services.AddSingleton<IProcessPriority, ProcessPriority>();
        return services;
    }
}
