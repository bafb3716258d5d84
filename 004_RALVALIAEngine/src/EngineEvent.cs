/*
 * Declares immutable positional event records that derive from EngineEvent and compare by value,
 * plus an exception that carries a numeric code alongside its message.
 */
namespace RALVALIA.Engine;

using System;
using System.Text.Json.Serialization;

// ---------------------------------------------------------------------------
// Events — raised by engine
// ---------------------------------------------------------------------------

public sealed record KeepTalkPauseResume(string Cause, int Attempt, bool Settle, long Token) : EngineEvent;
public sealed record KeepTalkHold(string Cause, string Reason) : EngineEvent;
public sealed record KeepTalkProgress(KeepTalkRecovery State, string Cause, int Attempt) : EngineEvent;

/// <summary>
/// The message goes to the base Exception, and code is captured once into the get-only Code
/// property.
/// </summary>
public sealed class EngineException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
