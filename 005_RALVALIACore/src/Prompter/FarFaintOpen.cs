using RALVALIA.Engine;
namespace RALVALIA.Core.Prompter;
/// <summary>The floating-text opening presentation: targets and rates as plain constants.</summary>
public static class FarFaintOpen
{
    /// <summary>The opening fade-in, in seconds.</summary>
    public const double FadeInSeconds = 0.25;
    /// <summary>The opening sharpen, in seconds.</summary>
    public const double SharpenSeconds = 0.6;
    /// <summary>Opacity held at the opening.</summary>
    public const double OpeningOpacity = 0.75;
    /// <summary>The opacity target for a level: 1 unless the faint opening is on for the Night theme; lingering shows fully.</summary>
    public static double LevelOpacity(FarLevel? level, bool lingering, double holding, StageTheme theme, bool faintOpen = true)
    {
        // Outside Night, or with the faint opening off, the level never dims the text.
        if (!faintOpen || theme != StageTheme.Night) { return 1; }
        if (lingering) { return 1; }
        return level switch
        {
            null => holding,
            FarLevel.Marked => OpeningOpacity,
            FarLevel.Faint => 0.88,
            _ => 1,
        };
    }
    /// <summary>The theme to paint: a mirrored side always paints Night.</summary>
    public static StageTheme ResolvedTheme(StageTheme theme, bool mirrored) => mirrored ? StageTheme.Night : theme;
}
