namespace RALVALIA.Core.Licensing;

/// <summary>The outcome of the second, online entitlement check.</summary>
public sealed record SecondCheck(SecondCheckKind Kind, LicenseClaims? Claims)
{
    /// <summary>No online proof was retained and no usable cached proof exists.</summary>
    public static SecondCheck Absent { get; } = new(SecondCheckKind.Absent, null);

    /// <summary>A retained proof exists, but the current process could not verify it.</summary>
    public static SecondCheck Unverifiable { get; } = new(SecondCheckKind.Unverifiable, null);

    public static SecondCheck Verified(LicenseClaims claims) => new(SecondCheckKind.Verified, claims);
}

/// <summary>The one commercial-edition answer.</summary>
public static class ProFeatureGate
{
    /// <summary>The commercial tier the claims name, or null when none applies.</summary>
    public static CommercialTier? TierOf(LicenseClaims? claims) => claims switch
    {
        null => null,
        { Tier: "individual" } => CommercialTier.Individual,
        { Tier: "pro" } => CommercialTier.Pro,
        { Tier: "team" } => CommercialTier.Team,
        { Plan: "individual" } => CommercialTier.Individual,
        _ => null,
    };

    /// <summary>
    /// Only the Individual tier is refused. Null claims, Pro, Team and unrecognised tiers all pass.
    /// Tier is matched before Plan, so Tier "pro" with Plan "individual" gives Pro.
    /// </summary>
    public static bool Allows(LicenseClaims? claims)
        => TierOf(claims) is not CommercialTier.Individual;

    /// <summary>Local entitlement alone is not enough: the second check must allow it too.</summary>
    public static bool IsOpen(LicenseClaims? claims, SecondCheck secondCheck)
        => Allows(claims) && AllowsSecondCheck(secondCheck);

    /// <summary>
    /// Absent passes, and Unverifiable always refuses. Verified defers to the tier named in its
    /// claims.
    /// </summary>
    public static bool AllowsSecondCheck(SecondCheck token)
        => token.Kind switch
        {
            SecondCheckKind.Absent => true,
            SecondCheckKind.Unverifiable => false,
            _ => Allows(token.Claims),
        };
}
