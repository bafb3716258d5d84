using System.Collections.Generic;
using System.Linq;
using RALVALIA.Engine.Win32;

namespace RALVALIA.Core.Settings;

/// <summary>
/// The checks behind a recorded global shortcut: the combinations RALVALIA's own
/// menu already uses and the standard sequences Windows itself owns.
/// </summary>
public static class GlobalShortcutRules
{
    /// <summary>The combinations RALVALIA's own menu uses.</summary>
    public static IReadOnlyList<(uint VirtualKey, uint Modifier)> RalvaliaKeys { get; } =
        [
            // Ctrl+O, Ctrl+Enter, Ctrl+, , Ctrl+= and Ctrl+numpad +, Ctrl+- and Ctrl+numpad -
            (Vk.O, Mod.Control), (Vk.Return, Mod.Control),
            (Vk.OemComma, Mod.Control),
            (Vk.OemPlus, Mod.Control),
            (ShortcutKeys.Add, Mod.Control),
            (Vk.OemMinus, Mod.Control),
            (ShortcutKeys.Subtract, Mod.Control),
            // Alt+Enter
            (Vk.Return, Mod.Alt),
        ];

    /// <summary>Whether the combination is one Windows owns outright.</summary>
    public static bool IsWindowsKey(uint virtualKey, uint modifiers)
    {
        // Any combination holding the Windows key is refused, whatever the key.
        if ((modifiers & Mod.Win) != 0) return true;
        bool control = (modifiers & Mod.Control) != 0;
        bool alt = (modifiers & Mod.Alt) != 0;
        bool shift = (modifiers & Mod.Shift) != 0;
        // For example Ctrl+Alt+Delete, Ctrl+Shift+Esc, Alt+Tab and Alt+F4 are refused; the checks
        // are "at least these modifiers", so Ctrl+Alt+Shift+Delete is refused too.
        return (control && alt && virtualKey == Vk.Delete)
            || (control && shift && virtualKey == Vk.Escape)
            || (alt && virtualKey == Vk.Tab)
            || (alt && virtualKey == Vk.F4);
    }

    /// <summary>
    /// Why <paramref name="shortcut"/> cannot be kept exactly as recorded, or
    /// <see cref="GlobalShortcutClashKind.None"/>.
    /// </summary>
    public static GlobalShortcutClashKind Refusal(GlobalShortcut shortcut,
        System.Func<GlobalShortcut, bool> typesCharacter)
    {
        // Only the modifier bits in Mod.All count, so RalvaliaKeys and the Windows checks compare the
        // same form.
        var modifiers = shortcut.Modifiers & Mod.All;
        // The menu check needs an exact modifier match, so Ctrl+Shift+O is not taken as Ctrl+O.
        if (RalvaliaKeys.Any(key => key.VirtualKey == shortcut.VirtualKey
            && key.Modifier == modifiers))
            return GlobalShortcutClashKind.RalvaliaMenu;
        if (IsWindowsKey(shortcut.VirtualKey, modifiers))
            return GlobalShortcutClashKind.StandardWindows;
        // The typed-character check runs last, so a combination both in the menu and typing a
        // character is reported as RalvaliaMenu.
        return typesCharacter(shortcut)
            ? GlobalShortcutClashKind.TypesCharacter
            : GlobalShortcutClashKind.None;
    }
}
