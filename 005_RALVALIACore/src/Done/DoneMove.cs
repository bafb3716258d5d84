/*
 * A move of none, open or close; None is the zero default.
 */
namespace RALVALIA.Core.Done;

public enum DoneMove
{
    None,
    Open,
    Close,
}
