using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using RALVALIA.Presentation;
using static RALVALIA.App.Platform.NativeWindow;

namespace RALVALIA.App.Platform;

/// <summary>
/// Keeps this process's top-level windows cloaked from the moment they are shown until they have
/// drawn (the <see cref="WindowRevealRule"/> protocol), so no window is ever seen half-built.
/// A window whose reveal is cancelled shows as Windows shows it.
/// </summary>
internal static class WindowReveal
{
    private const uint EventObjectShow = 0x8002, EventObjectHide = 0x8003, WinEventOutOfContext = 0;
    private const int ObjIdWindow = 0, DwmwaCloak = 13;
    private const uint GaRoot = 2, WmEraseBkgnd = 0x0014;

    private static readonly Dictionary<nint, RevealHold> Holds = new();
    private static readonly Dictionary<nint, WindowRevealRule> Rules = new();
    private static readonly HashSet<nint> Cancelled = new();
    private static readonly Dictionary<nint, (nint Brush, SubclassProc Proc)> Grounds = new();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The hook's delegate is kept in a static field so it stays alive while the hook stays
    /// installed.
    /// </summary>
    private static WinEventProc? _proc;
    private static nint _hook;
    private static DispatcherQueueTimer? _ticks;

    /// <summary>Raised with a window's handle once it is uncloaked.</summary>
    public static event Action<nint>? Revealed;

    public static void SetHold(nint hwnd, RevealHold hold)
    {
        Install();
        Holds[hwnd] = hold;
        if (Rules.TryGetValue(hwnd, out var rule))
        {
            rule.Hold = hold;
        }
    }

    /// <summary>The window holds itself out of sight and is never cloaked.</summary>
    public static void Cancel(nint hwnd)
    {
        Install();
        Cancelled.Add(hwnd);
    }

    /// <summary>The colour (0xRRGGBB) Windows paints the window with before its content draws.</summary>
    public static void SetGround(nint hwnd, uint rgb)
    {
        Install();
        // A GDI COLORREF is 0x00BBGGRR, so red and blue swap places: 0x112233 becomes 0x332211.
        var brush = CreateSolidBrush((rgb & 0xFF) << 16 | rgb & 0xFF00 | rgb >> 16 & 0xFF);
        // A replaced ground has its subclass removed and its brush deleted first, so each window
        // holds one brush.
        if (Grounds.Remove(hwnd, out var old))
        {
            RemoveWindowSubclass(hwnd, old.Proc, 2);
            DeleteObject(old.Brush);
        }
        SubclassProc proc = (h, message, wParam, lParam, id, data) =>
        {
            if (message == WmEraseBkgnd && GetClientRect(h, out var rect))
            {
                FillRect(wParam, ref rect, brush);
                // Returning nonzero tells Windows the background is already erased, so no default
                // fill shows before the content draws.
                return 1;
            }
            return DefSubclassProc(h, message, wParam, lParam);
        };
        Grounds[hwnd] = (brush, proc);
        SetWindowSubclass(hwnd, proc, 2, 0);
    }

    public static void Uninstall()
    {
        if (_hook != 0)
        {
            UnhookWinEvent(_hook);
            _hook = 0;
        }
        _ticks?.Stop();
        foreach (var (hwnd, ground) in Grounds)
        {
            RemoveWindowSubclass(hwnd, ground.Proc, 2);
            DeleteObject(ground.Brush);
        }
        Grounds.Clear();
    }

    private static void Install()
    {
        if (_hook != 0)
        {
            return;
        }
        _proc = OnWinEvent;
        // The event range covers exactly show and hide, for this process's windows only.
        // Out-of-context callbacks arrive on the thread that set the hook.
        _hook = SetWinEventHook(EventObjectShow, EventObjectHide, 0, _proc, (uint)Environment.ProcessId, 0, WinEventOutOfContext);
        // Needs a dispatcher queue on the calling thread, so the first SetHold, Cancel or
        // SetGround must run on a UI thread.
        _ticks = DispatcherQueue.GetForCurrentThread().CreateTimer();
        // About one frame at 60 Hz.
        _ticks.Interval = TimeSpan.FromMilliseconds(16);
        _ticks.Tick += (_, _) => UiDispatch.Run(OnTick);
    }

    private static double Now => Clock.Elapsed.TotalSeconds;

    private static void OnWinEvent(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only the window object of a top-level window counts. Show and hide events from child
        // windows and from other objects are ignored.
        if (idObject != ObjIdWindow || idChild != 0 || hwnd == 0 || GetAncestor(hwnd, GaRoot) != hwnd)
        {
            return;
        }
        // A window with no hold set uses Full.
        var hold = Holds.GetValueOrDefault(hwnd, RevealHold.Full);
        if (Cancelled.Contains(hwnd))
        {
            if (eventType == EventObjectShow)
            {
                // A cancelled window is never cloaked, but Revealed still fires when it shows, so
                // listeners see every window.
                Revealed?.Invoke(hwnd);
            }
            return;
        }
        if (!Rules.TryGetValue(hwnd, out var rule))
        {
            Rules[hwnd] = rule = new WindowRevealRule { Hold = hold };
        }
        if (eventType == EventObjectShow)
        {
            // A window is cloaked only when it shows from Hidden. A show at a later stage leaves
            // its cloak as it stands.
            if (rule.Stage == RevealStage.Hidden)
            {
                Cloak(hwnd, true);
            }
            Apply(hwnd, rule, rule.OnShown(Now));
            // Started on every show. OnTick stops it once no rule is waiting.
            _ticks?.Start();
        }
        else
        {
            Apply(hwnd, rule, rule.OnHidden());
        }
    }

    private static void OnTick()
    {
        var waiting = false;
        // Iterated over a copy because the loop removes entries for destroyed windows.
        foreach (var (hwnd, rule) in Rules.ToArray())
        {
            if (!IsWindow(hwnd))
            {
                Rules.Remove(hwnd);
                Holds.Remove(hwnd);
                Cancelled.Remove(hwnd);
                continue;
            }
            Apply(hwnd, rule, rule.OnTick(Now));
            Apply(hwnd, rule, rule.OnClock(Now));
            waiting |= rule.Stage is RevealStage.WaitingForFrame or RevealStage.WaitingForCommit;
        }
        if (!waiting)
        {
            _ticks?.Stop();
        }
    }

    private static void Apply(nint hwnd, WindowRevealRule rule, RevealStep step)
    {
        switch (step)
        {
            case RevealStep.RequestCommit:
                // DwmFlush returns once the compositor has committed the frame.
                DwmFlush();
                // The commit is reported in the same call. The UI thread waits in DwmFlush until
                // the compositor is done.
                Apply(hwnd, rule, rule.OnCommitted());
                break;
            case RevealStep.Uncloak:
                Cloak(hwnd, false);
                Revealed?.Invoke(hwnd);
                break;
            case RevealStep.Cloak:
                Cloak(hwnd, true);
                break;
        }
    }

    private static void Cloak(nint hwnd, bool cloaked)
    {
        int value = cloaked ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DwmwaCloak, ref value, sizeof(int));
    }

    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern int FillRect(nint hdc, ref Rect rect, nint brush);

    [DllImport("gdi32.dll")]
    private static extern nint CreateSolidBrush(uint colorRef);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint handle);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmFlush();
}
