namespace RALVALIA.Contracts
{
    // The host-facing vocabulary the engine files import; the types themselves live in
    // RALVALIA.Engine, where every other part names them.
}

namespace RALVALIA.Engine
{
    /// <summary>The shape of one pushed audio block: frames per second and interleaved channels.</summary>
    public readonly record struct AudioFormat(int SampleRate, int Channels)
    {
        /// <summary>16 kHz mono, the only format the v0 C API takes.</summary>
        public static AudioFormat Mono16k { get; } = new(16000, 1);
    }

    /// <summary>Why a take was paused; the wire word is in <see cref="EngineCommands.Pause"/>.</summary>
    public enum PauseCause
    {
        User,
        Sleep,
        Session,
        KeepTalk,
        /// <summary>Keep-talk recovery gave up: a keep-talk pause on the wire.</summary>
        RecoveryExhausted = KeepTalk,
    }

    /// <summary>Why a take was resumed; the wire word is in <see cref="EngineCommands.Resume"/>.</summary>
    public enum ResumeCause { User, Wake, KeepTalk }

    /// <summary>Why capture stopped; the wire word is in <see cref="EngineCommands.CauseName"/>.</summary>
    public enum CaptureStopCause
    {
        EngineStopped,
        AudioInputSilent,
        FormatChanged,
        SystemWake,
        /// <summary>The capture endpoint failed or went away: its audio engine stopped.</summary>
        EndpointFault = EngineStopped,
    }

    /// <summary>The input-volume event kinds of <see cref="EngineCommands.InputVolume"/>.</summary>
    public enum InputVolumeEventKind
    {
        TalkStart,
        CaptureStart,
        Level,
        OwnWriteBegin,
        OwnWriteEnd,
        /// <summary>No level known: a level event carrying no db.</summary>
        Cleared = Level,
    }

    /// <summary>What invoked a far click; the wire word is in <see cref="FarClickOriginWire"/>.</summary>
    public enum FarClickOrigin
    {
        Pointer,
        Key,
        Accessibility,
        /// <summary>The Tab key.</summary>
        Tab = Key,
        /// <summary>The accessibility Invoke of the far band.</summary>
        AccessKey = Accessibility,
    }

    /// <summary>What a far band asks of the display.</summary>
    public enum FarAction { Idle, Search, Hold, Hide }

    /// <summary>Which way the far band lies from the cursor.</summary>
    public enum FarDirection
    {
        Forward,
        Backward,
        Ahead = Forward,
    }

    /// <summary>How strongly the far band is shown.</summary>
    public enum FarLevel { Marked, Faint }

    /// <summary>Why the far band was hidden.</summary>
    public enum FarHideReason { Landed, Finished, ContinuationLanded, LingeredOut }

    /// <summary>The engine's lifecycle state; the native state event carries its number.</summary>
    public enum EngineState
    {
        Unknown,
        Idle,
        Listening,
        Paused,
        Finishing,
        Ended,
        Failed,
        Stopped = Ended,
        Done = Ended,
    }

    /// <summary>
    /// A heard channel; the first four are veils, in ReadingProgress's order, and the hearing
    /// cue comes last.
    /// </summary>
    public enum HeardChannel
    {
        SpeechRealized,
        Voice,
        Typed,
        UnheardCaption,
        HearingCue,
        /// <summary>The one range older engines report, heard as voice.</summary>
        Primary = Voice,
    }

    /// <summary>How well recognition follows the reader.</summary>
    public enum RecognitionHealth
    {
        Vocal,
        Failing,
        Lost,
        Nominal = Vocal,
    }

    /// <summary>The keep-talk recovery state of a <see cref="KeepTalkProgress"/>.</summary>
    public enum KeepTalkRecovery { Idle, Recovering, Held, Degraded }

    /// <summary>What a take is: a talk (dictation) or a practice.</summary>
    public enum TakeKind
    {
        Talk,
        Practice,
        PracticeRun = Practice,
        OrdinaryRead = Talk,
    }

    /// <summary>An engine that takes a <see cref="TakeStart"/> for its next start.</summary>
    public interface ITakeStartEngine
    {
        void ConfigureNextStart(TakeStart start);
    }

    /// <summary>An engine that loads scripts with the reader's learning.</summary>
    public interface IScriptLearningEngine
    {
        /// <summary>What the loaded table was learned under, or null.</summary>
        ScriptLearningInfo? ScriptLearningInfo { get; }

        /// <summary>Supplies the learning for a loaded table's hash.</summary>
        Func<string, ScriptLearningPayload?>? LearningPayloadProvider { get; set; }

        /// <summary>Makes the next load run even for the same script.</summary>
        void InvalidateScriptLearning();
    }

    /// <summary>The engine's slide-sync exports.</summary>
    public interface ISlideSyncNative
    {
        int Attach(IEngine engine, string planJson);
        int Command(IEngine engine, string commandJson);
        void Detach(IEngine engine);
    }

    /// <summary>The host's answers to the native Slides engine's platform requests.</summary>
    public interface ISlidesPlatformCallbacks
    {
        byte[]? MeasureText(ReadOnlySpan<byte> requestJson);
        byte[]? ImageInfo(ReadOnlySpan<byte> requestJson);
        byte[]? Rasterize(ReadOnlySpan<byte> requestJson);
    }

    /// <summary>A parsed far band.</summary>
    public sealed record FarBandChanged(FarBand Band) : EngineEvent;

    /// <summary>The engine's main skip run, from its far band; null ends mean none.</summary>
    public sealed record FarMainSkipChanged(int? From, int? To) : EngineEvent;
}
