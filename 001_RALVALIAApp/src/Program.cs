/*
 * Decides at startup whether this process runs the app. A lone camera-removal argument removes the
 * virtual camera and exits. A relaunch argument first waits for the named process to end. A later
 * process under the same instance key hands its activation to the first one and exits, and only
 * the first process starts WinUI.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides.Host;
using RALVALIA.Infrastructure.Slides.VirtualCamera;
using RALVALIA.Infrastructure.Updates;

namespace RALVALIA.App;

public static class Program
{
    /// <summary>Removes the virtual camera and exits instead of starting the application.</summary>
    public const string RemoveCameraArgument = "--remove-ralvalia-camera";

    /// <summary>Waits for the given predecessor process to end before starting.</summary>
    public const string RelaunchAfterArgument = "--relaunch-after";

    /// <summary>Normal operation uses one shared instance key; an update test with its own data
    /// folder gets a separate instance.</summary>
    private static string InstanceKey => UpdateChannel.InternalDataFolder is { } folder
        ? "RALVALIA-UPDATE-TEST-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder)))
        : "RALVALIA";

    [STAThread]
    private static void Main()
    {
        // The list pattern needs exactly one argument after the executable path, so any extra
        // argument skips the removal.
        if (Environment.GetCommandLineArgs() is [_, RemoveCameraArgument])
        {
            using WindowsVirtualCamera camera = new();
            // A true result from the removal gives exit code 0, and anything else gives 1.
            Environment.ExitCode = camera.RemoveAsync().GetAwaiter().GetResult() ? 0 : 1;
            return;
        }

        // If the process being waited for has not ended, or its id cannot be read, this process
        // returns without starting.
        if (Environment.GetCommandLineArgs() is [_, RelaunchAfterArgument, var predecessorProcessId] &&
            !OldInstanceEnded(predecessorProcessId))
            return;
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var activationArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
        // When SmartSlidesUiHarness.DataFolder is set, a fixed key of its own replaces
        // InstanceKey.
        string instanceKey = SmartSlidesUiHarness.DataFolder is null ? InstanceKey : "RALVALIA-CX-SMART-UI";
        var main = AppInstance.FindOrRegisterForKey(instanceKey);

        if (!main.IsCurrent)
        {
            // The redirect runs on a thread-pool thread and is waited on, so this process exits
            // only after the activation has been handed over.
            Task.Run(() => main.RedirectActivationToAsync(activationArgs).AsTask()).Wait();
            return;
        }

        try
        {
            Application.Start(p =>
            {
                SynchronizationContext.SetSynchronizationContext(
                    new GuardedSynchronizationContext(
                        new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()),
                        exception => CrashMarker.Write(exception.Message, exception)));
                _ = new App();
            });
        }
        finally
        {
            WindowReveal.Uninstall();
        }
    }

    /// <summary>A relaunch must not start the instance it is replacing while that same process is
    /// still resolving the instance-key race.</summary>
    private static bool OldInstanceEnded(string processId)
    {
        // NumberStyles.None accepts digits only, so "-5" or " 12" fails to parse and counts as not
        // ended.
        if (!int.TryParse(processId, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
            return false;
        try
        {
            using Process process = Process.GetProcessById(id);
            // Waits at most 60000 ms, and a process that is still running after that yields false.
            return process.WaitForExit(60000);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws this when no process has that id, which counts as ended.
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }
}
