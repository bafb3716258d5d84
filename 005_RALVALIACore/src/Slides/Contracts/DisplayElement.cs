/*
 * Describes one slide display element as a mutable record whose properties System.Text.Json binds
 * to snake_case keys; the initializers supply the values kept when a key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Record equality compares list properties by reference, and a with-expression copy shares Paths
/// and every nested object with its source.
/// </summary>
public sealed record DisplayElement
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "path";
    [JsonPropertyName("frame")] public RectValue Frame { get; set; } = new RectValue();
    [JsonPropertyName("rotation")] public double Rotation { get; set; }
    [JsonPropertyName("flip_h")] public bool FlipH { get; set; }
    [JsonPropertyName("flip_v")] public bool FlipV { get; set; }
    [JsonPropertyName("z")] public int Z { get; set; }
    /// <summary>
    /// Opacity starts at 1, so JSON that omits it gives a fully opaque value rather than 0.
    /// </summary>
    [JsonPropertyName("opacity")] public double Opacity { get; set; } = 1;
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("alt_text")] public string AltText { get; set; } = "";
    /// <summary>
    /// Hyperlink, GroupId, Label and FallbackAssetId default to null, unlike Id, SourceId, Name and
    /// AltText, which default to empty strings.
    /// </summary>
    [JsonPropertyName("hyperlink")] public string Hyperlink { get; set; }
    /// <summary>
    /// Editable, CatchesClicks and VoiceOverVisible default to true; Locked and TemplateObject
    /// default to false.
    /// </summary>
    [JsonPropertyName("editable")] public bool Editable { get; set; } = true;
    [JsonPropertyName("locked")] public bool Locked { get; set; }
    [JsonPropertyName("template_object")] public bool TemplateObject { get; set; }
    [JsonPropertyName("catches_clicks")] public bool CatchesClicks { get; set; } = true;
    [JsonPropertyName("voice_over_visible")] public bool VoiceOverVisible { get; set; } = true;
    [JsonPropertyName("group_id")] public string GroupId { get; set; }
    [JsonPropertyName("shadow")] public DisplayShadow Shadow { get; set; }
    /// <summary>
    /// The payloads from Text to Math start null, and nothing here ties them to Kind.
    /// </summary>
    [JsonPropertyName("text")] public DisplayText Text { get; set; }
    [JsonPropertyName("paths")] public List<DisplayPath> Paths { get; set; }
    [JsonPropertyName("image")] public DisplayImage Image { get; set; }
    [JsonPropertyName("table")] public DisplayTable Table { get; set; }
    [JsonPropertyName("pdf_page")] public DisplayPdfPage PdfPage { get; set; }
    [JsonPropertyName("chart")] public DisplayChart Chart { get; set; }
    [JsonPropertyName("math")] public DisplayMath Math { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; }
    [JsonPropertyName("fallback_asset_id")] public string FallbackAssetId { get; set; }
}
