/*
 * Carries a slide id to display, scale defaulting to 1.0, optional build step.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record SlideDisplayRequest
{
    public string SlideId { get; set; } = "";
    public double Scale { get; set; } = 1.0;
    public int? BuildStep { get; set; }
}
