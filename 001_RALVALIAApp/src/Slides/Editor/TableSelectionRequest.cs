using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

/// <summary>A table selection asked of the view model: what it was asked against, and its answer.</summary>
internal record struct TableSelectionRequest(CancellationToken token, SlidesEditorViewModel origin, SlidesTableSnapshot intent, SlidesTableRange range);
