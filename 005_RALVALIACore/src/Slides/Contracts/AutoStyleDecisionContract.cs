/*
 * Plain data records that carry the outcome of an automatic style decision (value maps, rule
 * identifiers, alternative harmony colors and recommendation messages), shaped for
 * System.Text.Json serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record AutoStyleResult
{
    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive and culture-independent.
    /// </summary>
    public Dictionary<string, AutoStyleValue> Values { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, AutoStyleValue> Changes { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The JSON name is fixed to ruleIDs, whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("ruleIDs")]
    public List<string> RuleIds { get; set; } = new();
    public List<string> Proposed { get; set; } = new();
    public List<string> Locked { get; set; } = new();
    public AutoStyleOwnership Ownership { get; set; }
    public bool Preserved { get; set; }
    public string Event { get; set; } = "";
    public List<AutoStyleAlternative> Alternatives { get; set; } = new();
    public List<AutoStyleRecommendation> Recommendations { get; set; } = new();
}

public sealed record AutoStyleAlternative
{
    public string Harmony { get; set; } = "";
    public AutoStyleColor Color { get; set; } = new();
}

public sealed record AutoStyleRecommendation
{
    /// <summary>
    /// Code and Message start as empty strings, so neither is null on a new instance.
    /// </summary>
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}
