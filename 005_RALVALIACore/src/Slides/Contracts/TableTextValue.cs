namespace RALVALIA.Core.Slides.Contracts;

/// <summary>The text of one table cell: its runs and its two alignments.</summary>
public sealed record TableTextValue
{
    public List<EditTextRun> Runs { get; set; } = [];

    /// <summary>"left", "center", "right", "justify" or "decimal".</summary>
    public string Alignment { get; set; } = "left";

    /// <summary>"top", "center" or "bottom".</summary>
    public string VerticalAlignment { get; set; } = "top";
}
