using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using RALVALIA.Core.Prompter;

namespace RALVALIA.App.Prompter;

/// <summary>
/// The prompter's inks over one stage theme: an opaque backdrop and four tiers read from
/// the theme tokens; every other ink is blended onto the backdrop.
/// </summary>
internal readonly record struct StagePalette(
    Windows.UI.Color Backdrop,
    Windows.UI.Color Read,
    Windows.UI.Color Cursor,
    Windows.UI.Color Upcoming,
    Windows.UI.Color Heard,
    StageTheme Theme,
    bool IncreasedContrast = false)
{
    // Theme tokens are Color resources read from the app's XAML resources.
    public static StagePalette Night { get; } = FromTokens(StageTheme.Night);
    public static StagePalette Paper { get; } = FromTokens(StageTheme.Paper);

    private static StagePalette FromTokens(StageTheme theme)
    {
        // Resource keys come from the enum name, so renaming a theme member needs matching
        // Stage…Backdrop, Read, Cursor, Upcoming and Heard resources.
        var name = theme.ToString();
        return new StagePalette(
            Token($"Stage{name}Backdrop"),
            Token($"Stage{name}Read"),
            Token($"Stage{name}Cursor"),
            Token($"Stage{name}Upcoming"),
            Token($"Stage{name}Heard"),
            theme);
    }

    /// <summary>
    /// The cast throws if a key is missing or is not a Color, and the static palettes read these
    /// keys when first used.
    /// </summary>
    private static Windows.UI.Color Token(string key) => (Color)Application.Current.Resources[key];

    /// <summary>The readout capsule's three inks (ground, number, label), read from the app's tokens.</summary>
    public static (Color Ground, Color Text, Color Secondary) StatusIsland { get; } = (
        Token("StatusIslandGround"), Token("StatusIslandText"), Token("StatusIslandSecondary"));

    /// <summary>The main text ink: the cursor tier.</summary>
    public Color Text => Cursor;

    /// <summary>The accent: a gold in Night, a darker gold in Paper.</summary>
    public Color Accent => FromRgb(Theme == StageTheme.Night ? 0xE8A33Du : 0x8A6228u);

    /// <summary>The heard tier's ink alpha.</summary>
    public double HeardAlpha => HeardVeil.HeardAlpha(Theme, IncreasedContrast);

    /// <summary>Upcoming-row alpha under the increased-contrast setting.</summary>
    public double UpcomingAlpha => HeardVeil.RoleAlpha(Theme, StageRole.Upcoming, IncreasedContrast);

    public StagePalette WithIncreasedContrast(bool increased)
    {
        // Without the setting the theme tokens stay as they are; with it, only the read, upcoming
        // and heard tiers are replaced.
        if (!increased) { return this; }
        var inks = PrompterContrast.IncreasedInks(Theme);
        return this with { Read = FromRgb(inks.Faint), Upcoming = FromRgb(inks.Emphasised), Heard = FromRgb(inks.Heard), IncreasedContrast = true };
    }

    /// <summary>The accent at a low blend into the backdrop.</summary>
    public Color Wash => Blend(Accent, HeardVeil.HearingWashAlpha);

    /// <summary>Text ink blended onto the backdrop.</summary>
    public Color BlendText(double alpha) => Blend(Text, alpha);

    /// <summary>Any ink blended onto the backdrop; the palette has no transparency to lean on.</summary>
    public Color Blend(Color ink, double alpha)
        => FromRgb(HeardVeil.Blend(ToRgb(Backdrop), ToRgb(ink), alpha));

    /// <summary>
    /// Alpha is dropped: 0xFF112233 becomes 0x112233.
    /// </summary>
    internal static uint ToRgb(Color colour) => (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;

    /// <summary>
    /// The result is always opaque, matching the palette's rule that blending stands in for
    /// transparency.
    /// </summary>
    internal static Color FromRgb(uint rgb) => Color.FromArgb(0xFF,
        (byte)(rgb >> 16 & 0xFFu), (byte)(rgb >> 8 & 0xFFu), (byte)(rgb & 0xFFu));
}
