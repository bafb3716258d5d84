namespace RALVALIA.Core.Setup;

using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

/// <summary>The calm test run with an invented voice, inside the welcome step. It runs through a
/// real reading session, so its words turn to gold by the engine's own judgement and its
/// microphone indicator is the same signal the prompter shows.</summary>
/// <param name="Script">The words to read, which the caller keeps.</param>
/// <param name="Title">This sitting's invented name.</param>
public sealed record FirstReadTakeRequest(string Script, string Title);

/// <summary>What starting a first-read take produced: the take, or the calm reason one could not
/// run. When no reading engine exists the welcome step cannot be completed, and it says so in
/// words rather than through an error dialog.</summary>
/// <param name="Take">The take, or null when it was refused.</param>
/// <param name="RefusedReason">A calm reason code when it was refused, otherwise null.</param>
public readonly record struct FirstReadBegin(IFirstReadTake? Take, string? RefusedReason)
{
    /// <summary>A take that started. The caller owns it and must end it exactly once.</summary>
    public static FirstReadBegin Started(IFirstReadTake take) => new(take, null);

    /// <summary>A refusal with a calm reason code the screen maps to words.</summary>
    public static FirstReadBegin Refused(string reason) => new(null, reason);
}
