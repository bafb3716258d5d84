/*
 * Lists the states an update check can be in.
 */
namespace RALVALIA.Core.Updates
{
    public enum UpdateCheckStatus { Idle, Checking, UpToDate, Unavailable, Ready, InstallOnQuit }
}
