using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// What the element still owns between two requests: the values the engine wrote automatically
/// and the properties the author set by hand.
/// </summary>
public sealed record AutoStyleOwnership
{
    /// <summary>
    /// Starts at 1 when the payload omits a version.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// Pins the JSON name to "paletteID" rather than the default naming.
    /// </summary>
    [JsonPropertyName("paletteID")]
    public string PaletteId { get; set; } = "";
    // propertyPath -> what the engine wrote
    public Dictionary<string, AutoStyleValue> Automatic { get; set; } = new(StringComparer.Ordinal);
    // property paths set manually by the author
    public List<string> Manual { get; set; } = new();
}
