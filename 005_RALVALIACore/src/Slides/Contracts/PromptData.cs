using RALVALIA.Core.Slides.Contracts;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Carries one typed upstream value for a policy step.
/// </summary>
public sealed record AutoStyleValue
{
    /// <summary>The upstream value kind.</summary>
    public string Type { get; set; } = "";

    /// <summary>The complete upstream JSON value, not a flattened primitive.</summary>
    public JsonElement Value { get; set; }

    /// <summary>Stable color value factory.</summary>
    public static AutoStyleValue FromColor(AutoStyleColor value) => new()
    {
        Type = "color",
        Value = JsonSerializer.SerializeToElement(value, AutoStyleJsonContext.Default.AutoStyleColor)
    };

    /// <summary>Stable number value factory.</summary>
    public static AutoStyleValue FromNumber(double value) => new()
    {
        Type = "number",
        Value = JsonSerializer.SerializeToElement(value, AutoStyleJsonContext.Default.Double)
    };

    /// <summary>Stable string value factory.</summary>
    public static AutoStyleValue FromText(string value) => new()
    {
        Type = "string",
        Value = JsonSerializer.SerializeToElement(value, AutoStyleJsonContext.Default.String)
    };

    /// <summary>Stable boolean value factory.</summary>
    public static AutoStyleValue FromFlag(bool value) => new()
    {
        Type = "flag",
        Value = JsonSerializer.SerializeToElement(value, AutoStyleJsonContext.Default.Boolean)
    };

    /// <summary>Stable color-array value factory.</summary>
    public static AutoStyleValue FromColors(params AutoStyleColor[] values) => new()
    {
        Type = "colors",
        Value = JsonSerializer.SerializeToElement(values, AutoStyleJsonContext.Default.AutoStyleColorArray)
    };
}

/// <summary>
/// Carries one full upstream look token set and the bounded native font and series additions.
/// </summary>
public sealed record AutoStylePalette
{
    /// <summary>The preset identifier.</summary>
    public string? Id { get; set; }

    /// <summary>The abstract nine-look family.</summary>
    public string? Look { get; set; }

    /// <summary>
    /// The ANSI ColorTable field index for projecting OOXML tokens, nil for HighFidelity roundtrip.
    /// </summary>
    public int? Field { get; set; }

    /// <summary>Canvas color.</summary>
    public AutoStyleColor Background { get; set; }

    /// <summary>Body text and table divider color.</summary>
    public AutoStyleColor Foreground { get; set; }

    /// <summary>Secondary text and chart label color.</summary>
    public AutoStyleColor Muted { get; set; }

    /// <summary>Primary visual identity color.</summary>
    public AutoStyleColor Accent { get; set; }

    /// <summary>Tube rest color and subtle rule color.</summary>
    public AutoStyleColor Hairline { get; set; }

    /// <summary>Compact bar color.</summary>
    public AutoStyleColor Bar { get; set; }

    /// <summary>Text color used on an accented fill.</summary>
    public AutoStyleColor OnAccent { get; set; }

    /// <summary>Native title family, applied only to the bounded title path.</summary>
    public string? TitleFamily { get; set; }

    /// <summary>Native body family, a classifier override only with no title family.</summary>
    public string? BodyFamily { get; set; }

    /// <summary>Native number family used by stat extraction.</summary>
    public string? NumberFamily { get; set; }

    /// <summary>Native quote family used by quote extraction.</summary>
    public string? QuoteFamily { get; set; }

    /// <summary>Native title boldness sentinel, -1 for the inherited weight.</summary>
    public double? TitleWeight { get; set; }

    /// <summary>Native number boldness sentinel, -1 for the inherited weight.</summary>
    public double? NumberWeight { get; set; }

    /// <summary>Series cycle seed, empty when the preset declares none.</summary>
    public List<AutoStyleColor>? Series { get; set; }
}

/// <summary>
/// Carries one source sampled back at its low corner.
/// </summary>
public sealed record AutoStyleBackgroundSample
{
    /// <summary>Normalized horizontal position x/500.</summary>
    public double X { get; set; }

    /// <summary>Normalized vertical position y/300.</summary>
    public double Y { get; set; }

    /// <summary>The sampled pixel, the prior step's own rendering.</summary>
    public AutoStyleColor Color { get; set; } = new();
}

/// <summary>
/// Carries the picture-resolved atmosphere: the fallback and the analyzable source samples.
/// </summary>
public sealed record AutoStyleBackground
{
    /// <summary>solid, background, or analyzableImage.</summary>
    public string Kind { get; set; } = "solid";

    /// <summary>The plain, gradient, or placeholder canvas color, black when none of those.</summary>
    public AutoStyleColor Fallback { get; set; }

    /// <summary>The 6x4 sampling lattice, only for a reachable picture source.</summary>
    public List<AutoStyleBackgroundSample>? Samples { get; set; }
}

/// <summary>
/// Carries one metric-qualified posed neighbor; ElementId keeps the upstream identifier contract.
/// </summary>
public sealed record AutoStyleNeighbor
{
    /// <summary>The notebook element kind.</summary>
    public string Kind { get; set; } = "";

    /// <summary>The upstream element identifier, serialized as elementID.</summary>
    [JsonPropertyName("elementID")]
    public string ElementId { get; set; }

    /// <summary>The pose role.</summary>
    public string? Role { get; set; }

    /// <summary>The posed frame.</summary>
    public RectValue Frame { get; set; }

    /// <summary>
    /// The payloads the policy defaults on the neighbor's downstream rungs, keyed as the catalog's
    /// step payload.
    /// </summary>
    public Dictionary<string, AutoStyleValue>? Properties { get; set; }
}
