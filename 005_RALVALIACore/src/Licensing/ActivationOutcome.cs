/*
 * Eighteen outcomes of an activation attempt. Activated is zero, so an unset value reads as
 * success.
 */
namespace RALVALIA.Core.Licensing;

public enum ActivationOutcome
{
    Activated,
    KeyShape,
    NotFound,
    SeatsFull,
    Revoked,
    Expired,
    Unreachable,
    Unverified,
    StorageFailed,
    LinkInvalid,
    LinkExpired,
    UpdateRequired,
    LinkUpdateRequired,
    Superseded,
    TalkDeferred,
    LinkTalkRetry,
    LinkTalkDeferred,
    NewTrialsLimited,
}
