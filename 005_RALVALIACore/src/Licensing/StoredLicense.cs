namespace RALVALIA.Core.Licensing;

/// <summary>
/// Unreadable is kept apart from Empty so a read fault is not taken as having no licence.
/// </summary>
public enum StoredLicenseKind { Empty, Token, Unreadable }

/// <summary>What the on-disk activation record holds: nothing, a token, or the fault that kept
/// it from being read.</summary>
public sealed record StoredLicense(StoredLicenseKind Kind,
    string? Token,
    StoreFault Fault)
{
    /// <summary>
    /// Of and Empty always carry StoreFault.None; only Failed carries a fault, and it never carries
    /// a token.
    /// </summary>
    public static StoredLicense Of(string token) => new(StoredLicenseKind.Token, token, StoreFault.None);

    public static StoredLicense Failed(StoreFault fault) =>
        new(StoredLicenseKind.Unreadable, null, fault);

    public static readonly StoredLicense Empty = new(StoredLicenseKind.Empty, null, StoreFault.None);
}
