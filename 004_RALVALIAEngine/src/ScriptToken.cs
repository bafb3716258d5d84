namespace RALVALIA.Engine;

/// <summary>
/// A script token: Start/Length are UTF-16 code-unit offsets into the exact
/// string passed to the engine; End is exclusive (= Start + Length).
/// Text is the surface form (null for degraded fallback splitting).
/// </summary>
public readonly record struct ScriptToken(int Index, int Start, int Length, string? Text = null)
{
    /// <summary>
    /// An exclusive end, e.g. Start 4 and Length 3 give End 7.
    /// </summary>
    public int End => Start + Length;
}
