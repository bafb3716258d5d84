/*
 * Pairs a slide identifier with a generation number as one value-compared key.
 */
namespace RALVALIA.Core.Slides.Annotation;

public readonly record struct AnnotationSlideEpoch(string SlideId, long Generation);
