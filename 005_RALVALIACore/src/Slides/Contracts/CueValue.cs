/*
 * Holds one cue as a mutable record whose defaults describe a poll with Yes and No choices and
 * empty text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record CueValue
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "poll";
    public int AnchorWordOffset { get; set; }
    public string LeadIn { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Approved { get; set; }
    public string? ImageAssetId { get; set; }
    /// <summary>
    /// Each new instance gets its own list, so editing one cue's choices leaves other cues
    /// unchanged.
    /// </summary>
    public List<string> Choices { get; set; } = ["Yes", "No"];
}
