/*
 * Two reasons a review can fail: incomplete capture or an unreadable record.
 */
namespace RALVALIA.Core.Done;

public enum ReviewFailure
{
    IncompleteCapture,
    UnreadableRecord,
}
