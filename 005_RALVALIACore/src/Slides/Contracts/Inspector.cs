namespace RALVALIA.Core.Slides.Contracts;

/// <summary>Build (entrance/next-beat animation) defined in the Builds panel.</summary>
public sealed record BuildValue
{
    public string? Id { get; set; }
    public string ElementID { get; set; } = "";
    public string Effect { get; set; } = "appear";
    public string Trigger { get; set; } = "onClick";
    public double Duration { get; set; } = 0.4;
    public double Delay { get; set; }
    /// <summary>
    /// Nullable, so a build with no word offset stays distinct from one set to offset 0.
    /// </summary>
    public int? BeatWordOffset { get; set; }
    /// <summary>
    /// Defaults to an empty string, not null. Code that checks for "no phrase" has to handle both.
    /// </summary>
    public string? BeatPhrase { get; set; } = "";
}

/// <summary>A single data series in a chart element, with its raw numeric values (plus an optional per-series fill colour).</summary>
public sealed record ChartSeriesValue
{
    public string? Id { get; set; }
    public string Name { get; set; } = "Series 1";
    /// <summary>
    /// Values hold the raw numbers only. Nothing in this record ties them to categories, so its
    /// length can differ from the chart's category count.
    /// </summary>
    public List<double> Values { get; set; } = new();
    public ColorValue? Color { get; set; }
}

/// <summary>The Chart panel's structured data for a <c>chart</c> element.</summary>
public sealed record ChartDataValue
{
    /// <summary>"bar" or "line".</summary>
    public string Kind { get; set; } = "bar";
    public string Title { get; set; } = "Results";
    public List<string> Categories { get; set; } = new();
    public List<ChartSeriesValue> Series { get; set; } = new();
    public bool ShowsLegend { get; set; } = true;
}

/// <summary>Media trim/playback settings (audio/video elements).</summary>
public sealed record MediaEditingValue
{
    public double TrimStart { get; set; }
    /// <summary>Null when trimmed-to-file-end.</summary>
    public double? TrimEnd { get; set; }
    public string? PosterAssetID { get; set; }
    public bool Autoplay { get; set; }
    public bool Loop { get; set; }
    public double Volume { get; set; } = 1.0;
}

// MARK: - Match Areas

/// One score-cell choice the user made for a paragraph.
public sealed record MatchChoice
{
    public int Paragraph { get; set; }
    public string Choice { get; set; } = "keep";
}

/// Payload for "matchApply" (Text/Matching panel's answer dropdowns).
public sealed record MatchApplyRequest
{
    /// <summary>
    /// Nullable, so a payload that leaves out the list is distinct from one that sends an empty
    /// list.
    /// </summary>
    public List<MatchChoice>? Choices { get; set; }
}

/// Returned by matchApply: the fresh match analysis plus the revision after mutating.
public sealed record MatchApplyResult
{
    /// <summary>
    /// Revision is read after the mutation has been applied.
    /// </summary>
    public long Revision { get; set; }
    public MatchResult Match { get; set; } = new();
}

// MARK: - Selection / mutation results

/// Result of a mutating command that may change selection.
public sealed record SelectionResult
{
    public long Revision { get; set; }
    public SelectionState Selection { get; set; } = new();
}
