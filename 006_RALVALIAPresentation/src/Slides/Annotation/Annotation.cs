namespace RALVALIA.Presentation.Slides.Annotation;

/// <summary>
/// Why annotations on a slide are being changed or dropped.
/// </summary>
public enum AnnotationChangeReason
{
    Arrow,
    Click,
    VoiceAdvance,
    LiveReveal,
    NavigatorJump,
    PresenterJump,
    SlideDeleted,
    EndShow,
    ExitFullScreen,
    RecordingStopped,
    DeckReload,
    // The annotate mode's own boundaries: its first surface, and a slide change it sees in the
    // show's state without knowing how the slide was turned.
    ViewResized,
    SlideChanged,
}

public enum AnnotationPointerKind
{
    Mouse,
    Pen,
    Touch,
}

public enum AnnotationTool
{
    None,
    Pen,
    Highlight,
    Laser,
    Spotlight,
    Magnifier,
    Tear,
    ScratchOff,
    Crumple,
    PeelCorner,
    StickyNote,
    Stamp,
    Eraser,
    Check,
    // Drag tools that end in a playful effect over the dragged box (Reveal and Seek cover the deck).
    Encircle,
    SpotlightRegion,
    Reveal,
    Seek,
    Callout,
}
