namespace RALVALIA.Engine;

/// <summary>Engine output.</summary>
public abstract record EngineEvent;

/// <summary>A consecutive word run was lit.</summary>
public sealed record WordsLit(int First, int End, double Seconds) : EngineEvent;

/// <summary>The cursor moved to a word.</summary>
public sealed record CursorMoved(int Word) : EngineEvent;

/// <summary>State of one heard channel.</summary>
public sealed record HeardState(HeardChannel Channel, IReadOnlyList<(int First, int End)> Ranges, double Strength);

/// <summary>Words just heard, with optional JSON.</summary>
public sealed record WordsHeard(int First, int End, string? Json = null) : EngineEvent;

/// <summary>A scroll target, optionally tied to a word.</summary>
public sealed record ScrollTarget(double Offset, int Word = -1, string Reason = "") : EngineEvent;
