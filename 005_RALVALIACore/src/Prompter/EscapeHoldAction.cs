/*
 * The result of holding Escape: nothing, show a hint, or stop.
 */
namespace RALVALIA.Core.Prompter;

public enum EscapeHoldAction
{
    None,
    ShowHint,
    Stop,
}
