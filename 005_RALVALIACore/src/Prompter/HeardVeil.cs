/*
 * Holds the pure timing, opacity, word-range and colour maths for drawing heard words under a
 * companion tint; no method keeps any state. Theme and role alphas feed the veil, lift and mask
 * formulas, which relate a main-pass alpha to the heard alpha. TargetWords merges the ink range
 * with three caller-held sets into the word indices to treat. WashRect sizes the rounded backing
 * behind a word, and Blend mixes packed colours channel by channel.
 */
namespace RALVALIA.Core.Prompter;

/// <summary>Calm eye dock: its timing and tonal roles are shared by every runtime drawer.</summary>
public static class HeardVeil
{
    /// <summary>Newly confirmed heard words earn their companion after a short dwell.</summary>
    public const double FadeInSeconds = 0.15;

    /// <summary>The mask only goes once the voice has earned the room it returned.</summary>
    public const double FadeOutSeconds = 0.35;

    public const double HearingWashAlpha = 0.18;
    public const double WashInsetX = 3;
    public const double WashInsetY = 1.5;
    public const double WashMaxRadius = 6;
    /// <summary>
    /// Colours are packed 0xRRGGBB; Blend reads only the low three bytes.
    /// </summary>
    public const uint NightBackdrop = 0x11_0F_0C;
    public const uint NightText = 0xFB_F6_EB;
    public const uint NightAccent = 0xE8_A3_3D;
    public const uint PaperBackdrop = 0xF4_EF_E5;
    public const uint PaperText = 0x16_13_0F;
    public const uint PaperAccent = 0x8A_62_28;

    public static double HeardAlpha(StageTheme theme, bool increasedContrast = false)
        => theme == StageTheme.Night
            ? increasedContrast ? 0.80 : 0.68
            : increasedContrast ? 0.84 : 0.75;

    /// <summary>
    /// Cursor words are always fully opaque; any role other than Past or Cursor takes the upcoming
    /// values.
    /// </summary>
    public static double RoleAlpha(StageTheme theme, StageRole role, bool increasedContrast = false) => role switch
    {
        StageRole.Past => theme == StageTheme.Night
            ? increasedContrast ? 0.65 : 0.55
            : increasedContrast ? 0.80 : 0.72,
        StageRole.Cursor => 1,
        _ => theme == StageTheme.Night
            ? increasedContrast ? 0.66 : 0.52
            : increasedContrast ? 0.74 : 0.62,
    };

    /// <summary>
    /// With paintedCursor 4 and brightWindowSize 2, words 0–3 are Past, 4–5 Cursor and 6 onward
    /// Upcoming; a window below 1 counts as 1.
    /// </summary>
    public static StageRole MainRole(int word, int paintedCursor, int brightWindowSize = 1)
        => word < paintedCursor ? StageRole.Past
            : word >= paintedCursor + Math.Max(brightWindowSize, 1) ? StageRole.Upcoming
            : StageRole.Cursor;

    /// <summary>Ink the main pass must throw away before the heard companion should return.</summary>
    public static double VeilAlpha(double mainAlpha, double heardAlpha)
        => double.IsFinite(mainAlpha) && double.IsFinite(heardAlpha) && mainAlpha > 0
            ? Math.Min(1, Math.Max(0, 1 - (heardAlpha / mainAlpha)))
            : 0;

    /// <summary>The small amount of actual ink that truthfully lifts otherwise neutral upcoming text.</summary>
    public static double LiftAlpha(double mainAlpha, double heardAlpha)
        => double.IsFinite(mainAlpha) && double.IsFinite(heardAlpha) && mainAlpha >= 0 && mainAlpha < 1 && heardAlpha > mainAlpha
            ? Math.Min(1, Math.Max(0, (heardAlpha - mainAlpha) / (1 - mainAlpha)))
            : 0;

    /// <summary>Ink fraction whose neutral mask brings the letterform to the companion's opacity.</summary>
    public static double MaskedFillAlpha(double veilAlpha, double mainAlpha)
        => double.IsFinite(veilAlpha) && double.IsFinite(mainAlpha) && mainAlpha > 0
            ? Math.Min(1, Math.Max(0, veilAlpha / mainAlpha))
            : 0;

    public static double MarkAlpha(double mainAlpha, double heardAlpha)
        => (mainAlpha + heardAlpha) / 2;

    /// <summary>
    /// Linear mix: strength 0 gives mainAlpha and 1 gives heardAlpha; strength is not clamped.
    /// </summary>
    public static double EffectiveAlpha(double mainAlpha, double heardAlpha, double strength)
        => mainAlpha + (strength * (heardAlpha - mainAlpha));

