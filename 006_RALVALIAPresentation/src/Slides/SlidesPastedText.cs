namespace RALVALIA.Presentation.Slides;

// Text pasted into a speaker-script field gets its line endings normalized to
// "\n" before it reaches the editor.
public static class SlidesPastedText
{
    /// <summary>
    /// "\r\n" is replaced first so it becomes one "\n" rather than two; a lone "\r" left afterwards
    /// becomes "\n" too.
    /// </summary>
    public static string Normalize(string text) =>
        text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
