using System.Text;

namespace RALVALIA.Engine;

/// <summary>Causes reported when a session ends.</summary>
public static class EndedCause
{
    /// <summary>The host intentionally ended the session.</summary>
    public const string User = "user";

    /// <summary>Whether an engine completion cause has already delivered its last word.</summary>
    public static bool IsAtLastWord(string? cause) => cause is "terminal" or "autofinish" or "terminal_hold_end";
}

/// <summary>The engine's externally-visible lifecycle completed a start or ended.</summary>
public sealed record StateChanged(EngineState State, string? Cause = null) : EngineEvent
{
    /// <summary>
    /// Replaces the compiler-generated member list, so ToString prints only State and, when
    /// present, Cause, in the form "StateChanged { State = X, Cause = user }".
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        builder.Append("State = ").Append(State);
        // A null Cause is left out entirely rather than printed as an empty value.
        if (Cause != null)
            builder.Append(", Cause = ").Append(Cause);
        // Returning true tells the record's ToString that members were written, so it wraps them
        // in braces with surrounding spaces.
        return true;
    }
}

/// <summary>A fatal or actionable engine error.</summary>
public sealed record EngineError(int Code, string Message) : EngineEvent;

/// <summary>A low-volume diagnostic notice.</summary>
public sealed record EngineNotice(string Kind, string Json) : EngineEvent
{
    /// <summary>
    /// Kinds are compared as strings, so a notice must carry exactly "7", "10" or "12" to match
    /// these constants.
    /// </summary>
    public const string PhaseKind = "7";
    public const string StatusKind = "10";
    public const string JsonKind = "12";
}

/// <summary>Audio heartbeat.</summary>
public sealed record EngineHeartbeat(long Count, double? LagSeconds = null, double? DroppedSeconds = null) : EngineEvent;

/// <summary>Host-facing facts as measured by the engine when this event is emitted.</summary>
public sealed record PhaseFacts(
    string Phase, int Word, long? SinceAudioNanoseconds, bool Prestart, bool AdLib, long? AdLibSinceAudioNanoseconds, int? AdLibCursor,
    bool Silent, long? SilentSinceAudioNanoseconds, RecognitionHealth Health, string? LaneTruth, double? StretchSeconds, bool InputSilent, bool Finishing)
{
    /// <summary>
    /// Shared start value: reading phase at word 0 with nominal health, every optional clock or
    /// cursor fact null and every flag false.
    /// </summary>
    public static PhaseFacts Initial { get; } = new("reading", 0, null, false, false, null, null, false, null, RecognitionHealth.Nominal, null, null, false, false);
}

/// <summary>Discrete read-along status with causal audio-clock facts.</summary>
public sealed record PhaseChanged(PhaseFacts Facts) : EngineEvent;

/// <summary>First transition to live audio.</summary>
public sealed record FirstAudio(double ConsumedSeconds) : EngineEvent;
