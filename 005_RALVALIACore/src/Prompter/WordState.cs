/*
 * Four word states; Upcoming is the zero default.
 */
namespace RALVALIA.Core.Prompter;

public enum WordState
{
    Upcoming,
    Heard,
    Cursor,
    Read,
}
