namespace RALVALIA.Core.Slides.Annotation;

/// <summary>Explicit playful annotation gestures over current or next-slide content.</summary>
public enum AnnotationPlayfulKind
{
    /// <summary>Reveals the current slide identified by <see cref="AnnotationPlayfulEffect.UnderlayKey"/>.</summary>
    ScratchOff = 0,

    /// <summary>Crumples a snapshot of the next slide away.</summary>
    Crumple = 1,

    /// <summary>Curls/rolls the current slide's bottom-right corner away.</summary>
    PeelCorner = 2,

    /// <summary>Splits cumulative annotation ink into progressive fragments.</summary>
    Tear = 3,

    /// <summary>Places a sticky note carrying text.</summary>
    StickyNote = 4,

    /// <summary>Presses a stamp onto the slide.</summary>
    Stamp = 5,

    // The further gestures the presenter and the audience view name.
    NextSlide = 6,
    // The navigation's names for the two gestures that can turn to the next slide.
    Reporter = Tear,
    Fireworks = PeelCorner,
    AnswerNote = 10,
    Callout = 11,
    Encircle = 12,
    ImpactRipple = 14,
    MysteryCard = 15,
    Reveal = 18,
    Seek = 20,
    Spotlight = 21,
    TipBalloon = 22,
}

/// <summary>
/// Active progress for one playful gesture.
/// </summary>
public sealed record AnnotationPlayfulEffect(
    string Id,
    AnnotationPlayfulKind Kind,
    AnnotationBounds Bounds,
    IReadOnlyList<AnnotationPoint> Path,
    string Text,
    string UnderlayKey,
    double StartedAt,
    double Duration,
    double Progress = 0.0,
    bool RequestsAdvance = false,
    double? FinishedAt = null,
    IReadOnlyList<int>? StrokeBreaks = null,
    string? UnderlayId = null,
    string? Stamp = null);
