namespace RALVALIA.App.Shell;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALVALIA.Presentation.Status;

/// <summary>The process's notification-area icon, hosted by a hidden window of its own class.
/// It shows the current status icon and tooltip, re-adds itself when Explorer restarts, retries
/// on a timer while the shell is not ready, and raises events for its context menu and for
/// appearance changes. The window procedure posts its reactions instead of running them inline.</summary>
internal sealed partial class TrayIcon : IDisposable
{
    /// <summary>
    /// The delegate runs reactions later on the caller's loop; the window procedure never raises
    /// events inline.
    /// </summary>
    public TrayIcon(Action<Action> post) => _post = post;

    private const string ClassName = "RALVALIA.NotificationIconSink";

    private readonly Action<Action> _post;
    /// <summary>
    /// Zero means no window or no icon; Update and ShowMenu check the handle before using it.
    /// </summary>
    private nint _hwnd, _icon;
    private bool _hidden, _added, _menuShowing, _disposed;
    private int _retries;
    private uint _taskbarCreated;
    /// <summary>
    /// Kept while the icon is not added so the next add shows the latest tooltip.
    /// </summary>
    private string _tip = "";

    /// <summary>The icon's id within its window.</summary>
    private const uint IconId = 1;
    private const uint CallbackMessage = 0x8031; // WM_APP + 0x31
    /// <summary>The retry timer. It runs only while the icon is not added (the taskbar may not be
    /// ready, or Explorer restarted) and is stopped once the add succeeds, so nothing wakes every
    /// few seconds when there is nothing to do.</summary>
    private const nuint RetryTimerId = 1;
    private const uint RetryMilliseconds = 3000;
    /// <summary>Bounds the retries so a shell that never comes back doesn't keep the timer running.</summary>
    private const int RetryLimit = 20;

    /// <summary>The window class is installed once per process, with exactly one live window in
    /// it. A second RegisterClass fails with ERROR_CLASS_ALREADY_EXISTS; the shared class's proc
    /// follows the one live instance.</summary>
    private static TrayIcon? s_current;
    private const int ErrorClassAlreadyExists = 1410;

    /// <summary>
    /// Releases the shared class slot so a later instance can claim it; always returns false so a
    /// failing setup can return it directly.
    /// </summary>
    private bool Fail()
    {
        if (s_current == this) s_current = null;
        return false;
    }

    public event Action<int, int>? MenuRequested;

    /// <summary>Raised when system colors, settings, the display or the theme change, so the
    /// icon images can be re-read.</summary>
    public event Action? AppearanceChanged;

    /// <summary>
    /// Only true between a successful add and a delete, failed modify or Explorer restart.
    /// </summary>
    public bool IsAdded => _added;

    public nint Handle => _hwnd;

    /// <summary>Sets the icon and its tooltip. While the icon is not added they are kept and
    /// applied on the next add. A failed modify counts as removed and starts the retry timer.</summary>
    public void Update(nint icon, string tip)
    {
        _icon = icon;
        _tip = tip;
        if (!_added) return;

        var data = Data(0x86); // NIF_ICON | NIF_TIP | NIF_SHOWTIP
        if (!TrayIconNative.ShellNotifyIcon(1, ref data)) // NIM_MODIFY
            _added = false;
        // The timer is only started when a window exists, since SetTimer needs one to post
        // WM_TIMER to.
        if (!_added && _hwnd != 0)
            TrayIconNative.SetTimer(_hwnd, RetryTimerId, RetryMilliseconds, 0);
    }

    /// <summary>Hides or shows the icon through its state, so it keeps its place in the
    /// notification area instead of being removed and added again.</summary>
    public void SetHidden(bool hidden)
    {
        // Repeated calls with the same value send nothing to the shell.
        if (_hidden == hidden) return;
        _hidden = hidden;
        if (!_added) return;

        var data = Data(0x08); // NIF_STATE
        TrayIconNative.ShellNotifyIcon(1, ref data); // NIM_MODIFY
    }

