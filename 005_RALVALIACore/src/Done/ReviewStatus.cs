/*
 * Four review states; Idle is the zero default.
 */
namespace RALVALIA.Core.Done;

public enum ReviewStatus
{
    Idle,
    Pending,
    Ready,
    Unavailable,
}
