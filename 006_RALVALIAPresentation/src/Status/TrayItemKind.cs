namespace RALVALIA.Presentation.Status;

/// <summary>
/// What one row of the status panel is.
/// </summary>
public enum TrayItemKind
{
    /// <summary>
    /// What RALVALIA is doing. Informational, not a button.
    /// </summary>
    Status,

    /// <summary>
    /// Pause or resume.
    /// </summary>
    Pause,

    /// <summary>
    /// Stop the session and put RALVALIA back to idle.
    /// </summary>
    Stop,

    /// <summary>
    /// Bring up the script view.
    /// </summary>
    ShowScript,

    /// <summary>
    /// Toggle whether RALVALIA is hidden from screen sharing.
    /// </summary>
    ToggleHiddenFromSharing,

    /// <summary>
    /// How much is screen-shared. A caption rather than a control.
    /// </summary>
    ShareCaption,

    /// <summary>
    /// Stop reading while RALVALIA stays on screen.
    /// </summary>
    StopReadingWhileStaying,

    /// <summary>Show the window and bring it forward.</summary>
    BringWindowForward,

    /// <summary>Put the window away.</summary>
    HideWindow,

    /// <summary>End what RALVALIA is doing, after asking for the password.</summary>
    AskPasswordToEndRalvalia
}
