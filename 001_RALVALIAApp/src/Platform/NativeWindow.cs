using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace RALVALIA.App.Platform;

/// <summary>
/// The Win32 side of a WinUI window: its handle and scale, capture exclusion, the frameless panel
/// frame, and the session-end messages.
/// </summary>
internal static class NativeWindow
{
    private const uint WdaNone = 0x0, WdaExcludeFromCapture = 0x11;
    private const uint WmQueryEndSession = 0x0011, WmEndSession = 0x0016;
    private const uint MonitorDefaultToNearest = 2;
    private const int DwmwaWindowCornerPreference = 33, DwmwaBorderColor = 34;
    private const int DwmwcpDoNotRound = 1;
    private const uint DwmwaColorNone = 0xFFFFFFFE;

    /// <summary>Subclass procedures stay referenced for as long as their window lives.</summary>
    private static readonly Dictionary<nint, SubclassProc> Subclasses = new();

    public static nint Handle(Window window) => WindowNative.GetWindowHandle(window);

    /// <summary>Physical pixels per view pixel for the monitor the window is on.</summary>
    public static double Scale(Window window) => GetDpiForWindow(Handle(window)) / 96d;

    /// <summary>The scale of the monitor nearest to the given physical rectangle.</summary>
    public static double ScaleAt(int x, int y, int width, int height)
    {
        var rect = new Rect { Left = x, Top = y, Right = x + width, Bottom = y + height };
        var monitor = MonitorFromRect(ref rect, MonitorDefaultToNearest);
        return GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96d : 0d;
    }

    /// <summary>Visible and not minimised.</summary>
    public static bool IsShown(Window window)
    {
        var hwnd = Handle(window);
        return IsWindowVisible(hwnd) && !IsIconic(hwnd);
    }

    public static void SetHiddenFromCapture(Window window, bool hidden) => SetHiddenFromCapture(Handle(window), hidden);

    public static void SetHiddenFromCapture(nint hwnd, bool hidden) =>
        SetWindowDisplayAffinity(hwnd, hidden ? WdaExcludeFromCapture : WdaNone);

    public static bool IsHiddenFromCapture(nint hwnd) =>
        hwnd != 0 && GetWindowDisplayAffinity(hwnd, out var affinity) && affinity == WdaExcludeFromCapture;

    /// <summary>Square corners and no border line, for windows without a title bar.</summary>
    public static void UsePanelFrame(Window window)
    {
        var hwnd = Handle(window);
        int corner = DwmwcpDoNotRound;
        DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref corner, sizeof(int));
        uint border = DwmwaColorNone;
        DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref border, sizeof(uint));
    }

    /// <summary>Asks Windows to hold a logoff or shutdown, showing the reason; true when it took it.</summary>
    public static bool BlockShutdown(nint hwnd, string reason) => ShutdownBlockReasonCreate(hwnd, reason);

    public static void UnblockShutdown(nint hwnd) => ShutdownBlockReasonDestroy(hwnd);

    /// <summary>
    /// On WM_QUERYENDSESSION the session may end only when <paramref name="requestStop"/> returns
    /// true; on WM_ENDSESSION that ends the session, <paramref name="onEnding"/> runs.
    /// </summary>
    public static void OnSessionEnding(Window window, Action onEnding, Func<bool> requestStop)
    {
        var hwnd = Handle(window);
        SubclassProc proc = (h, message, wParam, lParam, id, data) =>
        {
            if (message == WmQueryEndSession)
            {
                return requestStop() ? 1 : 0;
            }
            if (message == WmEndSession && wParam != 0)
            {
                onEnding();
            }
            return DefSubclassProc(h, message, wParam, lParam);
        };
        Subclasses[hwnd] = proc;
        SetWindowSubclass(hwnd, proc, 1, 0);
        window.Closed += (_, _) =>
        {
            RemoveWindowSubclass(hwnd, proc, 1);
            Subclasses.Remove(hwnd);
        };
    }

    internal delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref Rect rect, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref uint value, int size);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShutdownBlockReasonCreate(nint hwnd, string reason);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShutdownBlockReasonDestroy(nint hwnd);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    internal static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);
}
