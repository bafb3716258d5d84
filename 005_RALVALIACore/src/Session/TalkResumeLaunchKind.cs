/*
 * Launch choices of none, an offer, or a safe start; None is the default.
 */
namespace RALVALIA.Core.Session;

public enum TalkResumeLaunchKind
{
    None,
    Offer,
    SafeStart,
}
