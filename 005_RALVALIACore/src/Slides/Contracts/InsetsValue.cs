/*
 * Stores four edge insets for JSON; a new instance has 7.2 on the left and right and 3.6 on the
 * top and bottom.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record InsetsValue
{
    [JsonPropertyName("left")] public double Left { get; set; } = 7.2;
    [JsonPropertyName("top")] public double Top { get; set; } = 3.6;
    [JsonPropertyName("right")] public double Right { get; set; } = 7.2;
    [JsonPropertyName("bottom")] public double Bottom { get; set; } = 3.6;
}
