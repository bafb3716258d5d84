/*
 * Fixed English labels for the setup check screen. They are all const strings, so callers compile
 * the text in and must be rebuilt after it changes.
 */
namespace RALVALIA.Core.Readiness;

public static class RepairKitCopy
{
    public const string Title = "Check My Setup";

    public const string Checking = "Checking…";

    public const string AllClear = "Every check passed.";

    public const string CheckAgain = "Check Again";

    public const string FixHint = "Runs this fix, then checks again.";

    public const string CheckAgainHint = "Runs every check again.";

    public const string Preparing = "Getting ready…";

    public const string CouldNotFinish = "Couldn’t finish";
}