    /// <summary>
    /// With inkCursor 3, inkEnd 7, paintedCursor 5 and tokenCount 6, first becomes 5 and after 6.
    /// </summary>
    public static (int First, int After) VeiledWords(int inkCursor, int inkEnd, int paintedCursor, int tokenCount)
    {
        var total = Math.Max(tokenCount, 0);
        var first = Math.Min(Math.Max(Math.Max(inkCursor, paintedCursor), 0), total);
        // After is never below first, so the range is empty rather than inverted.
        var after = Math.Min(Math.Max(inkEnd, first), total);
        return (first, after);
    }

    /// <summary>All runtime drawers share the participant-visible heard set, not drawer-private bookkeeping.</summary>
    public static HashSet<int> TargetWords(
        int inkCursor,
        int inkEnd,
        int paintedCursor,
        int tokenCount,
        IReadOnlySet<int> veiled,
        IReadOnlySet<int> dual,
        IReadOnlySet<int> marks)
    {
        var target = new HashSet<int>();
        var (first, after) = VeiledWords(inkCursor, inkEnd, paintedCursor, tokenCount);
        for (var word = first; word < after; word++)
        {
            target.Add(word);
        }

        // Veiled words count only between the painted cursor and the ink cursor.
        foreach (var word in veiled)
        {
            if (word >= Math.Max(paintedCursor, 0) && word < Math.Min(inkCursor, tokenCount))
            {
                target.Add(word);
            }
        }

        // Dual words count only from the later of the two cursors to the end.
        foreach (var word in dual)
        {
            if (word >= Math.Max(Math.Max(inkCursor, paintedCursor), 0) && word < tokenCount)
            {
                target.Add(word);
            }
        }

        foreach (var word in marks)
        {
            if (word >= Math.Max(Math.Max(inkCursor, paintedCursor), 0) && word < tokenCount)
            {
                target.Add(word);
            }
        }

        return target;
    }

    /// <summary>
    /// Returns the word only when it lies between the painted cursor and the token count, else
    /// null.
    /// </summary>
    public static int? HearingCueTargetWord(int? word, int paintedCursor, int tokenCount)
        => word is { } index && index >= Math.Max(paintedCursor, 0) && index < tokenCount ? index : null;

    public static (double X, double Y, double Width, double Height, double Radius) WashRect(
        double x,
        double y,
        double width,
        double height)
    {
        // Edges round outward to whole pixels: x 10.2, width 20, y 5, height 12 give left 7, right
        // 34, top 3, bottom 19, so height 16 and radius min(8, 6) = 6.
        var left = Math.Floor(x - WashInsetX);
        var top = Math.Floor(y - WashInsetY);
        var right = Math.Ceiling(x + width + WashInsetX);
        var bottom = Math.Ceiling(y + height + WashInsetY);
        var rectHeight = bottom - top;
        return (left, top, right - left, rectHeight, Math.Min(rectHeight / 2, WashMaxRadius));
    }

    /// <summary>
    /// Linear over FadeInSeconds, held at the end values outside that span.
    /// </summary>
    public static double FadeInLevel(double from, double to, double elapsedSeconds)
        => from + ((to - from) * Math.Clamp(elapsedSeconds / FadeInSeconds, 0, 1));

    public static double FadeOutLevel(double from, double to, double elapsedSeconds)
    {
        var progress = Math.Clamp(elapsedSeconds / FadeOutSeconds, 0, 1);
        // Smoothstep easing, so the fade starts and ends slowly.
        var ease = progress * progress * (3 - (2 * progress));
        return from + ((to - from) * ease);
    }

    public static uint Blend(uint backdrop, uint ink, double alpha)
    {
        // A non-finite alpha yields the backdrop colour.
        var value = double.IsFinite(alpha) ? Math.Clamp(alpha, 0, 1) : 0;
        return (Channel(backdrop, ink, value, 16) << 16)
            | (Channel(backdrop, ink, value, 8) << 8)
            | Channel(backdrop, ink, value, 0);
    }

    private static uint Channel(uint backdrop, uint ink, double alpha, int shift)
    {
        double backdropChannel = (backdrop >> shift) & 0xFF;
        double inkChannel = (ink >> shift) & 0xFF;
        // Half steps round up: backdrop 0, ink 255, alpha 0.5 give 127.5, stored as 128.
        return (uint)Math.Round(backdropChannel + (alpha * (inkChannel - backdropChannel)), MidpointRounding.AwayFromZero);
    }
}
