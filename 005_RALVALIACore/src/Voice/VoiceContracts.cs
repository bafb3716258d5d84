/*
 * Declares the contracts for voice recognition and guided reading: failure reason strings and step
 * and verdict enums. It also declares sinks and feeds that report a reading's progress, a
 * prompter, a launcher, and a control surface whose commands each return a status. IVoiceTransport
 * carries commands as JSON text and reads back a JSON snapshot.
 */
using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Voice
{
    /// <summary>
    /// Holds four strings shared with FirstReadFailureReason, plus no-words, reading-stopped and
    /// unavailable.
    /// </summary>
    public static class GuidedFailureReason
    {
        public const string NoWords = "no-words";
        public const string ReadingRefused = "reading-refused";
        public const string ListenerError = "listener-error";
        public const string InputLost = "input-lost";
        public const string ReadingStopped = "reading-stopped";
        public const string Unavailable = "unavailable";
        public const string NeedsPermission = "needs-permission";
    }

    public enum GuidedReadAction { Begin, Finish, Cancel }

    public enum GuidedReadingKind { Idle, Listening, Finished, Failed }

    public enum GuidedStep { VoiceIntro, VoiceReading, VoiceTrial, Done }

    public enum GuidedVerdictKind { NotLit, LitUnheard, Premature, OnTime, Late }

    public enum GuidedVoiceAccess { Ready, Preparing, RequiresPro }

    public interface IDefaultCaptureEndpoint
    {
        string CurrentId();
    }

    public interface IGuidedEnrolmentSink
    {
        /// <summary>
        /// Besides start, finish and cancel, this sink hears ReadingWillBegin and
        /// ReadingBeginSettled. Its ReadingFinished takes only an accept flag, unlike the
        /// first-read enrolment's score.
        /// </summary>
        void ReadingWillBegin();
        void ReadingBeginSettled();
        void ReadingStarted();
        void ReadingFinished(bool accept);
        void ReadingCancelled();
    }

    public interface IGuidedPrompter
    {
        void Open(ReadingSession session, Action closed);
        void Close();
    }

    public interface IGuidedReadingFeed
    {
        event Action<GuidedFeedEvent> Event;
        IReadOnlyList<int> CountedWords(string script);
        Task<GuidedFeedStart> BeginAsync(string script);
        IReadOnlyDictionary<int, GuidedWordLight> End();
    }

    public interface IGuidedSession
    {
        GuidedSessionState State { get; }
        event Action<GuidedSessionState> Updated;
        void Start(string script);
        GuidedReadingResult Stop();
    }

    public interface IGuidedVoiceLauncher
    {
        bool IsOpen { get; }
        void BringToFront();
        void Open();
    }

    public interface IVoiceControl
    {
        VoiceSnapshot ReadVoice();
        VoiceCommandStatus SetRecognition(VoiceRecognitionSetting setting);
        VoiceCommandStatus ForgetVoice();
        VoiceCommandStatus SetInputRoute(string endpointId);
        VoiceCommandStatus GuidedRead(GuidedReadAction action, bool accept = false);
        VoiceCommandStatus Replacement(VoiceReplacementStep step);
    }

    public interface IVoiceDialogs
    {
        Task<bool> ConfirmForgetAsync();
        Task<bool> ConfirmReplaceAsync();
        Task InformBusyAsync();
    }

    public interface IVoiceNoteStore
    {
        /// <summary>
        /// A constant in an interface is static: read it as IVoiceNoteStore.Key, since implementing
        /// classes don't gain it as a member.
        /// </summary>
        public const string Key = "RALVALIAVoiceRecognitionNoteShown.v1";
        bool Shown { get; }
        void MarkShown();
        void Reset();
    }

    public interface IVoiceTransport
    {
        /// <summary>
        /// Send returns an int rather than a VoiceCommandStatus, while IVoiceControl's methods
        /// return the enum.
        /// </summary>
        int Send(string commandJson);
        string ReadSnapshotJson();
    }

    /// <summary>
    /// Ok is 0, so a default status reads as Ok.
    /// </summary>
    public enum VoiceCommandStatus { Ok, Refused, Rejected, Failed }

    public enum VoiceGateMode { Off, Shadow, On }

    public enum VoiceModeSource { LaunchArgument, Setting, Rule }

    public enum VoiceRecognitionSetting { Automatic, On, Off }

    public enum VoiceReplacementStep { Begin, End, ArmReading, DisarmReading }
}
