using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using RALVALIA.App.FirstRun;
using RALVALIA.App.Platform;
using RALVALIA.App.Shell;
using RALVALIA.App.Slides.Host;
using RALVALIA.Core.Diagnostics;
using RALVALIA.Infrastructure.Updates;
using RALVALIA.Presentation;
using Windows.ApplicationModel.Activation;

namespace RALVALIA.App;

/// <summary>
/// The application root object.
/// </summary>
public partial class App : global::Microsoft.UI.Xaml.Application
{
    private IHost? _host;
    private static FirstRunWindow? _firstRun;
    private static Func<bool>? _crashReportsOptIn;
    private static Action? _closeMainWindow;

    /// <returns>
    /// False when there is no main window to close or the new process could
    /// not be started, in which case the caller keeps the running process.
    /// </returns>
    internal static bool RestartViaNormalQuit()
    {
        // No launch to restart is no launch working: there is nothing to end
        // and nothing to come back after.
        var close = _closeMainWindow;
        var executable = Environment.ProcessPath;
        if (close is null || executable is null)
        {
            return false;
        }
        try
        {
            // The new process gets this process's id after "--relaunch-after", so it can tell
            // which launch it follows.
            var request = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                ArgumentList = { "--relaunch-after", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            };
            // Process.Start returns null when no new process was started, so this launch must keep
            // running.
            using var process = Process.Start(request);
            if (process is null)
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                         or InvalidOperationException
                                         or IOException)
        {
            return false;
        }
        // The main window closes only after the new process has started, so a failed start never
        // leaves the user with no running app.
        close();
        return true;
    }
    /// <summary>
    /// Where this version's data lives: the slides harness's folder or the
    /// internal channel's folder when either is set, and the per-user folder
    /// otherwise.
    /// </summary>
    internal static readonly string DataFolder = SmartSlidesUiHarness.DataFolder
        ?? UpdateChannel.InternalDataFolder
        ?? ResolveDataFolder();

    /// <summary>
    /// Joins the per-user application data folder.
    /// </summary>
    private static string ResolveDataFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVALIA");

    /// <summary>
    /// The app's single notification icon; null until the tray exists.
    /// </summary>
    internal static TrayStatusHost? Tray { get; private set; }

    /// <summary>
    /// Null until CrashReports is set; a crash is handed to it only after the
    /// user's opt-in.
    /// </summary>
    internal static CrashReports? CrashReports { get; private set; }

    /// <summary>
    /// Hands a crash to the crash reports when the user has opted in, and does
    /// nothing otherwise.
    /// </summary>
    internal static void NoteCrash(string message, Exception exception)
    {
        // A missing opt-in check counts as no consent, so nothing is reported until the check is
        // set and returns true.
        if (_crashReportsOptIn?.Invoke() != true)
        {
            return;
        }
        // Even with consent, nothing is recorded while CrashReports is still null.
        CrashReports?.OnCrash(message, exception);
    }
    internal static bool? SaveReadingLogsAtLaunch { get; private set; }

    public App()
    {
        // Ahead of every line that can fail, so a crash during startup is
        // still recorded.
        UnhandledException += OnUnhandledException;
        InitializeComponent();
    }

    private static void Handle(
        MainWindow window,
        WindowHub hub,
        LicenseViewModel license,
        AppActivationArguments activation)
    {
        // An account link arrives as a protocol launch: the Account section opens and its URI goes
        // to the license model.
        if (activation.Kind == ExtendedActivationKind.Protocol
            && activation.Data is IProtocolActivatedEventArgs protocol)
        {
            hub.Open(SettingsSection.License);
            // The returned task is not awaited, so activation goes on while the link completes.
            license.CompleteDirectAsync(protocol.Uri.OriginalString);
        }
        // While the first-run window exists, it takes focus instead of the main window.
        if (_firstRun is { } question)
        {
            question.Activate();
        }
        else
        {
            window.Activate();
        }
    }

    /// <summary>
    /// An exception the framework did not see coming. Without this the process
    /// ends with nothing recorded and nothing offered.
    /// </summary>
    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // The tray may still be null here when the crash happens before the tray exists.
        CrashPath.Run(Tray, e.Message, e.Exception, CrashMarker.Write, NoteCrash);
        // Deliberately not marked handled: an exception the application cannot
        // explain still ends the process.
    }
}
