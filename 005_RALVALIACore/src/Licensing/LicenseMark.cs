/*
 * Marks a license as revoked or expired, with None as the default.
 */
namespace RALVALIA.Core.Licensing;

public enum LicenseMark
{
    None,
    Revoked,
    Expired,
}
