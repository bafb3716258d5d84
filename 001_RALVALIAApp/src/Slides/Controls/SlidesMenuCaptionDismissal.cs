using System.Runtime.InteropServices;

namespace RALVALIA.App.Slides.Controls;

/// <summary>
/// Closes a toolbar menu when its window's title bar or frame is pressed: those presses never
/// reach XAML, so the window is subclassed for as long as the menu is open.
/// </summary>
internal sealed partial class SlidesMenuCaptionDismissal : IDisposable
{
    private const uint WmNcLButtonDown = 0x00A1, WmNcRButtonDown = 0x00A4, WmNcMButtonDown = 0x00A7;
    private static nuint s_nextId;

    private readonly nint _window;
    private readonly nuint _id = ++s_nextId;
    private readonly SubclassProc _proc;
    private readonly Action _dismiss;
    private bool _attached;

    public SlidesMenuCaptionDismissal(nint window, Action dismiss)
    {
        _window = window;
        _dismiss = dismiss;
        _proc = OnMessage; // kept in a field so the delegate outlives the subclass
        _attached = SetWindowSubclass(window, _proc, _id, 0);
    }

    private nint OnMessage(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (message is WmNcLButtonDown or WmNcRButtonDown or WmNcMButtonDown)
            _dismiss();
        return DefSubclassProc(window, message, wParam, lParam);
    }

    public void Dispose()
    {
        if (!_attached) return;
        _attached = false;
        RemoveWindowSubclass(_window, _proc, _id);
    }

    private delegate nint SubclassProc(nint window, uint message, nint wParam, nint lParam, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(nint window, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveWindowSubclass(nint window, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint window, uint message, nint wParam, nint lParam);
}
