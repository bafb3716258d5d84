namespace RALVALIA.Core.Library;

/// <summary>
/// A <c>{ Start, Length }</c> range in UTF-16 code units.
/// </summary>
public readonly record struct Utf16Range(int Start, int Length)
{
    /// <summary>
    /// One past the last unit, e.g. Start 4 and Length 3 give End 7.
    /// </summary>
    public int End => Start + Length;
}
