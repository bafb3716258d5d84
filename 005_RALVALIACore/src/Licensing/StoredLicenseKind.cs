/*
 * A stored license slot holds nothing, a token, or something unreadable.
 */
namespace RALVALIA.Core.Licensing;

public enum StoredLicenseKind
{
    Empty,
    Token,
    Unreadable,
}
