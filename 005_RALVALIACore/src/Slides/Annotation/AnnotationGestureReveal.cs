/*
 * Decides whether a playful gesture may use a recorded reveal target. The epoch must match and the
 * region must be finite with positive width and height before any per-kind rule is checked.
 */
namespace RALVALIA.Core.Slides.Annotation;

/// <summary>Live gesture-state guard for playful underlays.</summary>
public sealed record AnnotationGestureReveal(
    AnnotationSlideEpoch Epoch,
    string UnderlayId,
    AnnotationBounds Region,
    bool IsNextSlide = false)
{
    public bool Allows(AnnotationPlayfulKind kind, AnnotationSlideEpoch epoch)
    {
        if (Epoch != epoch
            || !double.IsFinite(Region.X) || !double.IsFinite(Region.Y)
            || !double.IsFinite(Region.Width) || !double.IsFinite(Region.Height)
            || Region.Width <= 0 || Region.Height <= 0)
        {
            return false;
        }

        // ScratchOff needs a current-slide underlay id. Tear accepts the next slide or an underlay
        // id. Crumple and PeelCorner need the next slide, and every other kind is refused.
        return kind switch
        {
            AnnotationPlayfulKind.ScratchOff => !IsNextSlide && !string.IsNullOrEmpty(UnderlayId),
            AnnotationPlayfulKind.Tear => IsNextSlide || !string.IsNullOrEmpty(UnderlayId),
            AnnotationPlayfulKind.Crumple or AnnotationPlayfulKind.PeelCorner => IsNextSlide,
            _ => false,
        };
    }
}
