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

    /// <summary>
    /// The element menu's extra entries for a template object: a design places it locked, and
    /// the entry locks or unlocks it. Other elements get none.
    /// </summary>
    public static IEnumerable<(string Title, EditCommand Command, bool Enabled)> ContextActions(DisplayList? display, string sourceId)
    {
        if (display?.Elements.FirstOrDefault(element => element.SourceId == sourceId) is not { TemplateObject: true } element)
        {
            yield break;
        }
        yield return (element.Locked ? "Unlock design object" : "Lock design object",
            new EditCommand { Op = "element.set", Id = sourceId, Patch = new ElementPatch { Locked = !element.Locked } },
            element.Editable);
    }
}
