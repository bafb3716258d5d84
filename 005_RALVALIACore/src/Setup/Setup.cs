/*
 * Declares the states and service contracts of first-run setup and the first read: steps, model
 * tier choices, microphone and engine states, failure kinds and the actions offered on failure. It
 * also declares hosts that start a take and show the prompter. The enums carry state between the
 * page and its services, while the interfaces hide platform actions, stored completion and tier
 * measurement.
 */
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Voice;

namespace RALVALIA.Core.Setup
{
    public enum FirstRunStep { Welcome, Microphone, Preparing, Reading, Done }

    public enum ModelTier { Standard, Light }

    /// <summary>
    /// Automatic leaves the tier undecided here; Standard and Light name the two ModelTier values.
    /// </summary>
    public enum ModelTierPreference { Automatic, Standard, Light }

    public enum VoiceAccess { Preparing, NeedsRepair, Ready }

    public enum ModelTierWarning { None, Tight, TooSlow }

    public enum LibraryHandOffCommand { NewScript, ImportFile }

    /// <summary>
    /// These strings are the same text as four of GuidedFailureReason's, so keep both sets in step
    /// if one changes.
    /// </summary>
    public static class FirstReadFailureReason
    {
        public const string NeedsPermission = "needs-permission";
        public const string InputLost = "input-lost";
        public const string ReadingRefused = "reading-refused";
        public const string ListenerError = "listener-error";
    }

    public enum FirstReadStep { ReadThisAloud, Microphone, GettingReady, Reading, NowYours, Left }

    public enum FirstReadFailure { None, Microphone, InputLoss, Model }

    public enum FirstReadReading { Idle, Listening, Finished, Failed }

    public enum FirstReadHint { None, Listening, NotHeard, Paused }

    public enum FirstReadVoice { None, Kept, AlreadyKept, NotKept }

    public enum FirstReadMicrophone { Asking, Granted, Denied, Restricted, Unavailable }

    public enum FirstReadTakeEnd { LastWord, Stopped, InputLost, Failed, PermissionLost }

    public enum FirstReadFailureAction { OpenSettings, ReadAgain, CheckMySetup }

    public enum EngineReadiness { Preparing, Ready, Failed }

    public interface IMicrophoneAccessSource
    {
        MicrophoneAccess Access { get; }
        bool HasInputDevice { get; }
    }

    public interface ISetupAssistantRecord
    {
        bool IsCompleted { get; }
        void MarkCompleted();
    }

    public interface ISetupActions
    {
        void OpenMicrophonePrivacySettings();
        void OpenCheckMySetup();
        void OpenLicence();
    }

    public interface IModelTierSettings
    {
        ModelTierRecord Record { get; }
        ModelTierDecision Current { get; }
        event System.Action Changed;
        System.Threading.Tasks.Task MeasureAgainAsync();
    }

    public interface IFirstReadTakeHost
    {
        System.Threading.Tasks.Task<FirstReadBegin> BeginAsync(FirstReadTakeRequest request);
    }

    public interface IFirstReadPrompter
    {
        /// <summary>
        /// Open takes a callback for when the prompter closes, besides the explicit Close.
        /// </summary>
        void Open(ReadingSession session, System.Action closed);
        void Close();
    }
}
