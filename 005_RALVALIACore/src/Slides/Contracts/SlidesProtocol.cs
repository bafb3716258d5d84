using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Wire types for the out-of-process Slides command API.
/// All records use `init` setters for JSON deserialization compatibility.
/// </summary>

public sealed record SlidesErrorEnvelope
{
    /// <summary>
    /// Defaults to an empty error, so a reply without "error" still deserialises to a non-null
    /// value.
    /// </summary>
    [JsonPropertyName("error")]
    public SlidesError Error { get; init; } = new();
}

/// <summary>
/// Sent where a command takes no arguments and serialises as an empty JSON object.
/// </summary>
public sealed record EmptyRequest;

public sealed record RevisionResult
{
    /// <summary>
    /// Also carried on each DisplayList, so a slide can be matched to the revision it was built
    /// from.
    /// </summary>
    [JsonPropertyName("revision")]
    public long Revision { get; init; }
}

public sealed record SlidesInfo
{
    /// <summary>
    /// Defaults to 1 when the field is missing from the reply.
    /// </summary>
    [JsonPropertyName("apiVersion")]
    public int ApiVersion { get; init; } = 1;

    [JsonPropertyName("macSource")]
    public string MacSource { get; init; } = "";

    [JsonPropertyName("functions")]
    public List<string> Functions { get; init; } = [];

    [JsonPropertyName("writer")]
    public string Writer { get; init; } = "quick";

    [JsonPropertyName("meaning")]
    public bool Meaning { get; init; }
}

/// <summary>Look identifiers recognised by quick's renderer.</summary>
public static class LookIds
{
    public const string LectureLight = "lectureLight";
    public const string LectureDark = "lectureDark";
    /// <summary>
    /// The string values go over the wire, so renaming one breaks peers that send or match the old
    /// id.
    /// </summary>
    public const string RalvaliaGold = "ralvaliaGold";
    public const string Minimal = "minimal";
    public const string AcademicSerif = "academicSerif";
    public const string BoldColour = "boldColour";

    /// <summary>
    /// Order matches the constants above; a new look id needs adding here too, or it is left out of
    /// the list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [LectureLight, LectureDark, RalvaliaGold, Minimal, AcademicSerif, BoldColour];
}

// ───────────────────────────────────────────────────────────────
//  Display-list wire types (quick: render the deck, don't decide it)
// ───────────────────────────────────────────────────────────────

/// <summary>The renderer-agnostic slide. One per slide, ordered.
/// Model positions are 0 to 1 fractions of the canvas; the renderer
/// scales by the dimensions it needs.</summary>
public sealed record DisplayList
{
    [JsonPropertyName("revision")]
    public long Revision { get; init; }

    [JsonPropertyName("slideId")]
    public string SlideId { get; init; } = "";

    /// <summary>
    /// Width and height have no defaults and read as 0 when missing from the JSON, so renderers
    /// should not divide by them unchecked.
    /// </summary>
    [JsonPropertyName("width")] public double Width { get; init; }
    [JsonPropertyName("height")] public double Height { get; init; }

    /// <summary>PowerPoint point size onto canvas pixel scale.</summary>
    [JsonPropertyName("scale")]
    public double Scale { get; init; } = 1;

    [JsonPropertyName("background")]
    public DisplayFill Background { get; init; } = new();

    [JsonPropertyName("elements")]
    public List<DisplayElement> Elements { get; init; } = [];

    /// <summary>Notes-page text.</summary>
    [JsonPropertyName("notes")]
    public List<string> Notes { get; init; } = [];
}

/// <summary>A paint description a renderer knows how to fill with.</summary>
public sealed record DisplayFill
{
    /// <summary>"solid", "gradient", or "none".</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "solid";

    /// <summary>
    /// Defaults to opaque white, so a fill with only kind "solid" and no colour still paints white.
    /// </summary>
    [JsonPropertyName("color")]
    public ColorValue Color { get; init; } = new() { Hex = "FFFFFF" };

    /// <summary>
    /// Each stop's position is a 0 to 1 fraction along the gradient; e.g. 0 and 1 mark its two
    /// ends.
    /// </summary>
    [JsonPropertyName("stops")]
    public List<GradientStop> Stops { get; init; } = [];

    /// <summary>Degrees, OOXML clockwise convention (0 is east).</summary>
    [JsonPropertyName("angle")]
    public double Angle { get; init; }

    /// <summary>"linear" or "radial".</summary>
    [JsonPropertyName("pathKind")]
    public string? PathKind { get; init; }

    /// <summary>Preset name for pattern fills.</summary>
    [JsonPropertyName("pattern")]
    public string? Pattern { get; init; }

    /// <summary>Foreground colour of a pattern fill.</summary>
    [JsonPropertyName("foreground")]
    public ColorValue? Foreground { get; init; }

    /// <summary>Background colour of a pattern fill.</summary>
    [JsonPropertyName("backgroundColor")]
    public ColorValue? BackgroundColor { get; init; }

    /// <summary>Asset identifier for picture / blip fills.</summary>
    [JsonPropertyName("assetId")]
    public string? AssetId { get; init; }

    /// <summary>Whether the fill should rotate with the shape (false = fixed
    /// relative to the slide, per OOXML rotWithShape).</summary>
    [JsonPropertyName("rotateWithShape")]
    public bool RotateWithShape { get; init; } = true;
}

/// <summary>One gradient stop: position (0 to 1) and colour.</summary>
public sealed record GradientStop
{
    /// <summary>
    /// Position 0.5 puts the colour halfway along the gradient line or radius.
    /// </summary>
    [JsonPropertyName("position")] public double Position { get; init; }
    [JsonPropertyName("color")] public ColorValue Color { get; init; } = new();
}
