/*
 * Five readiness states; the zero default is Ready, not Preparing.
 */
namespace RALVALIA.Core.Reading;

public enum ModelsReadiness
{
    Ready,
    Preparing,
    NotActivated,
    RestoreNeeded,
    RestoreFailed,
}
