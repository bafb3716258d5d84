namespace RALVALIA.Presentation;

/// <summary>
/// Whether the line that points a new user at the Prompter is shown. It is
/// shown only while that is not yet done, a script is loaded, and nothing is
/// running.
/// </summary>
public static class FirstPrompterLine
{
    /// <summary>
    /// All three conditions must hold. Once the line is done, it never shows again, whatever the
    /// script or running state is.
    /// </summary>
    public static bool Shows(bool done, bool hasScript, bool idle) => !done && hasScript && idle;
}
