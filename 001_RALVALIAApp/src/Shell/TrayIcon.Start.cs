namespace RALVALIA.App.Shell;

internal sealed partial class TrayIcon
{
    /// <summary>Creates the hidden window that receives the icon's messages and adds the icon with
    /// the given image and tooltip; while the shell is not ready, the retry timer keeps trying.
    /// False when the window could not be made.</summary>
    public unsafe bool Start(nint icon, string tip)
    {
        if (_disposed || _hwnd != 0 || s_current is not null) return false;
        s_current = this;
        _icon = icon;
        _tip = tip;

        var instance = TrayIconNative.GetModuleHandle(null);
        var windowClass = new WindowClassEx
        {
            Size = (uint)sizeof(WindowClassEx),
            WindowProc = &WindowProc,
            Instance = instance,
            ClassName = ClassName,
        };
        if (TrayIconNative.RegisterClassEx(ref windowClass) == 0
            && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != ErrorClassAlreadyExists)
            return Fail();

        // A hidden top-level window, not a message-only one: only top-level windows receive the
        // TaskbarCreated broadcast after Explorer restarts.
        _hwnd = TrayIconNative.CreateWindowEx(0, ClassName, ClassName, 0, 0, 0, 0, 0, 0, 0, instance, 0);
        if (_hwnd == 0) return Fail();

        _taskbarCreated = TrayIconNative.RegisterWindowMessage("TaskbarCreated");
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        if (!TryAdd()) TrayIconNative.SetTimer(_hwnd, RetryTimerId, RetryMilliseconds, 0);
        return true;
    }

    /// <summary>The icon's shell record with the given NIF_* flags.</summary>
    private NotifyIconData Data(uint flags) => new()
    {
        Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NotifyIconData>(),
        Window = _hwnd,
        Id = IconId,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = _icon,
        Tip = _tip,
        // NIS_HIDDEN in both the state and its mask.
        State = _hidden ? 1u : 0u,
        StateMask = 1u,
        Info = "",
        InfoTitle = "",
    };
}
