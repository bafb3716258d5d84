using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>The paint a silhouette (a shadow, or a mask's stencil) is drawn in.</summary>
internal sealed record ShadowInk(SKColor Color, SKMaskFilter Mask);
