namespace RALVALIA.Core.Prompter;

/// <summary>
/// The place line's accessibility: its label, its action's name, its value
/// and its announcement, and whether the cursor announcer may speak.
/// </summary>
public static class FarAccess
{
    // Accessibility names: the announcement carries the label and value, and
    // the action's name says what activating it does.
    public const string Label = "Where RALVALIA hears you";
    public const string ActionLabel = "Continue from here";

    /// <summary>
    /// The value and the place words are both cut to five words; PlaceWords asks for exactly this
    /// many.
    /// </summary>
    public const int ValueWordCount = 5;

    /// <summary>
    /// An empty sequence gives an empty value. Take never reads past the fifth word.
    /// </summary>
    public static string Value(IEnumerable<string> words)
    {
        // Throws on a null sequence, while Announcement maps null to a null announcement before
        // reaching this.
        ArgumentNullException.ThrowIfNull(words);
        return string.Join(' ', words.Take(ValueWordCount));
    }

    /// <summary>
    /// The shown announcement: the label followed by the place's first five
    /// words; null while there are no place words.
    /// </summary>
    public static string? Announcement(IEnumerable<string>? placeWords) =>
        placeWords is null ? null : $"{Label}: {Value(placeWords)}";

    /// <summary>
    /// The cursor announcer stays silent while rendering only with
    /// accessibility on.
    /// </summary>
    public static bool CursorAnnouncerAllowed(bool renderOnly, bool accessOn = true) =>
        !(renderOnly & accessOn);
}

/// <summary>
/// The place line's named action and its invocations: the native caller
/// supplies the band, the words, the shown flag and the click.
/// </summary>
public sealed class FarAccessHandler(
    Func<int?> band,
    Func<WordRun, IReadOnlyList<string>> words,
    Func<bool> placeShown,
    Action click)
{
    /// <summary>
    /// The shown band's five placement words; null when there is no band.
    /// </summary>
    public IReadOnlyList<string>? PlaceWords() =>
        band() is { } start ? words(new WordRun(start, start + FarAccess.ValueWordCount)) : null;

    /// <summary>
    /// Activation runs the same click as tapping the block. True exactly when
    /// the click was invoked; false while the block is not shown.
    /// </summary>
    public bool Activate()
    {
        // Activation on a hidden block is refused without clicking, matching the tap route's miss.
        if (!placeShown())
        {
            return false;
        }
        click();
        return true;
    }
}
