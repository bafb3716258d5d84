using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.Core.Slides.QuickDeck;

internal sealed record QuickDeckPlan
{
    public int Version { get; set; }
    /// <summary>
    /// The plan records the deck revision it was built against; an apply or accept request carries
    /// its own ExpectedRevision.
    /// </summary>
    public long ExpectedRevision { get; set; }
    public bool IsUpdate { get; set; }
    public List<QuickDeckParagraph> Paragraphs { get; set; } = new();
    public List<QuickDeckDataSuggestion> Suggestions { get; set; } = new();

    /// <summary>
    /// ToString returns a fixed name instead of the compiler-generated member list, so logging a
    /// plan never prints paragraph text.
    /// </summary>
    public override string ToString() => "QuickDeckPlan";
}

internal sealed record QuickDeckParagraph
{
    public string Id { get; set; } = "";
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public bool NeedsWriting { get; set; }
    public string Kind { get; set; } = "";

    public override string ToString() => "QuickDeckParagraph";
}

internal sealed record QuickDeckWrittenParagraph
{
    /// <summary>
    /// Serialized as "paragraphID" rather than the default name, so renaming the property does not
    /// change the wire format.
    /// </summary>
    [JsonPropertyName("paragraphID")]
    public string ParagraphId { get; set; } = "";
    public SlideDraft Draft { get; set; } = new();
    /// <summary>
    /// Defaults to "quick" when the payload omits it.
    /// </summary>
    public string Origin { get; set; } = "quick";
    public SmartSlidesProvenance? Provenance { get; set; }

    public override string ToString() => "QuickDeckWrittenParagraph";
}

internal sealed record QuickDeckApplyRequest
{
    public long ExpectedRevision { get; set; }
    public string Title { get; set; } = "";
    public string Script { get; set; } = "";
    /// <summary>
    /// Used as the deck look when the request does not name one.
    /// </summary>
    public string Look { get; set; } = "lectureLight";
    [JsonPropertyName("templateSetID")]
    public string? TemplateSetId { get; set; }
    [JsonPropertyName("scriptID")]
    public Guid? ScriptId { get; set; }
    public List<QuickDeckWrittenParagraph> Drafts { get; set; } = new();

    public override string ToString() => "QuickDeckApplyRequest";
}

internal sealed record QuickDeckAcceptSuggestionRequest
{
    public long ExpectedRevision { get; set; }
    [JsonPropertyName("suggestionID")]
    public string SuggestionId { get; set; } = "";
    public string? Kind { get; set; }
}
