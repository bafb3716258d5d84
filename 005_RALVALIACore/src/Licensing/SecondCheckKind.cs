/*
 * Three results of a second check; Absent is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum SecondCheckKind
{
    Absent,
    Unverifiable,
    Verified,
}
