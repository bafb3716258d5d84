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
    /// <summary>The home window came back and the page gives way to it.</summary>
    Returning,
}
