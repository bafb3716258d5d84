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
}
