/*
 * Constant user-facing text for voice recognition settings, the home note, setting the voice up
 * again, forgetting it, and the guided reading and trial, plus a few formatters for counts. The
 * formatters use CultureInfo.InvariantCulture, so numbers come out the same whatever the user's
 * culture. Talks builds the phrase that Learning, LearningDays and OnEarly take as their talks
 * argument, and Help closes with ThisComputer.
 */
using System.Globalization;

namespace RALVALIA.Core.Voice;

/// <summary>
/// Every string the voice settings and the reading show.
/// </summary>
public static class VoiceCopy
{
    /// <summary>
    /// Only Help reads this constant. Other strings spell "this PC" out directly, so changing it
    /// here does not update them.
    /// </summary>
    public const string ThisComputer = "this PC";

    public const string RecognitionTitle = "Recognize my voice";
    public const string Automatically = "Automatically";
    public const string On = "On";
    public const string Off = "Off";
    public const string OnLine = "On. RALVALIA listens for your voice.";
    public const string OffLine = "Off. RALVALIA follows any voice that reads your script.";
    public const string SetForLaunch = "Set for this launch.";
    public const string AvailableWhenYouStopReading = "Available when you stop reading.";
    public const string NoteTitle = "RALVALIA now recognizes your voice.";
    public const string NoteBody = "While you read, other voices are less likely to move your place.";
    public const string NoteSettings = "Settings…";

    public const string SetUpAgainTitle = "Set up my voice again";
    /// <summary>
    /// Both this subtitle and ReplaceMessage state the one-voice-per-user-account rule, so edit
    /// them together.
    /// </summary>
    public const string SetUpAgainSubtitle = "For a new microphone or another presenter. RALVALIA keeps one voice per user account on this PC.";
    /// <summary>
    /// Button labels that open a further step end in the single ellipsis character, as NoteSettings
    /// and ProPlans do; the confirm action at 257 has none.
    /// </summary>
    public const string SetUpAgainButton = "Set Up My Voice Again…";
    public const string ReplaceTitle = "Replace My Voice?";
    /// <summary>
    /// The thirty-second length appears here, in IntroCaption and in the summary of Sample, so a
    /// longer sample means updating all three.
    /// </summary>
    public const string ReplaceMessage =
        "Read a short sample, about 30 seconds. RALVALIA keeps your current voice until the new one is saved, so stopping early changes nothing. One voice is kept for each user account on this PC.";
    public const string ReplaceAction = "Replace";
    /// <summary>
    /// This line matches the same while-reading refusal as AvailableWhenYouStopReading.
    /// </summary>
    public const string SetUpAgainBusy = "You can set up your voice when your talk ends.";

    public const string Cancel = "Cancel";
    public const string Ok = "OK";
    public const string ForgetLabel = "Forget My Voice";
    public const string ForgetButton = "Forget My Voice…";
    public const string ForgetSubtitle =
        "Deletes only My Voice on this PC; learned words and the rest stay. Set it up again from the row above.";
    public const string ForgetDeleted = "Deleted. The next talk learns from scratch.";
    public const string ForgetNoneSaved = "No voice was saved. The next talk learns from scratch.";
    public const string ForgetConfirmTitle = "Forget My Voice?";
    public const string ForgetConfirmAction = "Forget My Voice";
    public const string ForgetConfirmMessage = "Only My Voice is removed from this PC. Learned words and your scripts stay.";
    /// <summary>
    /// Describes the condition VoiceHub tracks as OtherVoice. Engine notices set that flag, and the
    /// Unknown, Done or Failed engine states clear it.
    /// </summary>
    public const string OtherVoiceSpeaking =
        "Someone else seems to be speaking — RALVALIA continues when you do.";

    public const string IntroTitle = "A voice to remember.";
    public const string ReadingPlace = "Read it from where you will present, in the voice you will use there.";
    public const string ReadInPrompter = "Read in the Prompter";
    public const string DoThisLater = "Do This Later";
    public const string IntroCaption = "Optional sample · 30 s · English";

    public const string ProTitle = "Your voice. Your RALVALIA.";
    public const string ProSubtitle =
        "My Voice unlocks with RALVALIA Pro. Your scripts and slides stay yours to open and export.";

    public const string PreparingTitle = "Getting your voice ready.";
    public const string PreparingSubtitle =
        "RALVALIA is preparing voice following on this PC. You can continue to your scripts while it finishes.";

    /// <summary>The reading's header.</summary>
    public const string ReadingHeader = "My Voice";
    public const string Pace = "Read at your own pace.";
    public const string KeepReading = "Keep reading a little longer.";
    public const string TryIt = "Try It";
    public const string ReadAgain = "Read Again";
    public const string ContinueWithoutVoice = "Continue Without My Voice";
    public const string ProPlans = "Get or Activate RALVALIA Pro…";

    public const string ContinueToScripts = "Continue to My Scripts";
    public const string Continue = "Continue";
    public const string Done = "Done";

