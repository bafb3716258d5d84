namespace RALVALIA.Core.Done;

/// <summary>
/// What asked the done window to close.
/// </summary>
public enum DoneCloseReason
{
    Button,
    Escape,
    Close,
    Phase,
}
