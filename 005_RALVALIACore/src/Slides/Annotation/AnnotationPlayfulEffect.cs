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
    IReadOnlyList<int>? StrokeBreaks = null);
