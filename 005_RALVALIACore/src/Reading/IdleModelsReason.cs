namespace RALVALIA.Core.Reading;

/// <summary>
/// Why stored models do not back the session once the consumed grant has no
/// effect: the fold of the load outcome and the cause wording both the
/// workspace tone and the settings dot share, so they cannot re-derive
/// different readings of the same fact. Non-null on a granted, idle ear whose
/// participant records no model available.
/// </summary>
public readonly record struct IdleModelsReason(IdleModelsKind Kind, string? Cause = null);
