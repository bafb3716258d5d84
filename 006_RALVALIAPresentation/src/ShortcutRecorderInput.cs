namespace RALVALIA.Presentation;

/// <summary>
/// The shortcut recorder's own rules, no UI.
/// </summary>
public static class ShortcutRecorderInput
{
    /// <summary>The recorder's own help line.</summary>
    public const string RecorderHelp = "Click, then type a shortcut with Ctrl, Alt or Win. Esc cancels; Delete clears it.";

    /// <summary>
    /// The lone modifier presses: shift, control, alt, caps lock and the Windows keys (plus either side of
    /// each).
    /// </summary>
    public static bool IsModifierKey(uint virtualKey)
        => virtualKey is >= 160 and <= 165 or 16 or 17 or 18 or 20 or 91 or 92;

    /// <summary>
    /// The modifier bits: alt = 1, ctrl = 2, shift = 4, win = 8.
    /// </summary>
    public static uint Modifiers(bool control, bool alt, bool shift, bool windows)
        => (uint)((control ? 2 : 0) | (alt ? 1 : 0) | (shift ? 4 : 0) | (windows ? 8 : 0));

    /// <summary>
    /// True unless the recorder's reading of this press rejects it.
    /// </summary>
    public static bool Takes(uint virtualKey, uint modifiers, string character, bool recording)
        => RALVALIA.Core.Settings.GlobalShortcutRecorderKey.Interpret(virtualKey, modifiers, character, recording).Action
            != RALVALIA.Core.Settings.GlobalShortcutRecorderAction.Refuse;

    /// <summary>
    /// A window's own name plus its recorder's current text, e.g. "New global hotkey: Ctrl+Alt+Space".
    /// </summary>
    public static string RecorderName(string title, string recorderText) => title + ": " + recorderText;
}
