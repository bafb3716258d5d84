/*
 * Data shapes for turning a titled script into slides, exchanged as JSON through System.Text.Json:
 * a request goes in, progress counts and a result come back, and the result carries per-paragraph
 * data suggestions with their rows. Source info ties a deck to a script ID and revision number.
 * Shared ID fields are renamed to "scriptID" in JSON.
 */
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.QuickDeck;

/// <summary>
/// Quick Deck request: the title and script to turn into slides.
/// </summary>
public sealed record QuickDeckRequest
{
    public string Title { get; set; } = "";
    public string Script { get; set; } = "";
    /// <summary>
    /// The request uses "lectureLight" when JSON omits Look, but Title and Script fall back to
    /// empty strings.
    /// </summary>
    public string Look { get; set; } = "lectureLight";

    /// <summary>
    /// JsonPropertyName fixes the JSON key as "templateSetID", overriding any naming policy the
    /// serializer options apply.
    /// </summary>
    [JsonPropertyName("templateSetID")]
    public string? TemplateSetId { get; set; }

    [JsonPropertyName("scriptID")]
    public Guid? ScriptId { get; set; }

    /// <summary>
    /// Returns a constant, so logging a request never prints the script text that the record's
    /// generated ToString would list.
    /// </summary>
    public override string ToString() => "QuickDeckRequest";
}

/// <summary>Progress reported while slides are generated, in slide units.</summary>
public sealed record QuickDeckProgress(int Completed, int Total, bool IsUpdate);

/// <summary>Metadata linking a deck to its source script and revision.</summary>
public sealed record QuickDeckSourceInfo
{
    public bool IsLinked { get; set; }
    public long Revision { get; set; }

    [JsonPropertyName("scriptID")]
    public Guid? ScriptId { get; set; }

    public string? Look { get; set; }

    public override string ToString() => "QuickDeckSourceInfo";
}

/// <summary>Deck data suggestion taken from a paragraph of the script.</summary>
public sealed record QuickDeckDataSuggestion
{
    public string Id { get; set; } = "";
    public string ParagraphId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string SourceParagraph { get; set; } = "";
    public bool CanMakeChart { get; set; }
    public bool CanInsert { get; set; }
    public string? DisabledReason { get; set; }
    public bool CanInsertTable { get; set; }
    public bool CanInsertChart { get; set; }
    public string? TableDisabledReason { get; set; }
    public List<QuickDeckDataRow> Rows { get; set; } = [];

    /// <summary>
    /// On read, JSON properties that match no other member land here. On write, they are emitted
    /// again as top-level properties.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Data { get; set; } = [];

    public override string ToString() => "QuickDeckDataSuggestion";
}

public sealed record QuickDeckDataRow
{
    public string Label { get; set; } = "";
    public string NumberText { get; set; } = "";
    public string UnitText { get; set; } = "";
    public string DisplayValue { get; set; } = "";
    public double? Value { get; set; }

    public override string ToString() => "QuickDeckDataRow";
}

/// <summary>Payload describing what was generated.</summary>
public sealed record QuickDeckResult
{
    public long Revision { get; set; }
    public bool IsUpdate { get; set; }
    public int SlideCount { get; set; }
    public List<QuickDeckDataSuggestion> Suggestions { get; set; } = [];
}
