/*
 * Holds the display list prepared for a target slide, tagged with its epoch.
 */
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.App.Slides.Annotation;

public sealed record AnnotationPreparedNextSlide(
    AnnotationSlideEpoch Epoch,
    string TargetSlideId,
    DisplayList DisplayList);
