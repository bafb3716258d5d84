/*
 * Carries what the styling engine is told about one element as a mutable record; every member
 * except Kind and Properties is nullable, so values absent from the input stay null, while those
 * two start as an empty string and an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// What the auto-styling engine is told about an element: its kind, geometry, palette,
/// surroundings, current properties and content counts.
/// </summary>
public sealed record AutoStyleContext
{
    public string Kind { get; set; } = "";
    /// <summary>
    /// Serialized under the JSON name elementID instead of the name the serializer would derive
    /// from ElementId.
    /// </summary>
    [JsonPropertyName("elementID")]
    public string? ElementId { get; set; }
    public string? Role { get; set; }

    public RectValue? Frame { get; set; }
    /// <summary>
    /// CanvasWidth and CanvasHeight are separate nullable values, so either can be set without the
    /// other or without Frame.
    /// </summary>
    public double? CanvasWidth { get; set; }
    public double? CanvasHeight { get; set; }
    public AutoStylePalette? Palette { get; set; }
    public AutoStyleBackground? Background { get; set; }
    public List<AutoStyleNeighbor>? Neighbors { get; set; }
    // property name -> current value
    public Dictionary<string, AutoStyleValue> Properties { get; set; } = new(StringComparer.Ordinal);
    public List<string>? Manual { get; set; }
    public string? Layout { get; set; }
    public int? TextLength { get; set; }
    public int? LineCount { get; set; }
    public int? RowCount { get; set; }
    public int? ColumnCount { get; set; }
    public int? SeriesCount { get; set; }
    public int? HighlightedIndex { get; set; }
    public bool? HighContrast { get; set; }
    public bool? ColourBlindSafe { get; set; }
    public double? Grid { get; set; }
    public int? AccentBudget { get; set; }
}
