/*
 * Subclasses the home window to watch session-change and power-broadcast messages, and hands each
 * one to the talk guards or the battery responder through the UI dispatcher. The constructor
 * subclasses the window, registers for this session's notifications and starts the battery
 * responder. Dispose runs when the window closes: it undoes the registration and the subclass once
 * and disposes the guards.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using RALVALIA.Core.Readiness;
using RALVALIA.Presentation;
using static RALVALIA.App.Platform.NativeWindow;

namespace RALVALIA.App.Platform;

/// <summary>
/// Hands the session's lock, disconnect, sleep and wake, and the power source's changes, from the
/// home window's messages to the talk guards and the low-battery responder.
/// </summary>
internal sealed class SessionNotifications : IDisposable
{
    private const uint WmWtsSessionChange = 0x02B1, WmPowerBroadcast = 0x0218;
    private const nint PbtApmSuspend = 0x4, PbtApmResumeAutomatic = 0x12, PbtApmPowerStatusChange = 0xA;

    private readonly nint _hwnd;
    private readonly TalkGuards _guards;
    private readonly BatteryLowResponder _battery;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays alive as long as the subclass.
    /// </summary>
    private readonly SubclassProc _proc;
    private bool _disposed;

    public SessionNotifications(Window window, TalkGuards guards, BatteryLowResponder battery)
    {
        _hwnd = NativeWindow.Handle(window);
        _guards = guards;
        _battery = battery;
        _proc = OnMessage;
        // Subclass id 4 keeps this apart from the id 1 subclass that NativeWindow.OnSessionEnding
        // installs.
        SetWindowSubclass(_hwnd, _proc, 4, 0);
        WTSRegisterSessionNotification(_hwnd, 0);
        battery.Start();
        window.Closed += (_, _) => Dispose();
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        _disposed = true;
        WTSUnRegisterSessionNotification(_hwnd);
        RemoveWindowSubclass(_hwnd, _proc, 4);
        _guards.Dispose();
    }

    private nint OnMessage(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (message == WmWtsSessionChange)
        {
            // wParam carries the session-change reason code, passed on as it is.
            UiDispatch.Run(() => _guards.OnWtsSessionChange((uint)wParam));
        }
        else if (message == WmPowerBroadcast)
        {
            switch (wParam)
            {
                case PbtApmSuspend:
                    UiDispatch.Run(_guards.OnSuspend);
                    break;
                case PbtApmResumeAutomatic:
                    UiDispatch.Run(_guards.OnResumeAutomatic);
                    break;
                case PbtApmPowerStatusChange:
                    UiDispatch.Run(_battery.PowerChanged);
                    break;
            }
        }
        // Every message, handled or not, still goes on to the next procedure.
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, uint flags);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);
}
