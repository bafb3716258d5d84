namespace RALVALIA.Core.Slides.Annotation;

/// <summary>
/// Represents an immutable stroke submission owned by one exact annotation slide epoch.
/// </summary>
public sealed record AnnotationStrokeSubmission(
    AnnotationSlideEpoch Epoch,
    IReadOnlyList<AnnotationPoint> Points,
    AnnotationColor Color,
    double Width,
    bool Pinned = false,
    bool KeepRaw = false,
    double EndTime = 0,
    AnnotationMarkKind Kind = AnnotationMarkKind.Raw,
    IReadOnlyList<AnnotationColor>? BackgroundSamples = null);

/// <summary>
/// Represents an immutable playful-maker request owned by one exact annotation slide
/// epoch.
/// </summary>
public sealed record AnnotationPlayfulRequest(
    AnnotationSlideEpoch Epoch,
    AnnotationPlayfulKind Kind,
    AnnotationPoint Position,
    IReadOnlyList<AnnotationPoint>? Points = null,
    string? Text = null,
    string? UnderlayerId = null,
    string? Stamp = null,
    double Time = 0,
    bool ReduceMotion = false,
    double Progress = 1,
    bool Pinned = false,
    AnnotationColor? Color = null,
    double Width = 3,
    IReadOnlyList<AnnotationColor>? BackgroundSamples = null);

/// <summary>
/// Represents one immutable engine publication for a single annotation overlay epoch.
/// </summary>
public sealed record AnnotationModelSnapshot(
    AnnotationSlideEpoch Epoch,
    AnnotationRenderFrame Ink,
    bool Accepted = true,
    long Revision = 0,
    bool CanUndo = false,
    bool NeedsTick = false,
    IReadOnlyList<AnnotationPlayfulEffect>? Effects = null,
    IReadOnlyList<AnnotationAuthoredUnderlayer>? Underlays = null,
    double? NextChangeTime = null);
