/*
 * Derives the strip's sizes from a line count, clamped to 2–6, and a line pitch. The viewport, the
 * top inset and the reading slot combine into the strip height and the lead above the reading
 * line.
 */
namespace RALVALIA.Core.Prompter;

// The strip's measures, shared by every shell.

public static class StripMetrics
{
    public const int MinLines = 2;
    public const int MaxLines = 6;
    public const int DefaultLines = 3;

    public const double BaseGrid = 8;
    public const double BodyLineSpacingFactor = 0.4;
    public const double ReadingLineFraction = 0.5;
    public const double ParagraphHairline = 0.01;
    public const double ParagraphTickWidth = 12;
    public const double ParagraphTickHeight = 2;
    public const double ParagraphTickInset = 6;
    public const double ParagraphTickOpacity = 0.45;

    public static int ClampLines(int lines) => Math.Clamp(lines, MinLines, MaxLines);

    /// <summary>
    /// Font 16 gives 6.4, and fonts from 20 up cap at 8.
    /// </summary>
    public static double TopInset(double fontSize) =>
        !double.IsFinite(fontSize) || fontSize <= 0
            ? 0
            : Math.Min(8.0, fontSize * BodyLineSpacingFactor);

    public static double ViewportHeight(int lines, double pitch) =>
        ClampLines(lines) * pitch;

    public static RALVALIA.Engine.StripConfiguration Configuration(int lines, double pitch) =>
        new(ClampLines(lines), pitch, pitch, ViewportHeight(lines, pitch), default);

    /// <summary>
    /// Rounds up to the next half pixel: 60.9 + 6.4 = 67.3 becomes 67.5.
    /// </summary>
    public static double StripHeight(int lines, double pitch, double fontSize) =>
        Math.Ceiling((ViewportHeight(lines, pitch) + TopInset(fontSize)) * 2) / 2;

    /// <summary>
    /// 3 lines give slot 1, 4 and 5 give 2, 6 gives 3, and 2 lines give the top slot 0.
    /// </summary>
    public static int ReadingSlot(int lines)
    {
        var capped = ClampLines(lines);
        return capped <= 2
            ? 0
            : Math.Min(
                capped - 1,
                (int)Math.Ceiling(ReadingLineFraction * capped - 0.5)
            );
    }

    /// <summary>
    /// Slot 1, pitch 24 and line height 20 give 24 + 2 = 26.
    /// </summary>
    public static double LeadHeight(int lines, double pitch, double lineHeight)
    {
        var slot = ReadingSlot(lines);
        return slot <= 0
            ? 0
            : slot * pitch + Math.Max(0, pitch - lineHeight) / 2;
    }
}
