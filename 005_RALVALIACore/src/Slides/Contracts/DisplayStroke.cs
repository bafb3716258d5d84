/*
 * Describes a line style serialized to snake_case JSON, defaulting to width 1, no dash entries,
 * "butt" caps and "miter" joins.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record DisplayStroke
{
    [JsonPropertyName("color")] public ColorValue Color { get; set; } = new ColorValue();
    [JsonPropertyName("width")] public double Width { get; set; } = 1;
    /// <summary>
    /// Dash starts as an empty list rather than null.
    /// </summary>
    [JsonPropertyName("dash")] public List<double> Dash { get; set; } = new List<double>();
    [JsonPropertyName("cap")] public string Cap { get; set; } = "butt";
    [JsonPropertyName("join")] public string Join { get; set; } = "miter";
}
