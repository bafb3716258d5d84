/*
 * Holds a shadow's color, blur and x/y offsets for JSON; only Color is preallocated, while the
 * three numbers start at zero.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record DisplayShadow
{
    [JsonPropertyName("color")] public ColorValue Color { get; set; } = new ColorValue();
    [JsonPropertyName("blur")] public double Blur { get; set; }
    [JsonPropertyName("offset_x")] public double OffsetX { get; set; }
    [JsonPropertyName("offset_y")] public double OffsetY { get; set; }
}
