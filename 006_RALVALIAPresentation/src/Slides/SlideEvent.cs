namespace RALVALIA.Presentation.Slides;

/// <summary>
/// A slide change: the slide index, its build step and the reason for it.
/// </summary>
public readonly record struct SlideEvent(
    int Index,
    int Build,
    SlideEventReason Reason);
