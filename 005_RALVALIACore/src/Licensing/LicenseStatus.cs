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
    /// この状態で読めるか。Licensed / LicensedListOnly / Courtesy のときだけ読める。
    /// </summary>
    public bool AllowsReading => State is LicenseState.Licensed or LicenseState.LicensedListOnly or LicenseState.Courtesy;
    /// <summary>無料時間を使えるか。許可証の状態が None のときだけ。</summary>
    public bool CanUseFreeTime => State == LicenseState.None;

    /// <summary>
    /// FreshFor and GraceFor are not read by the members shown here.
    /// </summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(24);
    public static readonly TimeSpan GraceFor = TimeSpan.FromDays(30);

    /// <summary>
    /// With no claims, this state allows free time but not reading.
    /// </summary>
    public static readonly LicenseStatus None = new(LicenseState.None, null);
}
