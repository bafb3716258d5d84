using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using RALVALIA.App.Platform;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.App.Slides.Host;

using Windows.Graphics;
using RALVALIA.Core.Licensing;

internal static class SlidesServiceCollectionExtensions
{
    /// <summary>
    /// Register the Slides workspace and everything its host needs.
    /// <para>
    /// No UI is built and no file is opened here: the workspace is only created when it is
    /// first asked for.
    /// </para>
    /// </summary>
    public static IServiceCollection AddSlidesWorkspace(this IServiceCollection services)
    {
        // The access policy behind Smart Slides.
        services.AddSingleton<SmartSlidesAccessPolicy>();

        // Tells Smart Slides whether a talk is being presented.
        services.AddSingleton<SmartSlidesTalkBinding>();

        // Smart Slides preferences, kept in the settings store.
        services.AddSingleton(provider => new SmartSlidesPreferences(provider.GetRequiredService<SettingsStore>(), provider.GetRequiredService<SmartSlidesAccessPolicy>(), SmartSlidesFeature.IsOffered));

        // The connection that owns the Smart Slides client.
        services.AddSingleton(_ => new SmartSlidesConnection());

        // RALVALIA Camera — virtual camera
        services.AddSingleton<Presentation.Slides.Share.Camera.IRalvaliaCameraSystem>(_ => new RALVALIA.Infrastructure.Slides.VirtualCamera.WindowsVirtualCamera());
        services.AddSingleton(provider =>
        {
            // Read when the view model is first resolved, so the dispatcher is the UI thread's
            // only if that first request comes from the UI thread; otherwise callbacks run without
            // marshalling.
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            Action<Action>? dispatchToUi = dispatcher is null
                ? null
                : action => dispatcher.TryEnqueue(DispatcherQueuePriority.Normal, () => action());
            return new Presentation.Slides.Share.Camera.RalvaliaCameraViewModel(
                provider.GetRequiredService<RALVALIA.Presentation.Slides.Share.Camera.IRalvaliaCameraSystem>(),
                provider.GetRequiredService<SettingsStore>(),
                dispatchToUi);
        });

        services.AddSingleton(provider =>
            new SmartSlidesService(
                provider.GetRequiredService<SmartSlidesAccessPolicy>(),
                provider.GetRequiredService<SmartSlidesConnection>().Client,
                provider.GetRequiredService<LicenseService>().GetSmartSlidesBearerToken));

        // Voice follow: the engine's slide sync, admitted by the main window's licence and
        // free-time decision.
        services.AddSingleton<ISlideSyncHost>(provider =>
        {
            var main = provider.GetRequiredService<MainViewModel>();
            return new RALVALIA.Infrastructure.Slides.EngineSlideSyncHost(
                provider.GetRequiredService<RALVALIA.Core.Reading.IReadingEngine>(),
                new RALVALIA.Engine.NativeSlideSync(),
                provider.GetRequiredService<Action<Action>>(),
                () => main.TalkOpen,
                provider.GetService<RALVALIA.Core.Setup.IInputDeviceChoice>(),
                provider.GetService<RALVALIA.Core.Setup.IMicCalibrationStore>(),
                provider.GetRequiredService<WindowHub>(),
                cancellationToken => main.AdmitVoiceFollowAsync(cancellationToken)!,
                () => main.PresentResumeRefusal()!);
        });

        return services.AddSingleton(provider =>
        {
            var windows = provider.GetRequiredService<WindowHub>();
            var workspace = new SlidesWorkspace(
                DispatcherQueue.GetForCurrentThread(),
                provider.GetService<ISlideSyncHost>(),
                provider.GetRequiredService<SmartSlidesPreferences>(),
                provider.GetRequiredService<SmartSlidesService>(),
                provider.GetRequiredService<SmartSlidesTalkBinding>().SetPresenting,
                settings: provider.GetRequiredService<SettingsStore>(),
                cameraVm: provider.GetRequiredService<RALVALIA.Presentation.Slides.Share.Camera.RalvaliaCameraViewModel>(),
                showMainWindow: () => ShowMainWindow(provider.GetRequiredService<WindowHub>()),
                withProGate: provider.GetRequiredService<RALVALIA.Presentation.IProWorkGate>());

            // Licensing lives in the main window's settings, reached through the window hub,
            // which the Slides project does not reference.
            workspace.OpenLicenseSettings = () => windows.Open(SettingsSection.License);

            // Whether the start page offers the prompter is read from the main view model
            // each time it is asked.
            workspace.ShowsPrompterOffer = () => provider.GetRequiredService<MainViewModel>().ShowsSlidesPrompterOffer;
            workspace.AppWindows = windows;

            // The bounds of the visible strip, re-read each time; null while the strip is
            // not visible.
            workspace.PrompterBounds = () => windows.VisibleStripBounds;

            // When the prompter's placement changes, the presenter is fitted again.
            windows.PrompterPlacementChanged += workspace.FitPresenter;
            return workspace;
        });
    }

