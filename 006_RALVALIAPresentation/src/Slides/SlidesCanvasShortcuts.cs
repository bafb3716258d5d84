namespace RALVALIA.Presentation.Slides;

/// <summary>Keyboard shortcut rules for the slide canvas, over virtual-key codes, in one
/// platform-neutral place.</summary>
public static class SlidesCanvasShortcuts
{
    public const int KeyTab = 0x09;
    public const int KeyEnter = 0x0D;
    public const int KeyEscape = 0x1B;
    /// <summary>
    /// Virtual-key letter codes equal the uppercase ASCII letters.
    /// </summary>
    public const int KeyB = 0x42, KeyI = 0x49, KeyT = 0x54, KeyU = 0x55;
    public const int KeyF6 = 0x75;

    /// <summary>
    /// Any modifier or an active text edit leaves T to other handlers, such as typing the letter.
    /// </summary>
    public static bool InsertsText(int virtualKey, bool control, bool alt, bool shift, bool editingText)
        => virtualKey == KeyT && !control && !alt && !shift && !editingText;

    /// <summary>A plain T outside text editing inserts text; repeats and presses while an insertion is
    /// already pending are swallowed.</summary>
    public static CanvasTextKeyAction TextKeyFor(int virtualKey, bool control, bool alt, bool shift, bool editingText, bool isRepeat, bool insertPending)
    {
        if (!InsertsText(virtualKey, control, alt, shift, editingText))
        {
            return CanvasTextKeyAction.NotHandled;
        }
        // Swallowing, rather than passing the key through, keeps a held T from typing into the new
        // box or inserting several.
        return isRepeat || insertPending ? CanvasTextKeyAction.Swallow : CanvasTextKeyAction.InsertText;
    }

    /// <summary>Ctrl+B, Ctrl+I and Ctrl+U map to bold, italic and underline; other keys have no
    /// format.</summary>
    public static string? InlineFormatFor(int virtualKey, bool control, bool alt)
        => control && !alt
            ? virtualKey switch { KeyB => "bold", KeyI => "italic", KeyU => "underline", _ => null }
            : null;

    /// <summary>
    /// F6 without Ctrl, or Ctrl+Tab, switches regions; Alt disables both. &amp;&amp; binds tighter
    /// than ||.
    /// </summary>
    public static bool SwitchesInlineRegion(int virtualKey, bool control, bool alt)
        => !alt && (virtualKey == KeyF6 && !control || virtualKey == KeyTab && control);

    public static bool LeavesInlineBar(int virtualKey, bool control, bool alt)
        => virtualKey == KeyEscape && !control && !alt;

    /// <summary>Enter commits the inline bar's field.</summary>
    public static bool AppliesInlineField(int virtualKey)
        => virtualKey == KeyEnter;
}
