/*
 * Decides whether the script must be hidden, from the display list and the id of the chosen
 * display.
 */
namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The testable parts of the chosen-display behaviour.
/// </summary>
public static class PresentDisplaySafety
{
    public static bool MustHideScript(
        IReadOnlyList<PresentDisplay> displays,
        string? targetId)
    {
        ArgumentNullException.ThrowIfNull(displays);

        // Mirroring wins over everything, even when no display is chosen.
        if (displays.Any(d => d.IsMirrored))
            return true;
        if (targetId == null)
            return false;

        var target = displays.FirstOrDefault(d => d.Id == targetId);
        // An id that matches no display also hides the script.
        return target == null || target.IsPresenter;
    }
}