    /// <summary>Bring the RALVALIA window forward from the hub's own record, restoring it if it
    /// is minimized.</summary>
    private static void ShowMainWindow(WindowHub hub)
    {
        var main = hub.Main;
        if (main is null)
            return;

        // Show comes first because a hidden window cannot be restored or activated into view.
        main.AppWindow.Show();
        if (main.AppWindow.Presenter is OverlappedPresenter overlapped && overlapped.State == OverlappedPresenterState.Minimized)
            overlapped.Restore();
        main.Activate();
    }
}

/// <summary>Owns the HTTP client behind the Smart Slides client, which reports this
/// build's version.</summary>
internal sealed class SmartSlidesConnection : IDisposable
{
    private readonly HttpClient _http = SmartSlidesClient.CreateHttpClient();
    /// <summary>
    /// The version is cut to three parts, as in 2.1.4; a fallback is used when the assembly has
    /// none.
    /// </summary>
    public SmartSlidesConnection() => Client = new SmartSlidesClient(_http, typeof(SmartSlidesConnection).Assembly.GetName().Version?.ToString(3) ?? "2.0.0");
    public SmartSlidesClient Client { get; }
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// The shell host of the Slides workspace.
///
/// <para>It runs work on the UI queue and routes present, record, rehearse, pane and
/// prompt requests to the handlers supplied; where none is supplied, a note says so.</para>
/// </summary>
internal sealed class SlidesShell(DispatcherQueue queue) : ISlidesShellHost
{
    public void Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        UiDispatch.Post(queue, action);
    }

    public Func<ISlidesDocument, Task>? Open { get; set; }
    public Func<ISlidesDocument, Task>? Present { get; set; }
    public Func<ISlidesDocument, int, Task>? PresentFrom { get; set; }
    public Func<ISlidesDocument, Task>? Rehearse { get; set; }
    public Func<ISlidesDocument, Task>? Record { get; set; }
    public Func<ISlidesDocument, Task>? Share { get; set; }
    public Func<ISlidesDocument, SlidesShellPane, Task>? Pane { get; set; }
    public Func<ISlidesDocument, string, int?, Task>? Prompt { get; set; }
    public Func<ISlidesDocument, string, string, Task>? PromptPreview { get; set; }
    public Func<ISlidesDocument, string, string, Task>? PromptReview { get; set; }

    public Task PresentAsync(ISlidesDocument document) =>
        Present is { } present ? present(document) : NotInThisBuildAsync(nameof(Present));

    public Task PresentFromAsync(ISlidesDocument document, int slideIndex) =>
        PresentFrom is { } presentFrom ? presentFrom(document, slideIndex) : PresentAsync(document);

    public Task OpenAsync(ISlidesDocument document) =>
        Open is { } open ? open(document) : NotInThisBuildAsync(nameof(Open));

    public Task RecordAsync(ISlidesDocument document) =>
        Record is { } record ? record(document) : NotInThisBuildAsync(nameof(Record));

    public Task RehearseAsync(ISlidesDocument document) =>
        Rehearse is { } rehearse ? rehearse(document) : NotInThisBuildAsync(nameof(Rehearse));

    public Task ShowPaneAsync(ISlidesDocument document, SlidesShellPane pane) =>
        pane == SlidesShellPane.Share && Share is { } share
            ? share(document)
            : Pane is { } shell ? shell(document, pane) : NotInThisBuildAsync(pane.ToString());

    public Task ShowPromptAsync(ISlidesDocument document, string slideId, int? caret = null) =>
        Prompt is { } prompts ? prompts(document, slideId, caret) : NotInThisBuildAsync("Prompts");

    public Task PreviewPromptAsync(ISlidesDocument document, string slideId, string cueId) =>
        PromptPreview is { } preview ? preview(document, slideId, cueId) : NotInThisBuildAsync("Prompts");

    public Task ReviewPromptAsync(ISlidesDocument document, string slideId, string cueId) =>
        PromptReview is { } review ? review(document, slideId, cueId) : NotInThisBuildAsync("Prompts");

    private Window? _importReport;

    /// <summary>Close the report this host opened, if one is open.</summary>
    internal void CloseImportReport()
    {
        // Cleared before Close so that the Closed handler, which compares against the field, sees
        // it already gone.
        var window = _importReport;
        _importReport = null;
        window?.Close();
    }

    public Task ShowImportReportAsync(ImportReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(report.Line))
            lines.Add(report.Line);
        lines.AddRange(report.DeckNotes.Select(Describe));
        lines.AddRange(report.Items.Select(Describe));

        // Only one import report is kept open; a new one replaces the last.
        CloseImportReport();
        return SlidesNote.ShowAsync(
            title: "Import details",
            body: lines.Count == 0 ? report.SourceFormat : string.Join(Environment.NewLine, lines),
            opened: window =>
            {
                _importReport = window;
                // Clears the field only if it still refers to this window, so a report closed late
                // does not erase a newer one.
                window.Closed += (_, _) => { if (ReferenceEquals(_importReport, window)) _importReport = null; };
            });
    }

    private static string Describe(FidelityItem item) =>
        item.Detail.Length == 0 ? item.Feature : $"{item.Feature} — {item.Detail}";

    public Task ShowKeynoteGuideAsync(string message) => SlidesNote.ShowAsync("Keynote", message);

    private static Task NotInThisBuildAsync(string what) =>
        SlidesNote.ShowAsync(what, $"{what} is not in this build of RALVALIA Slides yet.");
}
