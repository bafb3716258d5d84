/*
 * Thirteen results of a license check; NothingToCheck is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum CheckOutcome
{
    NothingToCheck,
    Verified,
    Unreachable,
    UpdateRequired,
    Revoked,
    Expired,
    NotFound,
    NotActivated,
    Kept,
    Malformed,
    Superseded,
    StorageFailed,
    SeatReleased,
}
