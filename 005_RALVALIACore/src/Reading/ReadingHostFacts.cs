namespace RALVALIA.Core.Reading;

/// <summary>
/// The single observation the reading surface shares, taken once per cue.
/// Each consumer enacts one axis at its own site; what renders from this is
/// only what decides which workspace is open. The record value identity is
/// what lets the two axes share one cue per change and stay silent between
/// changes without keeping their own prior values.
/// </summary>
public sealed record ReadingHostFacts
{
    public MicrophoneAccess Permission { get; init; }
    /// <summary>
    /// Record equality compares these strings by content, so rebuilding the same wording each cue
    /// gives an equal snapshot and no update.
    /// </summary>
    public string? DisplayIssue { get; init; }
    public string? BlockReason { get; init; }
    public bool StartFailed { get; init; }
    public bool Reconnecting { get; init; }
    public bool ReconnectingMicrophone { get; init; }
    public bool UncertainInput { get; init; }
    /// <summary>
    /// Every flag defaults to false, so an unset flag compares equal to a quiet one.
    /// </summary>
    public bool Holding { get; init; }

    /// <summary>
    /// Whether the recognized scripture reaches today's lines. A granted,
    /// idle ear over lines it cannot help with points the same way the
    /// microphone settings dot does at the same condition, rather than
    /// showing a riding confidence number that can never commit. False at
    /// the default value (unsampled and tests) so existing fact tables hold.
    /// </summary>
    public bool LinesCovered { get; init; }

    public bool InputKept { get; init; }

    public string? ResumeKey { get; init; }
    public string? PausedBlockLine { get; init; }
    public string? VoiceRevokedLine { get; init; }
    /// <summary>
    /// Null when stored models are not the reason. Otherwise the struct compares by kind and cause,
    /// so a changed cause alone makes a new snapshot even though tone never reads it.
    /// </summary>
    public IdleModelsReason? IdleModels { get; init; }
}
