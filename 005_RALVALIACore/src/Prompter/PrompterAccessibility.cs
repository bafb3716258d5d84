using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// High contrast, as a decision: the reader's one stored preference, and the inks the word
/// states draw in when it is on.
/// </summary>
public static class PrompterContrast
{
    /// <summary>
    /// The one accessibility preference the prompter has: higher contrast.
    /// </summary>
    public static bool Increased(bool stored) => stored;

    /// <summary>
    /// The inks the high-contrast pane draws with: faint, emphasised and heard. Each is blended
    /// over the theme's deep ground.
    /// </summary>
    public static (uint Faint, uint Emphasised, uint Heard) IncreasedInks(StageTheme theme)
    {
        // Any theme other than Night takes the light values.
        var night = theme == StageTheme.Night;
        var deep = (uint)(theme == StageTheme.Night ? 0x110F0C : 0xF4EFE5);
        var bright = (uint)(night ? 0xFBF6EB : 0x16130F);
        var cream = (uint)(night ? 0xE8A33D : 0x8A6228);
        // Faint blends the accent with the Past role alpha. Emphasised and heard blend the bright
        // ink with the Upcoming and heard alphas.
        var faint = HeardVeil.Blend(deep, cream, HeardVeil.RoleAlpha(theme, StageRole.Past, true));
        return (
            faint,
            HeardVeil.Blend(deep, bright, HeardVeil.RoleAlpha(theme, StageRole.Upcoming, true)),
            HeardVeil.Blend(deep, bright, HeardVeil.HeardAlpha(theme, true)));
    }
}

/// <summary>
/// The dyslexia-friendly reading preference as the metrics the reader draws it with: added
/// letter spacing and a semi-bold weight.
/// </summary>
public static class DyslexiaText
{
    /// <summary>
    /// CharacterSpacing is TrackingEm times 1000, so change the two together.
    /// </summary>
    public const double TrackingEm = 0.16;
    public const int CharacterSpacing = 160;

    public const ushort Weight = 600;
    public const ushort PlainWeight = 500;

    /// <summary>
    /// Turning the preference off drops the weight to 500.
    /// </summary>
    public static ushort WeightFor(bool dyslexiaFriendly) => dyslexiaFriendly ? Weight : PlainWeight;

    public static int CharacterSpacingFor(bool dyslexiaFriendly) => dyslexiaFriendly ? CharacterSpacing : 0;
}
