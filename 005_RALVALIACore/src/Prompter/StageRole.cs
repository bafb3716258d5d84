/*
 * PaintRole's order without Skipped, so casting between the two shifts values.
 */
namespace RALVALIA.Core.Prompter;

public enum StageRole
{
    Past,
    Cursor,
    Upcoming,
}
