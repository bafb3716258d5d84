using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using static RALVALIA.App.Platform.NativeWindow;

namespace RALVALIA.App.Shell;

/// <summary>
/// The system-wide shortcuts: registered with Windows (RegisterHotKey) only while a talk is
/// open, and handed to <see cref="GlobalKeyActions"/> when pressed. Recording a new shortcut
/// lifts the registrations, so the keys reach the recorder.
/// </summary>
internal sealed class GlobalHotkeys : IShortcutHost, IDisposable
{
    private const uint WmHotkey = 0x0312;
    /// <summary>
    /// Added to every registration, including the trial one, so holding a shortcut down does not
    /// repeat its action.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// A fixed id used only by IsFree, which frees it again at once.
    /// </summary>
    private const int ProbeId = 0x7F00;

    private readonly SettingsStore _settings;
    private readonly MainViewModel _viewModel;
    private readonly GlobalKeyActions _actions;
    private readonly nint _hwnd;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWindowSubclass stays alive while Windows still
    /// calls it.
    /// </summary>
    private readonly SubclassProc _proc;
    private readonly List<int> _registered = [];
    private bool _live, _recording;

    public GlobalHotkeys(Window window, SettingsStore settings, MainViewModel viewModel, GlobalKeyActions actions)
    {
        _settings = settings;
        _viewModel = viewModel;
        _actions = actions;
        _hwnd = NativeWindow.Handle(window);
        _proc = OnMessage;
        // 3 is this subclass's id; RemoveWindowSubclass in Dispose must pass the same id.
        SetWindowSubclass(_hwnd, _proc, 3, 0);
        viewModel.TalkStarted += OnTalkStarted;
        viewModel.TalkClosed += OnTalkClosed;
        settings.Changed += OnSettingsChanged;
        // Closing the window disposes, which lifts the registrations and removes the subclass.
        window.Closed += (_, _) => Dispose();
    }

    public GlobalShortcutsViewModel CreateViewModel() => new(
        () => _settings.Current.GlobalShortcuts,
        set => _settings.Update(s => s with { GlobalShortcuts = set }),
        IsFree,
        TypesCharacter,
        recording =>
        {
            _recording = recording;
            Sync();
        });

    public void Dispose()
    {
        _viewModel.TalkStarted -= OnTalkStarted;
        _viewModel.TalkClosed -= OnTalkClosed;
        _settings.Changed -= OnSettingsChanged;
        Unregister();
        RemoveWindowSubclass(_hwnd, _proc, 3);
        _actions.Dispose();
    }

    /// <summary>The character a key types without modifiers, for the recorder's key names.</summary>
    public static string CharacterOf(uint virtualKey) => Typed(virtualKey, 0) ?? "";

    private void OnTalkStarted(Core.Reading.ReadingSession session, Guid scriptId, string content)
    {
        _live = true;
        _actions.Reset();
        Sync();
    }

    private void OnTalkClosed()
    {
        _live = false;
        _actions.Reset();
        Sync();
    }

    private void OnSettingsChanged(AppSettings settings) => Sync();

    /// <summary>Registered exactly while a talk is open and nothing is being recorded.</summary>
    private void Sync()
    {
        // Everything is lifted first, so a changed or cleared shortcut never stays registered.
        Unregister();
        if (!_live || _recording) return;
        var set = _settings.Current.GlobalShortcuts;
        foreach (var action in GlobalShortcutSet.Available)
        {
            if (set[action] is not { } shortcut) continue;
            var id = GlobalShortcutSet.BindingId(action);
            // A failed registration is skipped and not recorded, so Unregister only frees ids this
            // window actually holds.
            if (RegisterHotKey(_hwnd, id, shortcut.Modifiers | ModNoRepeat, shortcut.VirtualKey)) _registered.Add(id);
        }
    }

    private void Unregister()
    {
        foreach (var id in _registered) UnregisterHotKey(_hwnd, id);
        _registered.Clear();
    }

    /// <summary>Free when no other app holds it: a trial registration succeeds.</summary>
    private bool IsFree(GlobalShortcut shortcut)
    {
        if (!RegisterHotKey(_hwnd, ProbeId, shortcut.Modifiers | ModNoRepeat, shortcut.VirtualKey)) return false;
        UnregisterHotKey(_hwnd, ProbeId);
        return true;
    }

    /// <summary>Whether the combination types a character on the current keyboard layout (AltGr keys do).</summary>
    private static bool TypesCharacter(GlobalShortcut shortcut) =>
        (shortcut.Modifiers & 0x8) == 0 && Typed(shortcut.VirtualKey, shortcut.Modifiers) is { } text && !char.IsControl(text[0]);

    private static string? Typed(uint virtualKey, uint modifiers)
    {
        // Only Alt, Ctrl and Shift go into the key state; for example, modifiers 0x3 mark both Alt
        // and Ctrl down, which gives AltGr characters on layouts that have them.
        var state = new byte[256];
        if ((modifiers & 0x1) != 0) state[0x12] = 0x80;
        if ((modifiers & 0x2) != 0) state[0x11] = 0x80;
        if ((modifiers & 0x4) != 0) state[0x10] = 0x80;
        var buffer = new StringBuilder(8);
        // Flag 4 leaves the keyboard's dead-key state untouched.
        var count = ToUnicodeEx(virtualKey, MapVirtualKey(virtualKey, 0), state, buffer, buffer.Capacity, 4, GetKeyboardLayout(0));
        // A dead key returns a negative count and no character returns zero; both give null.
        return count > 0 ? buffer.ToString(0, count) : null;
    }

    private nint OnMessage(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (message == WmHotkey)
        {
            var binding = (int)wParam;
            // The binding id from wParam is handled on the UI thread, and the message is answered
            // with 0 at once.
            UiDispatch.Run(() => _actions.Pressed(binding));
            return 0;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder buffer, int bufferSize, uint flags, nint layout);

    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);
}
