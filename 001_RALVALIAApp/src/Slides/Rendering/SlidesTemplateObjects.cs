using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.App.Slides;

/// <summary>
/// Template objects (backgrounds, decorations placed by a design) may refuse clicks and stay
/// hidden from screen readers, as the display list marks them.
/// </summary>
internal static class SlidesTemplateObjects
{
    public static bool IsClickable(DisplayElement element) => element.CatchesClicks;

    public static bool IsScreenReaderVisible(DisplayElement element) => element.VoiceOverVisible;
}
