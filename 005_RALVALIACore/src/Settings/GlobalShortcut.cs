using System.Text.Json.Serialization;

namespace RALVALIA.Core.Settings;

/// <summary>A key combination RALVALIA listens for outside its own window: in the notification area
/// menu, or over any app while a script is open. VirtualKey and Modifiers are the registration
/// format (Win32 MOD_* flags); Key is the main key's name for display.</summary>
public sealed record GlobalShortcut(uint VirtualKey, uint Modifiers, string Key)
{
    private const uint ModAlt = 0x1;
    private const uint ModControl = 0x2;
    private const uint ModShift = 0x4;
    private const uint ModWin = 0x8;
    private const uint VirtualKeyP = 0x50;
    private const uint VirtualKeyEscape = 0x1B;

    [JsonIgnore]
    public IReadOnlyList<string> KeyCaps
    {
        get
        {
            // Modifiers are listed in a fixed order, Ctrl, Alt, Shift, Win, whatever order they
            // were pressed in, and the main key always comes last.
            var caps = new List<string>();
            if ((Modifiers & ModControl) != 0) caps.Add("Ctrl");
            if ((Modifiers & ModAlt) != 0) caps.Add("Alt");
            if ((Modifiers & ModShift) != 0) caps.Add("Shift");
            if ((Modifiers & ModWin) != 0) caps.Add("Win");
            caps.Add(Key);
            return caps;
        }
    }
    /// <summary>
    /// Joins the key caps with plus signs, so Ctrl+Alt+P shows as "Ctrl+Alt+P".
    /// </summary>
    [JsonIgnore]
    public string Label => string.Join('+', KeyCaps);

    /// <summary>The default play/pause combination.</summary>
    public static GlobalShortcut NewInstallPauseResume { get; } = new(VirtualKeyP, ModControl | ModAlt, "P");

    /// <summary>
    /// At least one of Ctrl, Alt or Win is required; Shift alone, or no modifier, does not qualify.
    /// </summary>
    [JsonIgnore]
    public bool IsAllowed => (Modifiers & (ModControl | ModAlt | ModWin)) != 0;
    /// <summary>
    /// Packs the key into the upper 32 bits and the modifier flags into the lower 32, so two
    /// shortcuts are equal here exactly when key and modifiers both match. Ctrl+Alt+P gives
    /// 0x50_00000003.
    /// </summary>
    [JsonIgnore]
    public ulong Combination => ((ulong)VirtualKey << 32) | Modifiers;

    /// <summary>The Control-Alt-Escape combination.</summary>
    public static GlobalShortcut ControlAltEscape { get; } = new(VirtualKeyEscape, ModControl | ModAlt, "Esc");
}
