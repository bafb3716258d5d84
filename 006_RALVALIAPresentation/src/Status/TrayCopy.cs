namespace RALVALIA.Presentation.Status;

/// <summary>
/// The words the status surface says.
/// </summary>
public static class TrayCopy
{
    /// <summary>
    /// These strings are matched to states by the caller. Done and StatusDone carry the same words
    /// but are separate constants, so one can change without the other.
    /// </summary>
    public const string Following          = "Following";
    public const string Waiting            = "Waiting for you";
    /// <summary>
    /// The apostrophe is the typographic one, not an ASCII quote, so comparisons against typed text
    /// will not match.
    /// </summary>
    public const string CantHearMic        = "Can’t hear the microphone";
    public const string NotReading         = "Not reading";
    public const string Pause              = "Pause";
    public const string Resume             = "Resume";
    public const string HiddenFromSharing  = "Hidden from Screen Sharing";
    public const string Paused             = "Paused";
    public const string Stop               = "Stop";
    public const string StopReadingEllipsis = "Stop Reading…";
    public const string Done               = "Done";
    public const string StatusDone         = "Done";
    public const string ShowPrompter       = "Show Prompter";
    public const string ShowMyPlace          = "Show My Place";
    public const string HiddenTell           = "hidden from screen sharing";
    public const string VisibleTell          = "visible in screen sharing";
    /// <summary>
    /// Why hiding from screen sharing is unavailable in a remote desktop session.
    /// </summary>
    public const string NotAvailableInRemoteSession
        = "Not available in a remote session";

    /// <summary>
    /// The state is lowercased to sit mid-sentence. For example "Paused" with hidden gives "RALVALIA,
    /// paused, hidden from screen sharing". A null state throws.
    /// </summary>
    public static string Accessibility(string state, bool hiddenFromSharing)
    {
        return "RALVALIA, " + state.ToLowerInvariant() + ", "
             + (hiddenFromSharing ? HiddenTell : VisibleTell);
    }
}
