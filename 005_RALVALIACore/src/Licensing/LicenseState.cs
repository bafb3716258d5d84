/*
 * Sixteen license states, with the five Trial values last; None is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum LicenseState
{
    None,
    Active,
    Grace,
    OfflineTooLong,
    Expired,
    Revoked,
    Unreadable,
    AnotherPc,
    UnknownSigner,
    Courtesy,
    CourtesyAhead,
    TrialNeedsRenewal,
    TrialActive,
    TrialLastDay,
    TrialGrace,
    TrialEnded,
}
