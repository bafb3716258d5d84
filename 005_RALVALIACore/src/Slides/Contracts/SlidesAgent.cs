namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// One writer step: a single paragraph of the speaker's talk turned into
/// on-slide content.
/// </summary>
public sealed record WriterDraftRequest
{
    public string Paragraph { get; set; } = "";

    public int Index { get; set; }

    public string Look { get; set; } = "";
}

public sealed record DraftViolation
{
    public string Rule { get; set; } = "";

    public string Text { get; set; } = "";
}

public sealed record WriterDraftResult
{
    /// <summary>
    /// Starts as an empty draft, so a result is never without one even when drafting fails.
    /// </summary>
    public SlideDraft Draft { get; set; } = new();

    /// <summary>
    /// Empty means no rule was broken; each entry names the rule and the offending text.
    /// </summary>
    public List<DraftViolation> Violations { get; set; } = [];
}

public sealed record DeckFromDraftsRequest
{
    public string Title { get; set; } = "";

    /// <summary>
    /// Used when the request leaves the look unset; the writer request has no such default.
    /// </summary>
    public string Look { get; set; } = "lectureLight";

    public List<SlideDraft> Drafts { get; set; } = [];

    public string Talk { get; set; } = "";
}
