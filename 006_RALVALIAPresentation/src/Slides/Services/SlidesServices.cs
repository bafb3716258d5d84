namespace RALVALIA.Presentation.Slides.Services;

public enum SlidesExportFormat
{
    PowerPoint,
    Pdf,
}

/// <summary>
/// Panes the slides shell can open directly.
/// </summary>
public enum SlidesShellPane
{
    AllSlides,
    TalkAndSlides,
    Outline,
    PasteTalk,
    Format,
    Share,
    Design,
    // The editor menus name three panes by their menu words.
    DesignPicker = Design,
    Overview = AllSlides,
    Exhibit = Share,
}
