namespace RALVALIA.Core.Licensing;

/// <summary>
/// 許可証の現在の状態と、そこから導かれる可否。可否はここで一箇所に決める。
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseClaims? Claims,
    bool Resettable = false,
    DateTimeOffset? CourtesyEnds = null)
{
    /// <summary>
    /// この状態で読めるか。Active / Grace / Courtesy のときだけ読める。
    /// </summary>
    public bool AllowsReading => State is LicenseState.Active or LicenseState.Grace or LicenseState.Courtesy;
    /// <summary>無料時間を使えるか。許可証の状態が None のときだけ。</summary>
    public bool CanUseFreeTime => State == LicenseState.None;

    /// <summary>
    /// A check younger than FreshFor is Active; up to GraceFor it is Grace; older, OfflineTooLong.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(24);
    public static readonly TimeSpan GraceFor = TimeSpan.FromDays(30);

    /// <summary>
    /// The state the claims alone give at <paramref name="now"/>. Trial claims (FreeSeconds set)
    /// give None, free time, until they end, then TrialNeedsRenewal; other claims give Expired at
    /// their expiry, else Active, Grace or OfflineTooLong by the age of their last check.
    /// </summary>
    public static LicenseStatus Of(LicenseClaims claims, DateTimeOffset now)
    {
        if (claims.FreeSeconds is not null)
            return new(now < claims.ExpiresAt ? LicenseState.None : LicenseState.TrialNeedsRenewal, claims);
        if (now >= claims.ExpiresAt)
            return new(LicenseState.Expired, claims);
        var age = now - claims.CheckedAt;
        return new(age <= FreshFor ? LicenseState.Active : age <= GraceFor ? LicenseState.Grace : LicenseState.OfflineTooLong, claims);
    }

    /// <summary>
    /// With no claims, this state allows free time but not reading.
    /// </summary>
    public static readonly LicenseStatus None = new(LicenseState.None, null);
}
