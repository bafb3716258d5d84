/*
 * Four paint roles, numbered 0 to 3 in the order listed.
 */
namespace RALVALIA.Core.Prompter;

public enum PaintRole
{
    Skipped,
    Past,
    Cursor,
    Upcoming,
}
