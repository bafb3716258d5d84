/*
 * Carries a request for one slide or for every slide, along with its rehearsal records.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record DetailsRequest
{
    public string? SlideId { get; set; }
    /// <summary>
    /// Serialization leaves AllSlides out while it is false, its default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AllSlides { get; set; }
    public List<RehearsalValue> Rehearsals { get; set; } = new();
}