    /// <summary>Shows the context menu at the given screen point and returns the chosen item, or
    /// null when nothing was chosen. Command ids are the item's index plus one. The menu opens
    /// downward in the upper half of the screen and upward in the lower half.</summary>
    public TrayItem? ShowMenu(IReadOnlyList<TrayItem> items, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A second request while a menu is open returns null instead of nesting another modal
        // loop.
        if (_menuShowing || _hwnd == 0) return null;
        _menuShowing = true;

        var menu = TrayIconNative.CreatePopupMenu();
        try
        {
            // Ids start at one because TrackPopupMenuEx returns zero when nothing is chosen.
            for (int i = 0; i < items.Count; i++) Append(menu, items[i], (uint)(i + 1));

            TrayIconNative.SetForegroundWindow(_hwnd); // or the menu won't close when the user clicks elsewhere
            // TPM_RETURNCMD | TPM_RIGHTBUTTON, plus TPM_BOTTOMALIGN in the lower half of the screen (SM_CYSCREEN)
            uint align = 0x0102u | (y < TrayIconNative.GetSystemMetrics(1) / 2 ? 0u : 0x0020u);
            // Blocks in a modal loop until the menu closes; the finally block then clears the
            // flag, even on an exception.
            int command = TrayIconNative.TrackPopupMenuEx(menu, align, x, y, _hwnd, 0);
            TrayIconNative.PostMessage(_hwnd, 0, 0, 0); // the documented companion: lets the next menu dismiss properly
            // Any id outside 1..Count, including zero, maps to null.
            return command is > 0 && command <= items.Count ? items[command - 1] : null;
        }
        finally
        {
            TrayIconNative.DestroyMenu(menu);
            _menuShowing = false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unhooked first so a process exit after Dispose never sends a delete for a destroyed
        // window.
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

        if (_hwnd != 0)
        {
            // The timer is stopped before the icon goes, or a late tick could add it back.
            TrayIconNative.KillTimer(_hwnd, RetryTimerId);
            Remove();                          // while the window still exists
            TrayIconNative.DestroyWindow(_hwnd);
            _hwnd = 0;
            // Unregistering only succeeds once the class has no windows, so it follows
            // DestroyWindow.
            TrayIconNative.UnregisterClass(ClassName, TrayIconNative.GetModuleHandle(null));
        }

        if (s_current == this) s_current = null;
    }

    private static void Append(nint menu, TrayItem item, nuint id)
    {
        switch (item.Kind)
        {
            case TrayItemKind.Separator:
                TrayIconNative.AppendMenu(menu, 0x0800, 0, null); // MF_SEPARATOR
                return;
            // Headers still get an id, but being disabled they can never be returned.
            case TrayItemKind.Header:
                TrayIconNative.AppendMenu(menu, 0x0003, id, item.Title); // MF_STRING | MF_GRAYED | MF_DISABLED
                return;
        }

        // MF_STRING, MF_GRAYED | MF_DISABLED when disabled, MF_CHECKED when checked
        uint flags = 0x0000u
            | (item.Enabled ? 0u : 0x0003u)
            | (item.Checked ? 0x0008u : 0u);
        // The tab makes the note a right-aligned second column.
        TrayIconNative.AppendMenu(menu, flags, id, item.Note is null ? item.Title : $"{item.Title}\t{item.Note}");
    }

    /// <summary>Adds the icon, or modifies it when the shell already has it, then opts into
    /// version-4 behavior. False when the shell is not ready yet.</summary>
    private bool TryAdd()
    {
        // The callback message is part of the add so clicks reach OnMessage from the first moment.
        var wanted = Data(0x8F); // NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_STATE | NIF_SHOWTIP
        // Adding fails when the shell already has this id, so a modify is tried before giving up.
        if (!TrayIconNative.ShellNotifyIcon(0, ref wanted) // NIM_ADD
            && !TrayIconNative.ShellNotifyIcon(1, ref wanted)) return false; // NIM_MODIFY

        // Version 4 changes the callback layout that OnMessage decodes: anchor in wParam, event in
        // the low word of lParam.
        wanted.Version = 4;
        TrayIconNative.ShellNotifyIcon(4, ref wanted); // NIM_SETVERSION
        _added = true;
        return true;
    }

    private void Remove()
    {
        if (!_added) return;
        var gone = Data(0);
        TrayIconNative.ShellNotifyIcon(2, ref gone); // NIM_DELETE
        _added = false;
    }

    /// <summary>Removes the icon when the process exits without Dispose, so it doesn't linger
    /// until the shell notices the dead window. Deleting again in a later Dispose does no harm.</summary>
    private void OnProcessExit(object? sender, EventArgs e)
    {
        if (!_added || _hwnd == 0) return;
        var gone = Data(0);
        TrayIconNative.ShellNotifyIcon(2, ref gone); // NIM_DELETE
    }

    private nint OnMessage(nint hwnd, uint message, nint wParam, nint lParam)
    {
        // Version-4 callbacks: the anchor point in wParam, the event in the low word of lParam.
        if (message == CallbackMessage)
        {
            // Cast through short so coordinates on monitors left of or above the primary stay
            // negative.
            short x = (short)(wParam & 0xFFFF), y = (short)((wParam >> 16) & 0xFFFF);
            uint shellEvent = (uint)(lParam & 0xFFFF);
            // WM_CONTEXTMENU, NIN_SELECT, NIN_KEYSELECT
            if (shellEvent is 0x007B or 0x0400 or 0x0401)
                _post(() => MenuRequested?.Invoke(x, y));
            return 0;
        }

        // The registered message id is zero until registration succeeds and must not match a real
        // message.
        if (_taskbarCreated != 0 && message == _taskbarCreated)
        {
            // Explorer restarted: the icon is gone with the old taskbar. Forget the added
            // state and add again, falling back to the retry timer.
            _added = false;
            _retries = 0;
            if (!TryAdd()) TrayIconNative.SetTimer(_hwnd, RetryTimerId, RetryMilliseconds, 0);
            return 0;
        }

        switch (message)
        {
            case 0x0113: // WM_TIMER
                if (wParam == (nint)RetryTimerId)
                {
                    // Stops on success or after 20 failed ticks, about 60 seconds at 3000 ms each.
                    if (TryAdd() || ++_retries >= RetryLimit) TrayIconNative.KillTimer(_hwnd, RetryTimerId);
                    return 0;
                }
                break;
            case 0x0015: // WM_SYSCOLORCHANGE
            case 0x001A: // WM_SETTINGCHANGE
            case 0x007E: // WM_DISPLAYCHANGE
            case 0x031A: // WM_THEMECHANGED
                // posted, never inline: the reaction swaps icons and reads the registry
                _post(() => AppearanceChanged?.Invoke());
                break;
        }

        return TrayIconNative.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>The window procedure of the shared class; it forwards to the live instance.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            // Messages for any other window of the class, or before s_current is set, fall through
            // to DefWindowProc.
            if (s_current is { _hwnd: var current } owner && current == hwnd)
                return owner.OnMessage(hwnd, message, wParam, lParam);
        }
        catch (Exception) { /* a proc that throws takes the message loop down with it */ }
        return TrayIconNative.DefWindowProc(hwnd, message, wParam, lParam);
    }
}
