namespace RALVALIA.Presentation.Slides;

/// <summary>
/// One physical display and its position on the desktop.
/// </summary>
public sealed record PresentDisplay(
    string Id,
    string Name,
    bool IsPresenter,
    bool IsMirrored,
    bool IsPrimary,
    int X,
    int Y,
    int Width,
    int Height)
{
    /// <summary>
    /// Example: "Projector · mirrored" for a mirrored display that is not the presenter's.
    /// </summary>
    public string Title =>
        $"{Name}{(IsPresenter ? " (this display)" : "")}{(IsMirrored ? " · mirrored" : "")}";

    /// <summary>
    /// Only these displays may show the audience view.
    /// </summary>
    public bool IsAudienceCandidate => !IsPresenter && !IsMirrored;
}
