/*
 * Defines the JSON shapes of a Quick Deck exchange: a request with a script and look, a plan split
 * into paragraphs, an apply request carrying one written draft per paragraph, a suggestion-accept
 * request, and the results sent back. All are read and written through the source-generated
 * QuickDeckJsonContext, which uses camelCase names, matches names case-insensitively and leaves
 * out null members. Paragraph and written-paragraph records get no entry of their own there; they
 * are reached through the plan and apply request that hold them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Core.Slides.QuickDeck;

/// <summary>
/// Every string defaults to "", so a member missing from the JSON is read as an empty string, never
/// null.
/// </summary>
public sealed record QuickDeckRequest
{
    public string Title { get; init; } = "";
    public string Script { get; init; } = "";
    public string Look { get; init; } = "";
    /// <summary>
    /// The explicit name replaces the camelCase "templateSetId". Because reading ignores case, an
    /// incoming "templateSetId" still matches.
    /// </summary>
    [JsonPropertyName("templateSetID")]
    public string TemplateSetId { get; init; } = "";
    [JsonPropertyName("scriptID")]
    public string ScriptId { get; init; } = "";
}

internal sealed record QuickDeckPlan
{
    public int Version { get; init; }
    public bool IsUpdate { get; init; }
    public long ExpectedRevision { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a plan read without paragraphs still enumerates safely.
    /// </summary>
    public IReadOnlyList<QuickDeckParagraph> Paragraphs { get; init; } = [];
}

internal sealed record QuickDeckParagraph
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string NumberText { get; init; } = "";
    public string UnitText { get; init; } = "";
    public string DisplayValue { get; init; } = "";
    public double Value { get; init; }
    public int Index { get; init; }
    public string Text { get; init; } = "";
    public string Heading { get; init; } = "";
    public int StartToken { get; init; }
    public int EndToken { get; init; }
    public string Kind { get; init; } = "";
    public string Layout { get; init; } = "";
    public string Title { get; init; } = "";
    public string Kicker { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<string> Points { get; init; } = [];
    public string Number { get; init; } = "";
    public string Caption { get; init; } = "";
    public string Quote { get; init; } = "";
    public string Attribution { get; init; } = "";
    /// <summary>
    /// Each column pairs a heading with its own list of points.
    /// </summary>
    public IReadOnlyList<(string Heading, IReadOnlyList<string> Points)> Columns { get; init; } = [];
    public string Script { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool NeedsWriting { get; init; }
}

internal sealed record QuickDeckWrittenParagraph
{
    [JsonPropertyName("paragraphID")]
    public string ParagraphId { get; init; } = "";
    /// <summary>
    /// Starts as null despite the non-null type, so a written paragraph read without a "draft"
    /// member keeps null here.
    /// </summary>
    public SlideDraft Draft { get; init; } = null!;
    /// <summary>
    /// A draft sent without an origin counts as "quick".
    /// </summary>
    public string Origin { get; init; } = "quick";
    public SmartSlidesProvenance? Provenance { get; init; }
}

internal sealed record QuickDeckApplyRequest
{
    public long ExpectedRevision { get; init; }
    public string Title { get; init; } = "";
    public string Script { get; init; } = "";
    public string Look { get; init; } = "";
    [JsonPropertyName("templateSetID")]
    public string TemplateSetId { get; init; } = "";
    [JsonPropertyName("scriptID")]
    public string ScriptId { get; init; } = "";
    public IReadOnlyList<QuickDeckWrittenParagraph> Drafts { get; init; } = [];
}

internal sealed record QuickDeckAcceptSuggestionRequest
{
    public long ExpectedRevision { get; init; }
    [JsonPropertyName("suggestionID")]
    public string SuggestionId { get; init; } = "";
    /// <summary>
    /// Nullable, so a null kind is left out when written because of the context's WhenWritingNull
    /// setting.
    /// </summary>
    public string? Kind { get; init; }
}

public sealed record QuickDeckResult
{
    /// <summary>
    /// Revision, slide count, link state, look and template set match QuickDeckSourceInfo; this
    /// record adds the suggestions.
    /// </summary>
    public long Revision { get; init; }
    public int SlideCount { get; init; }
    public bool IsLinked { get; init; }
    public string Look { get; init; } = "";
    [JsonPropertyName("templateSetID")]
    public string TemplateSetId { get; init; } = "";
    public IReadOnlyList<QuickDeckSuggestionResult> Suggestions { get; init; } = [];
}

public sealed record QuickDeckSourceInfo
{
    public long Revision { get; init; }
    public int SlideCount { get; init; }
    public bool IsLinked { get; init; }
    public string Look { get; init; } = "";
    [JsonPropertyName("templateSetID")]
    public string TemplateSetId { get; init; } = "";
}

public sealed record QuickDeckSuggestionResult
{
    public string Id { get; init; } = "";
    [JsonPropertyName("paragraphID")]
    public string ParagraphId { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public bool Draft { get; init; }
}

/// <summary>
/// Not registered in the JSON context. Completed counts finished steps out of Total, for example 3
/// of 8.
/// </summary>
public readonly record struct QuickDeckProgress(int Completed, int Total, bool IsUpdate);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(QuickDeckRequest))]
[JsonSerializable(typeof(QuickDeckPlan))]
[JsonSerializable(typeof(QuickDeckApplyRequest))]
[JsonSerializable(typeof(QuickDeckAcceptSuggestionRequest))]
[JsonSerializable(typeof(QuickDeckResult))]
[JsonSerializable(typeof(QuickDeckSourceInfo))]
internal sealed partial class QuickDeckJsonContext : JsonSerializerContext;
