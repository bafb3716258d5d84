/*
 * Declares sealed records that carry requests and results as plain data with no behavior of their
 * own. Each non-nullable string starts empty and each list starts as an empty list, so a
 * default-built instance has no nulls except in members typed as nullable.
 */
using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts
{
public sealed record TalkParagraphsRequest
{
    public string Text { get; init; } = "";
}

public sealed record TalkParagraphRange
{
    public int Index { get; init; }
    public string Text { get; init; } = "";
    public int Start { get; init; }
    public int Length { get; init; }
}

public sealed record TalkParagraphs
{
    public int Count { get; init; }
    /// <summary>
    /// Unlike the other members, this has a public setter, so it can change after the record is
    /// built, and that also changes how the record compares for equality.
    /// </summary>
    public int IdeaCount { get; set; }
    /// <summary>
    /// Record equality compares this list by reference, not by its items, so two instances with
    /// equal paragraph lists in separate list objects are not equal.
    /// </summary>
    public List<TalkParagraphRange> Paragraphs { get; init; } = [];
}

public sealed record ReviewRow
{
    public int SlideIndex { get; init; }
    public string SlideId { get; init; } = "";
    public string NotesSource { get; init; } = "";
    public string State { get; init; } = "empty";
    public string Line { get; init; } = "";
    public string Label { get; init; } = "";
    public int? OpenParagraph { get; init; }
    public bool CanReject { get; init; }
}

/// <summary>
/// Has no members, so every instance compares equal to every other.
/// </summary>
public sealed record ImportReviewRequest;

public sealed record ImportReview
{
    public string Stage { get; init; } = "notes";
    public string Headline { get; init; } = "";
    public string? Subline { get; init; }
    public int TotalSlides { get; init; }
    public int MatchedSlides { get; init; }
    public string? FidelityLine { get; init; }
    public List<ReviewRow> Rows { get; init; } = [];
}

public sealed record CueAnchorRequest
{
    public string SlideId { get; init; } = "";
    public int? Caret { get; init; }
    public string? CueId { get; init; }
}

public sealed record CueAnchor
{
    public bool HasAnchor { get; init; }
    public int? Offset { get; init; }
    public string? Phrase { get; init; }
    public string Message { get; init; } = "";
}
}
