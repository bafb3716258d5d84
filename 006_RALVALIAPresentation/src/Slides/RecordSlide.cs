namespace RALVALIA.Presentation.Slides;

/// <summary>One slide as Record sees it: its id, title and script.</summary>
public readonly record struct RecordSlide(string SlideId, string Title, string Script);
