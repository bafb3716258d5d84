/*
 * Holds the fixed wording of the reading status sentence, plus three builders that put a key name
 * into a resume hint. ReadingStatusTimeline picks from these when it builds each status, for
 * example Paused with ChooseResume or PressToResume as its detail.
 */
namespace RALVALIA.Core.Reading;

/// <summary>The words of the reading status sentence.</summary>
public static class ReadingStatusCopy
{
    public const string Ready = "Ready";
    /// <summary>
    /// The constant named Listening carries the word "Following", so search by value when changing
    /// the shown text.
    /// </summary>
    public const string Listening = "Following";
    public const string Waiting = "Waiting for you";
    public const string Paused = "Paused";
    /// <summary>
    /// The timeline uses this as the Paused detail only when no resume key is given.
    /// </summary>
    public const string ChooseResume = "Choose Resume in RALVALIA.";
    public const string Done = "Done";
    /// <summary>
    /// Same text as ReadyStartCopy.Preparing, but the two are separate constants, so editing one
    /// leaves the other unchanged.
    /// </summary>
    public const string GettingReady = "Getting ready…";
    public const string SettingUpVoice = "Setting up voice following…";
    public const string NeedsPro = "Reading needs RALVALIA Pro";
    public const string VoiceNotSetUp = "Voice following isn’t set up yet";
    public const string MicrophoneOff = "Microphone access is off";
    public const string MicrophoneRestricted = "Contact your PC administrator.";
    public const string DisplayIssue = "Text display needs attention";
    public const string UnableToStart = "Unable to start";
    public const string Interrupted = "Reading interrupted";
    public const string Reconnecting = "Restarting listening…";
    public const string CheckingAudio = "Checking audio…";
    public const string CheckingAudioDetail = "If you’re speaking, choose the microphone you’re using in Input Settings.";
    public const string Scrolling = "Scrolling";
    public const string LinesCovered = "Another window is covering your lines.";
    public const string FindingPlace = "Finding your place";
    public const string ListeningAgain = "Starting to listen again — RALVALIA keeps your place.";
    public const string InputKept = "The system input changed; RALVALIA stays with your microphone.";
    public const string CatchingUp = "Catching up…";
    public const string LightModel = "Switched to the light speech model.";
    /// <summary>
    /// Key-less form of ListeningPaused; AudioStoppedChooseResume below does the same for
    /// AudioStopped.
    /// </summary>
    public const string ListeningPausedChooseResume = "Listening paused — choose Resume in RALVALIA.";
    public const string AudioStoppedChooseResume = "The microphone stopped sending audio — choose Pause, then Resume in RALVALIA.";
    public const string StripReconnectingMicrophone = "Reconnecting the microphone…";
    public const string RecognizerRecoveringCompact = "Listening again in a moment";
    public const string SessionReviewPreparing = "Preparing your summary…";
    public const string Label = "Reading status";

    /// <summary>
    /// Gives the Paused detail when a resume key exists. Example: "Space" gives "Space to resume".
    /// </summary>
    public static string PressToResume(string key) => key + " to resume";

    public static string ListeningPaused(string key) => "Listening paused — " + key + " to resume.";

    /// <summary>
    /// Example: "F5" gives "The microphone stopped sending audio — F5 twice to resume."
    /// </summary>
    public static string AudioStopped(string key) => "The microphone stopped sending audio — " + key + " twice to resume.";

    /// <summary>
    /// Joins a title and detail with a dash for the spoken line. Example: "Paused" and "Choose
    /// Resume in RALVALIA." give "Paused — Choose Resume in RALVALIA.".
    /// </summary>
    public static string Spoken(string title, string detail) => title + " — " + detail;
}
