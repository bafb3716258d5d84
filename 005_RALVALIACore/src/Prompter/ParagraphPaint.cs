/*
 * PaintRole's four values with the same numbers, plus Mixed as 4.
 */
namespace RALVALIA.Core.Prompter;

public enum ParagraphPaint
{
    Skipped,
    Past,
    Cursor,
    Upcoming,
    Mixed,
}
