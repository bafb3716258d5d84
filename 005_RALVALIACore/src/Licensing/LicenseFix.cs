/*
 * Seven remedies for a license problem; None is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum LicenseFix
{
    None,
    Activate,
    CheckNow,
    Renew,
    ActivateThisPc,
    TryAgain,
    DownloadLatest,
}
