/*
 * Three states for the copy; Absent is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum FreeTimeCopyState
{
    Absent,
    Damaged,
    Intact,
}
