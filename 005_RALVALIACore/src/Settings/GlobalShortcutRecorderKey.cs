/*
 * Turns one key press made while a global-shortcut recorder is open into an action and, for a key
 * held with modifiers, a candidate shortcut. Without modifiers, the choice depends on whether
 * recording is live: Escape cancels, Backspace and Delete clear, and other keys are ignored or
 * passed to focus traversal. A key with modifiers is captured only while recording. It is named
 * through KeyName and kept or refused by its IsAllowed check.
 */
using System.Globalization;
using RALVALIA.Engine.Win32;

namespace RALVALIA.Core.Settings;

/// <summary>
/// The rules of capturing a global shortcut while its recorder is open.
/// </summary>
public readonly record struct GlobalShortcutRecorderKey(
    GlobalShortcutRecorderAction Action,
    GlobalShortcut? Shortcut = null)
{
    /// <summary>What a key press means while a global recorder is open.</summary>
    public static GlobalShortcutRecorderKey Interpret(
        uint virtualKey, uint modifiers, string character, bool recording)
    {
        // Bits outside Mod.All are dropped, so only known modifiers pick the branch and go into
        // the shortcut.
        uint modifier = modifiers & Mod.All;
        if (modifier == Mod.None)
            return virtualKey switch
            {
                Vk.Return or Vk.Space => new(recording
                    ? GlobalShortcutRecorderAction.Ignore
                    : GlobalShortcutRecorderAction.DeferToFocusTraversal),
                Vk.Escape => new(recording
                    ? GlobalShortcutRecorderAction.Cancel
                    : GlobalShortcutRecorderAction.DeferToFocusTraversal),
                Vk.Back or Vk.Delete => new(GlobalShortcutRecorderAction.Clear),
                _ => new(recording
                    ? GlobalShortcutRecorderAction.Ignore
                    : GlobalShortcutRecorderAction.DeferToFocusTraversal)
            };
        // Unlike unmodified keys, a modified press made outside recording is ignored rather than
        // deferred to focus traversal.
        if (!recording) return new(GlobalShortcutRecorderAction.Ignore);
        var shortcut = new GlobalShortcut(virtualKey, modifier,
            KeyName(virtualKey, character));
        return shortcut.IsAllowed
            ? new(GlobalShortcutRecorderAction.Record, shortcut)
            : new(GlobalShortcutRecorderAction.Refuse);
    }

    /// <summary>The key in the words Settings shows.</summary>
    public static string KeyName(uint virtualKey, string character)
    {
        // F keys are matched as one range, so Vk.F1 plus 4 yields "F5".
        string? named = virtualKey switch
        {
            >= Vk.F1 and <= Vk.F24 =>
                "F" + (virtualKey - Vk.F1 + 1).ToString(CultureInfo.InvariantCulture),
            Vk.Space => "Space",
            Vk.Escape => "Esc",
            Vk.Return => "Enter",
            Vk.Tab => "Tab",
            Vk.Back => "Backspace",
            Vk.Delete => "Delete",
            Vk.Insert => "Insert",
            Vk.Left => "Left",
            Vk.Right => "Right",
            Vk.Up => "Up",
            Vk.Down => "Down",
            Vk.Home => "Home",
            Vk.End => "End",
            Vk.Prior => "PgUp",
            Vk.Next => "PgDn",
            _ => null
        };
        if (named != null) return named;

        // A null or whitespace-only character counts as empty, so " q " gives "Q" and an empty one
        // with key 200 gives "#200".
        string typed = (character ?? "").Trim().ToUpperInvariant();
        return typed.Length > 0
            ? typed
            : "#" + virtualKey.ToString(CultureInfo.InvariantCulture);
    }
}
