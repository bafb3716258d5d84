namespace RALVALIA.Core.Prompter;

/// <summary>
/// Tab names Continue-from-here exactly where a band is shown on the active
/// take surface and no command modifier is held: a first press clicks, a
/// repeat is consumed. Every other state passes through to ordinary Tab
/// handling.
/// </summary>
public static class FarKeys
{
    /// <summary>
    /// Command wins over everything, so command-Tab always passes through to ordinary handling.
    /// </summary>
    public static FarTabResult Tab(bool takeActive, bool command, bool isRepeat,
        bool bandShown)
    {
        if (!takeActive || command || !bandShown)
        {
            return FarTabResult.PassThrough;
        }
        // A held key clicks only once; later repeats are swallowed so they do not reach ordinary
        // Tab handling.
        return isRepeat ? FarTabResult.Consumed : FarTabResult.Click;
    }
}
