/*
 * Declares the Win32 entry points and struct layouts behind the notification-area icon. TrayIcon
 * registers a window class with WindowClassEx, creates its hidden window and hands a
 * NotifyIconData record to Shell_NotifyIconW. Beside these are the popup-menu, timer and window
 * calls, and the bitmap and icon calls that build and free icon images. IsHighContrast,
 * IsRemoteSession and IconSide read system settings for choosing those images.
 */
using System.Runtime.InteropServices;

namespace RALVALIA.App.Shell;

/// <summary>The Win32 calls behind the notification-area icon and its images.</summary>
internal static unsafe partial class TrayIconNative
{
    /// <summary>The small-icon edge in device pixels (SM_CXSMICON).</summary>
    public static int IconSide() => GetSystemMetrics(49);

    /// <summary>Whether high contrast is on (SPI_GETHIGHCONTRAST, HCF_HIGHCONTRASTON).</summary>
    public static bool IsHighContrast()
    {
        // SPI_GETHIGHCONTRAST requires cbSize to be filled in before the call, and the same size
        // is passed as the size parameter.
        var contrast = new HighContrast { Size = (uint)sizeof(HighContrast) };
        // A failed call counts as high contrast off, whatever Flags holds.
        return SystemParametersInfo(0x0042, contrast.Size, ref contrast, 0) && (contrast.Flags & 1) != 0;
    }

    /// <summary>Whether this session is a remote desktop session (SM_REMOTESESSION).</summary>
    public static bool IsRemoteSession() => GetSystemMetrics(0x1000) != 0;

    /// <summary>
    /// Mirrors HIGHCONTRASTW; the scheme name is a pointer, so nint keeps the struct 12 bytes on
    /// 32-bit and 16 on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HighContrast
    {
        public uint Size;
        public uint Flags;
        public nint DefaultScheme;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyMenu(nint menu);

    /// <summary>
    /// The item text is nullable because a separator entry carries no string.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AppendMenu(nint menu, uint flags, nuint id, string? item);

    /// <summary>
    /// With TPM_RETURNCMD the int result is the chosen command id, or zero when the menu is
    /// dismissed.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint parameters);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// A null timer procedure makes Windows post WM_TIMER to hwnd; Start uses this to retry adding
    /// the icon.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nuint SetTimer(nint hwnd, nuint id, uint elapse, nint timerProc);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool KillTimer(nint hwnd, nuint id);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyWindow(nint hwnd);

    /// <summary>
    /// SetLastError lets Start read ERROR_CLASS_ALREADY_EXISTS through Marshal.GetLastWin32Error
    /// and treat a registered class as success.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW", SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WindowClassEx windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "UnregisterClassW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterClass(string className, nint instance);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW", SetLastError = true)]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    /// <summary>
    /// Every process gets the same id for the same string, which is how the "TaskbarCreated"
    /// broadcast is recognised.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
    public static extern uint RegisterWindowMessage(string message);

    /// <summary>
    /// A null module name returns the running executable's handle, used as the window class
    /// instance.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    public static extern nint GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern uint GetSysColor(int index);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    public static extern nint CreateIconIndirect(ref IconInfo info);

    /// <summary>
    /// The out bits pointer addresses the section's pixel memory, which is written directly.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    public static extern nint CreateBitmap(int width, int height, uint planes, uint bitCount, void* bits);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint handle);

    /// <summary>
    /// Private because it is bound to HighContrast; IsHighContrast is its only caller here.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, ref HighContrast value, uint winIni);
}

/// <summary>NOTIFYICONDATAW.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NotifyIconData
{
    /// <summary>
    /// Must hold Marshal.SizeOf, not sizeof: the inline strings make the marshalled layout differ
    /// from the managed one.
    /// </summary>
    public uint Size;
    public nint Window;
    public uint Id;
    public uint Flags;
    public uint CallbackMessage;
    public nint Icon;
    /// <summary>
    /// Marshalled as an inline buffer of 128 UTF-16 characters, so at most 127 characters plus the
    /// terminator fit.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Tip;
    /// <summary>
    /// Only bits set in StateMask are applied; Data always sets the NIS_HIDDEN mask bit.
    /// </summary>
    public uint State;
    public uint StateMask;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Info;
    public uint Version;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string InfoTitle;
    public uint InfoFlags;
    /// <summary>
    /// Left empty by Data, so the shell identifies the icon by Window and Id.
    /// </summary>
    public Guid Item;
    public nint BalloonIcon;
}

/// <summary>WNDCLASSEXW.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal unsafe struct WindowClassEx
{
    public uint Size;
    public uint Style;
    /// <summary>
    /// A raw unmanaged function pointer, so no delegate has to be kept alive for the window's
    /// lifetime.
    /// </summary>
    public delegate* unmanaged[Stdcall]<nint, uint, nint, nint, nint> WindowProc;
    public int ClassExtra;
    public int WindowExtra;
    public nint Instance;
    public nint Icon;
    public nint Cursor;
    public nint Background;
    /// <summary>
    /// Both strings are marshalled as pointers to Unicode text because of CharSet.Unicode.
    /// </summary>
    public string? MenuName;
    public string ClassName;
    public nint SmallIcon;
}

/// <summary>ICONINFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IconInfo
{
    /// <summary>
    /// Nonzero makes an icon; zero makes a cursor that uses the hotspot fields.
    /// </summary>
    public int IsIcon;
    public uint HotspotX;
    public uint HotspotY;
    /// <summary>
    /// CreateIconIndirect copies both bitmaps, so the caller still owns these handles and frees
    /// them with DeleteObject.
    /// </summary>
    public nint MaskBitmap;
    public nint ColorBitmap;
}

/// <summary>BITMAPINFOHEADER.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BitmapInfoHeader
{
    public uint Size;
    public int Width;
    /// <summary>
    /// Positive height means bottom-up rows; negative means top-down.
    /// </summary>
    public int Height;
    public ushort Planes;
    public ushort BitCount;
    public uint Compression;
    public uint SizeImage;
    public int XPelsPerMeter;
    public int YPelsPerMeter;
    public uint ClrUsed;
    public uint ClrImportant;
}
