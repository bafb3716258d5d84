/*
 * Holds unsigned constants for Win32 virtual-key codes and RegisterHotKey modifier bits, so
 * shortcut code can name keys and combine modifiers with bitwise OR instead of raw numbers.
 */
namespace RALVALIA.Engine.Win32;

/// <summary>Win32 virtual-key codes the shortcut rules name.</summary>
public static class Vk
{
    public const uint Back = 0x08;
    public const uint Tab = 0x09;
    public const uint Return = 0x0D;
    public const uint Escape = 0x1B;
    public const uint Space = 0x20;
    /// <summary>
    /// Prior and Next are the Win32 names for Page Up and Page Down.
    /// </summary>
    public const uint Prior = 0x21;
    public const uint Next = 0x22;
    public const uint End = 0x23;
    public const uint Home = 0x24;
    public const uint Left = 0x25;
    public const uint Up = 0x26;
    public const uint Right = 0x27;
    public const uint Down = 0x28;
    public const uint Insert = 0x2D;
    public const uint Delete = 0x2E;
    public const uint O = 0x4F;
    public const uint F1 = 0x70;
    public const uint F4 = 0x73;
    /// <summary>
    /// F1 through F24 have consecutive codes, so F4 is 0x70 + 3 = 0x73 and F24 is 0x70 + 23 = 0x87.
    /// </summary>
    public const uint F24 = 0x87;
    public const uint OemPlus = 0xBB;
    public const uint OemComma = 0xBC;
    public const uint OemMinus = 0xBD;
}

/// <summary>RegisterHotKey modifier bits: alt = 1, ctrl = 2, shift = 4, win = 8.</summary>
public static class Mod
{
    public const uint None = 0;
    public const uint Alt = 1;
    public const uint Control = 2;
    public const uint Shift = 4;
    public const uint Win = 8;
    /// <summary>
    /// All is 1 | 2 | 4 | 8 = 15, the mask covering every modifier bit.
    /// </summary>
    public const uint All = Alt | Control | Shift | Win;
}
