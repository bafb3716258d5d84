namespace RALVALIA.Core.Setup;

/// <summary>Which model the engine must run now, the warning the user is shown, the reasoning note
/// with it (what <see cref="ModelTierRecord"/> stores of it), and whether the light model must be
/// fetched first.</summary>
public sealed record ModelTierDecision(ModelTier Tier, ModelTierWarning Warning, string? Reason, bool NeedsLightModel = false);
