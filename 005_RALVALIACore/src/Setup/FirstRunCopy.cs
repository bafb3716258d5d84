namespace RALVALIA.Core.Setup;

/// <summary>
/// Every word the first run puts in front of the user, in one place and already
/// decided. Window building and code-behind both read it, so the copy cannot
/// drift between the two, and so the strings can be checked as strings.
/// </summary>
public static class FirstRunCopy
{
    /// <summary>
    /// These strings are const, so their values are copied into any assembly that reads them. After
    /// a change, those callers must be rebuilt as well.
    /// </summary>
    public const string WindowName = "RALVALIA setup";

    public const string WelcomeTitle = "At your pace.";
    public const string WelcomeSub = "You speak. RALVALIA follows.";
    public const string WelcomeBegin = "Begin";

    public const string VoiceTitle = "A voice to remember.";
    /// <summary>
    /// This promises that the voice is learned during the first prompter read. Change it together
    /// with the flow if that ever stops being true.
    /// </summary>
    public const string VoiceOptionalSub = "RALVALIA learns your voice during your first reading in the prompter. You can also try a short sample now.";
    public const string ContinueToScripts = "Continue to My Scripts";
    public const string ReadSample = "Read a Sample…";
    public const string OptionalSampleCaption = "Optional sample · 30 s · English";
    /// <summary>
    /// This sits with MicSub in saying the voice stays on this PC. Keep the two in step.
    /// </summary>
    public const string VoiceStaysCaption = "Your voice stays on this PC.";
    public const string VoicePreparingTitle = "Getting your voice ready.";
    public const string VoicePreparingSub = "RALVALIA is preparing voice following on this PC. You can continue to your scripts while it finishes.";
    public const string VoiceRepairTitle = "Let’s get voice following ready.";
    public const string VoiceRepairSub = "Voice following needs attention before you can read. Check My Setup shows the next step. Your scripts are ready to use.";
    public const string SettingUpVoice = "Setting up voice following…";
    public const string CheckMySetup = "Check My Setup…";

    // The microphone: asked for, denied, managed by someone else, or missing.
    public const string MicTitle = "Let’s hear you.";
    /// <summary>
    /// This repeats the on-PC promise in shorter form.
    /// </summary>
    public const string MicSub = "Your voice stays here.";
    public const string AllowMicrophone = "Enable Microphone";
    public const string DeniedTitle = "Allow your microphone.";
    /// <summary>
    /// The › separators and the curly apostrophes used through this file are literal characters.
    /// Check them as such wherever the strings are compared.
    /// </summary>
    public const string DeniedSub = "Turn it on in Settings › Privacy & security › Microphone, then come back.";
    public const string OpenSettings = "Open Privacy Settings";
    public const string ManagedTitle = "Microphone access is managed on this PC.";
    public const string ManagedSub = "Ask your administrator to allow RALVALIA to use the microphone, then come back.";
    public const string UnavailableTitle = "No microphone found.";
    public const string UnavailableSub = "Connect a microphone to continue.";
    public const string TryAgain = "Try Again";
    public const string ContinueWithoutMicrophone = "Continue Without the Microphone";

    // The read itself, and the ways it can stop.
    public const string ReadInPrompter = "Read in your prompter.";
    /// <summary>
    /// Listening is only shown where FirstReadFlow.Listens is true, that is, at the Reading step.
    /// </summary>
    public const string Listening = "Listening…";
    public const string NotHeard = "RALVALIA hasn’t heard you yet.";
    public const string Paused = "Paused";
    public const string ChooseResume = "Choose Resume in RALVALIA.";
    /// <summary>
    /// Tells the user the read restarts from the top when the grant comes back. The flow code has
    /// to match that promise.
    /// </summary>
    public const string ReadStartsAgain = "Microphone access is back on. The read starts again from the top.";
    public const string DoThisLater = "Do This Later";
    public const string ReadingFailed = "The reading stopped.";
    public const string ReadingFailedModel = "Voice following isn’t ready yet.";
    public const string ReadingFailedModelSub = "Check My Setup shows what needs attention. You can continue to your scripts and try My Voice later.";
    public const string InputLost = "The microphone stopped sending sound.";
    public const string InputLostSub = "Choose Read Again to start the read over, or Check My Setup… to choose another microphone.";
    public const string RetryReady = "Ready to try your voice again.";
    public const string RetryReadySub = "Read the sample in the prompter when you’re ready.";
    public const string ReadAgain = "Read Again";

    public const string NowYours = "Now bring your own words.";
    public const string TrySample = "Try a Sample";
    public const string WriteScript = "Write a Script";
    public const string ImportFile = "Import a File…";

    // What a first read resolves to, and what is said when it slips.
    public const string FirstReadFinished = "You’ve finished the first read.";
    /// <summary>
    /// These three correspond to Kept, AlreadyKept and NotKept from FirstReadFlow.Voice; None says
    /// none of them.
    /// </summary>
    public const string EnrolStored = "Your voice is saved.";
    public const string EnrolExists = "Your voice is already saved.";
    public const string EnrolNotStored = "Voice not saved";
    public const string CouldNotFollow = "RALVALIA couldn’t follow this read. You can set up your voice later in Settings.";
    public const string VoiceLater = "You can set up your voice later in Settings.";
    /// <summary>
    /// This carries the product name RALVALIA Pro, while ActivateLicence spells it License. Both are
    /// shown exactly as written here.
    /// </summary>
    public const string LicenceNeeded = "Reading with RALVALIA needs RALVALIA Pro. Your scripts and slides stay yours to open and export.";
    /// <summary>
    /// The seven-day trial is stated only here. If the trial length changes, this text must change
    /// with it.
    /// </summary>
    public const string LicenceFreeHours = "After your 7-day trial, a licence keeps RALVALIA following your voice.";
    public const string ActivateLicence = "Activate License…";

    /// <summary>
    /// Accelerators, in the form an accelerator key is written for UI
    /// automation. A read of the sample is Ctrl+R.
    /// </summary>
    public const string ReadSampleKey = "Ctrl+R";

    /// <summary>Leave the voice window without listening: Alt+Enter.</summary>
    public const string QuietExitKey = "Alt+Enter";

    /// <summary>Read the sample again.</summary>
    public const string ReadAgainKey = "Ctrl+R";

    /// <summary>
    /// ReadSampleKey and ReadAgainKey are both Ctrl+R, so any one window should carry only one of
    /// them. The keys below must stay clear of that and of each other.
    /// </summary>
    public const string CheckSetupKey = "Ctrl+K";
    public const string WriteKey = "Ctrl+N";
    public const string ImportKey = "Ctrl+I";
    public const string ActivateKey = "Ctrl+L";

    /// <summary>Appends the shortcut to a command's own words, so the name a
    /// sighted user reads and the name a screen reader announces are the same
    /// string — and both carry the key.</summary>
    public static string WithKey(string label, string key) => label + "  " + key;
}
