/*
 * Five results of a release attempt; NothingToRelease is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum DeactivationOutcome
{
    NothingToRelease,
    Released,
    ReleasePending,
    StorageFailed,
    TalkDeferred,
}
