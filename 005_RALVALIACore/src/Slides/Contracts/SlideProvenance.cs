/*
 * Records a slide's origin, provider, model, region and prompt version as settable strings, each
 * starting empty rather than null.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record SlideProvenance
{
    public string Origin { get; set; } = "";

    public string Provider { get; set; } = "";

    public string Model { get; set; } = "";

    public string Region { get; set; } = "";

    public string PromptVersion { get; set; } = "";
}
