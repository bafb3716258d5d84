namespace RALVALIA.Core.Diagnostics;

/// <summary>One thing the monitor noticed.</summary>
/// <remarks>
/// Carries the kind of gap, how long it lasted, the declared long step (if any)
/// and the small <see cref="Context"/> sampled when it happened.
/// </remarks>
public sealed record HangEvent(
    HangEventKind Kind,
    double GapSeconds,
    string? DeclaredStep,
    IReadOnlyDictionary<string, string> Context);
