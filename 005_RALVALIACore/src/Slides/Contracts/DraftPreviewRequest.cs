/*
 * Bundles a slide draft with a look name and a scale for a preview request, defaulting to a new
 * draft, "lectureLight" and 1.0.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record DraftPreviewRequest
{
    public SlideDraft Draft { get; set; } = new();
    public string Look { get; set; } = "lectureLight";
    public double Scale { get; set; } = 1.0;
}
