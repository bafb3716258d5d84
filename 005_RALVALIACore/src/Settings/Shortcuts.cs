/*
 * Holds the fixed numbers used to describe keyboard shortcuts, as key codes and modifier flags,
 * plus the three theme choices.
 */
namespace RALVALIA.Core.Settings
{
    /// <summary>
    /// Function keys are consecutive, so F4 = F1 + 3 = 115 and F24 = F1 + 23 = 135.
    /// </summary>
    public static class ShortcutKeys
    {
        public const uint Back = 8u;
        public const uint Tab = 9u;
        public const uint Return = 13u;
        public const uint Escape = 27u;
        public const uint Space = 32u;
        public const uint PageUp = 33u;
        public const uint PageDown = 34u;
        public const uint End = 35u;
        public const uint Home = 36u;
        public const uint Left = 37u;
        public const uint Up = 38u;
        public const uint Right = 39u;
        public const uint Down = 40u;
        public const uint Insert = 45u;
        public const uint Delete = 46u;
        public const uint P = 80u;
        public const uint Add = 107u;
        public const uint Subtract = 109u;
        public const uint F1 = 112u;
        public const uint F4 = 115u;
        public const uint F24 = 135u;
        public const uint OemPlus = 187u;
        public const uint OemComma = 188u;
        public const uint OemMinus = 189u;
        public const uint O = 79u;
    }

    /// <summary>
    /// Each modifier is its own bit, so modifiers combine with bitwise OR; All is 1 | 2 | 4 | 8 =
    /// 15.
    /// </summary>
    public static class ShortcutModifiers
    {
        public const uint Alt = 1u;
        public const uint Control = 2u;
        public const uint Shift = 4u;
        public const uint Win = 8u;
        public const uint All = 15u;
    }

    public enum ThemeChoice { System, Light, Dark }
}