    public const string TrialTitle = "Give it a try.";
    public const string Listening = "Listening to you";
    public const string TrialOff = "Words light as you read.";
    public const string TrialDone = "That’s it.";
    public const string TrialSlow = "RALVALIA is still listening; continue whenever you like.";

    public const string EnrolStored = "Your voice is saved.";
    public const string EnrolNotStored = "Voice not saved";
    public const string EnrolExists = "Your voice is already saved.";
    public const string VoiceAgainSaved = "RALVALIA follows this voice from your next talk.";
    public const string VoiceAgainNotSaved = "You can read the sample again from Settings › Voice.";

    public const string ReadingFailed = "The reading stopped.";

    /// <summary>
    /// Only total picks singular or plural. Talks(3, 5) gives "3 of 5 talks", Talks(1, 5) gives "1
    /// of 5 talks" and Talks(1, 1) gives "1 of 1 talk".
    /// </summary>
    public static string Talks(int counted, int total) =>
        string.Create(CultureInfo.InvariantCulture, $"{counted} of {total} {(total == 1 ? "talk" : "talks")}");

    /// <summary>
    /// The row's value while the voice is still being learned.
    /// </summary>
    public static string Learning(string talks) => "Learning your voice: " + talks + ".";

    /// <summary>
    /// The row's value once the talk count is met but the distinct-days count is
    /// not.
    /// </summary>
    public static string LearningDays(string talks, int moreDays) => moreDays != 1
        ? string.Create(CultureInfo.InvariantCulture, $"Learning your voice: {talks}. {moreDays} more days to go.")
        : "Learning your voice: " + talks + ". One more day to go.";

    /// <summary>
    /// The value while recognition is on before the voice is learned.
    /// </summary>
    public static string OnEarly(string talks) =>
        "On, while RALVALIA is still learning your voice (" + talks + ").";

    /// <summary>
    /// How the voice is learned, for the home note.
    /// </summary>
    public static string Help(int talks, int days)
    {
        // Help(5, 2) gives "RALVALIA learns your voice over 5 talks of a few minutes each, on at
        // least 2 different days. Your voice stays on this PC."
        var dates = talks == 1 ? "1 talk of a few minutes" : string.Create(CultureInfo.InvariantCulture, $"{talks} talks of a few minutes each");
        // When days is below 2, including zero or a negative value, the clause is dropped. Help(1,
        // 1) gives "RALVALIA learns your voice over 1 talk of a few minutes. Your voice stays on
        // this PC."
        var spread = days >= 2 ? string.Create(CultureInfo.InvariantCulture, $", on at least {days} different days") : "";
        // Plain interpolation is enough here because every piece is already a string.
        return $"RALVALIA learns your voice over {dates}{spread}. Your voice stays on {ThisComputer}.";
    }

    /// <summary>
    /// There is no singular form, so WordsFollowed(1, 1) gives "1 of 1 words followed."
    /// </summary>
    public static string WordsFollowed(int onTime, int total) =>
        string.Create(CultureInfo.InvariantCulture, $"{onTime} of {total} words followed.");

    /// <summary>
    /// The engine's reason codes for an accepted reading that was not enrolled.
    /// Known closed set; anything else is not named in the shell.
    /// </summary>
    public static string EnrolReason(string reason) => reason switch
    {
        "not-enough-speech" => "not enough speech",
        "reading-not-held" => "the reading was not followed closely enough",
        "no-model" => "the voice model is not ready",
        "store-failed" => "it could not be stored",
        _ => "",
    };

    /// <summary>
    /// The reading's subtitle once the microphone turned off during it.
    /// </summary>
    public const string MicrophoneOffSubtitle =
        "Turn it on in Windows Settings › Privacy & security › Microphone, then come back.";
    /// <summary>
    /// The capture stopped delivering sound.
    /// </summary>
    public const string InputLostTitle = "The microphone stopped sending sound.";
    /// <summary>
    /// This line names the ReadAgain button by its text, so it has to change whenever that constant
    /// does.
    /// </summary>
    public const string InputLostSubtitle =
        "Choose Read Again to start the read over.";
    /// <summary>
    /// The engine could not prepare voice following.
    /// </summary>
    public const string VoiceFollowingNotReadyTitle = "RALVALIA couldn't get voice following ready";
    public const string VoiceFollowingNotReadySubtitle =
        "Restart RALVALIA. If it keeps happening, install it again.";

    /// <summary>
    /// The sample read to enroll the voice, about thirty seconds long.
    /// </summary>
    public const string Sample =
        "Good presentations begin with a clear purpose, and every speaker "
        + "who prepares carefully can hold an audience from the first "
        + "sentence to the last. Speak slowly enough to be understood, look "
        + "up from the page whenever you can, and let short pauses give "
        + "your listeners time to think. When your voice is steady and your "
        + "message is simple, people remember what you said long after the "
        + "lights in the room go down.";
    public const string TrialText = "My own voice. My own pace.";
}
