/*
 * Couples an annotation slide epoch with its prepared underlayer frame.
 */
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.App.Slides.Annotation;

public sealed record AnnotationPreparedAnswer(
    AnnotationSlideEpoch Epoch,
    AnnotationUnderlayerFrame Frame);
