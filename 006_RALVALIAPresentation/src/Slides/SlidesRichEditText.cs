namespace RALVALIA.Presentation.Slides;

/// <summary>Same story text whether typed in the winui editor or stepped through by the show.</summary>
public static class SlidesRichEditText
{
    public const char EditorSoftBreak = '\u000B';
    public const char SoftBreak = '\u2028';

    public static string FromStoryRange(int storyLength, Func<int, int, string> readRange)
    {
        // A story of length 1 or less yields empty text; otherwise the last character is dropped,
        // so a story of length 6 reads range (0, 5).
        return storyLength <= 1 ? string.Empty : FromEditor(readRange(0, storyLength - 1));
    }

    public static string FromEditor(string text)
    {
        // Carriage returns become newlines and the editor's vertical tab soft break becomes
        // U+2028; ToEditor only reverses the soft break.
        return text.Replace('\r', '\n').Replace(EditorSoftBreak, SoftBreak);
    }

    public static string ToEditor(string words)
    {
        return words.Replace(SoftBreak, EditorSoftBreak);
    }
}
