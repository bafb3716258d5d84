/*
 * Request and response shapes for a slide's cues: the request names a slide, and the response
 * gives its index, hidden flag and one display chip per cue.
 */
namespace RALVALIA.Core.Slides.Contracts;

using System.Collections.Generic;

public sealed record SlideCuesRequest
{
    public string SlideId { get; set; }
}

public sealed record CueChip
{
    /// <summary>
    /// Each chip wraps its cue with a title, a label and help text, all defaulting to empty.
    /// </summary>
    public CueValue Cue { get; set; } = new();
    public string KindTitle { get; set; } = "";
    public string ChipLabel { get; set; } = "";
    public string Help { get; set; } = "";
}

public sealed record SlideCues
{
    public string SlideId { get; set; } = "";
    public int SlideIndex { get; set; }
    public bool Hidden { get; set; }
    public List<CueChip> Cues { get; set; } = new();
}
