/*
 * Turns a WinUI key event into a PresentKeyPress. Modifier state is read from the current thread.
 * Digit keys map straight to PresentKey.Number with their digit, and named keys go through a fixed
 * table. Keys that come out as None, Period or Help are paired with the character the active
 * keyboard layout would type. PresentKeyboard.Resolve then decides the final key from that pair.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Presentation.Slides;
using VirtualKey = Windows.System.VirtualKey;

namespace RALVALIA.App.Slides.Present;

/// <summary>
/// Перевод виртуальной клавиши платформы в клавишу наборщика. Единственная
/// платформенная сторона правил горячих клавиш: сами правила — тестовый
/// контракт в <see cref="PresentKeyboard"/>.
/// </summary>
internal static partial class PresentKeyMap
{
    private const VirtualKey OemPeriod = (VirtualKey)0xBE;
    private const VirtualKey OemSlash = (VirtualKey)0xBF;
    private const int VkShift = 0x10;
    private const uint DoNotChangeKeyboardState = 0x4;

    [LibraryImport("user32.dll", EntryPoint = "ToUnicodeEx")]
    private static unsafe partial int ToUnicodeEx(
        uint virtualKey,
        uint scanCode,
        byte* keyState,
        char* buffer,
        int bufferLength,
        uint flags,
        nint layout);

    [LibraryImport("user32.dll")]
    private static partial nint GetKeyboardLayout(uint threadId);

    public static PresentKeyPress From(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Modifiers come from the thread's keyboard state at the moment the handler runs, not from
        // the event arguments.
        var shift = Down(VirtualKey.Shift);
        var alt = Down(VirtualKey.Menu);
        var control = Down(VirtualKey.Control);
        // WasKeyDown is true for auto-repeat presses, so a held key is reported as repeating.
        var repeat = e.KeyStatus.WasKeyDown;
        var virtualKey = e.Key;
        // Top-row digits count as numbers only without Shift. With Shift they fall through the
        // table to None and then to the typed-character check. For example, Number7 gives '0' + 7
        // = '7'.
        if (virtualKey is >= VirtualKey.Number0 and <= VirtualKey.Number9 && !shift)
        {
            var digit = (char)('0' + (virtualKey - VirtualKey.Number0));
            return new PresentKeyPress(PresentKey.Number, shift, alt, control, repeat, digit);
        }
        // Numeric pad digits count as numbers with or without Shift.
        if (virtualKey is >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9)
        {
            var digit = (char)('0' + (virtualKey - VirtualKey.NumberPad0));
            return new PresentKeyPress(PresentKey.Number, shift, alt, control, repeat, digit);
        }
        var key = virtualKey switch
        {
            VirtualKey.Left => PresentKey.Left,
            VirtualKey.Right => PresentKey.Right,
            VirtualKey.Up => PresentKey.Up,
            VirtualKey.Down => PresentKey.Down,
            VirtualKey.PageUp => PresentKey.PageUp,
            VirtualKey.PageDown => PresentKey.PageDown,
            VirtualKey.Home => PresentKey.Home,
            VirtualKey.End => PresentKey.End,
            VirtualKey.Space => PresentKey.Space,
            VirtualKey.Enter => PresentKey.Enter,
            VirtualKey.Escape => PresentKey.Escape,
            VirtualKey.B => PresentKey.BlackScreen,
            VirtualKey.W => PresentKey.WhiteScreen,
            VirtualKey.V => PresentKey.Voice,
            VirtualKey.C => PresentKey.Captions,
            VirtualKey.F1 => PresentKey.Help,
            OemPeriod => PresentKey.Period,
            OemSlash when shift => PresentKey.Help,
            _ => PresentKey.None
        };
        // The is-pattern binds tighter than &&, so only None, Period and Help keys ask the layout
        // for a character. The keypad Decimal key is left out of the table and so is None, but it
        // is excluded here and keeps '\0'.
        var comparing = key is PresentKey.None or PresentKey.Period or PresentKey.Help && virtualKey != VirtualKey.Decimal
            ? TypedCharacter(e, shift)
            : '\0';
        key = PresentKeyboard.Resolve(key, comparing);
        return new PresentKeyPress(key, shift, alt, control, repeat);
    }

    /// <summary>
    /// Asks the calling thread's active layout what the key would type. The key-state array is
    /// fresh and has only Shift set, so a held Control or Alt does not change the character. A
    /// result of zero, several or a negative count (dead key) returns '\0'.
    /// </summary>
    private static unsafe char TypedCharacter(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, bool shift)
    {
        var state = stackalloc byte[256];
        // Clears the 256-entry state array so every key except an optional Shift reads as up.
        new Span<byte>(state, 256).Clear();
        if (shift)
        {
            // Setting the high bit marks Shift as pressed for ToUnicodeEx.
            state[VkShift] = 0x80;
        }
        char* buffer = stackalloc char[4];
        // The buffer holds four chars, but only a result of exactly one char is used.
        var written = ToUnicodeEx((uint)e.Key, e.KeyStatus.ScanCode, state, buffer, 4, DoNotChangeKeyboardState, GetKeyboardLayout(0));
        return written == 1 ? *buffer : '\0';
    }

    private static bool Down(VirtualKey key)
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
    }
}
