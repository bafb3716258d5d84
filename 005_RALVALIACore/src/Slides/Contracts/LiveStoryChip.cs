/*
 * Holds one live-story chip: the element and optional effect it drives, its word range and order,
 * plus derived labels kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record LiveStoryChip
{
    public string Id { get; set; } = "";

    public string ElementId { get; set; } = "";

    public string? EffectId { get; set; }

    public int? ParagraphIndex { get; set; }

    public string Kind { get; set; } = "entrance";

    public string Label { get; set; } = "";

    /// <summary>Projected word position at which this effect is requested.
    /// Null means the effect is requested at slide entry.</summary>
    public int? StartToken { get; set; }

    public int? EndToken { get; set; }

    public bool ManualOnly { get; set; }

    public int Order { get; set; }

    /// <summary>
    /// True when an effect id is set or Kind is one of five effect kinds, even without an id.
    /// </summary>
    [JsonIgnore]
    public bool IsEffect => EffectId is not null || Kind is "highlightCurrent" or "callout" or "zoom" or "countUp" or "chartBuild";

    /// <summary>
    /// ManualOnly wins over StartToken; otherwise a zero-based StartToken reads one-based, so 0
    /// shows Word 1.
    /// </summary>
    [JsonIgnore]
    public string AnchorLabel => ManualOnly ? "Manual only" :
        (StartToken is int t ? $"Word {t + 1}" : "At slide entry");

    [JsonIgnore]
    public string AccessibleLabel => $"{Label}, {AnchorLabel}";
};
