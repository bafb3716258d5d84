using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Sentence ranges use projected word indices with an exclusive end, so StartToken 4 and EndToken 9
/// cover words 4 through 8.
/// </summary>
public sealed record LiveStorySentence
{
    public string Id { get; set; } = "";

    public string SlideId { get; set; } = "";

    public int SlideIndex { get; set; }

    /// <summary>First projected word in this sentence. -1 means “choose the
    /// corresponding position when the transcript reaches this slide”.</summary>
    public int StartToken { get; set; } = -1;

    /// <summary>Exclusive projected word index. -1 means “until the next
    /// sentence on the active slide starts”.</summary>
    public int EndToken { get; set; } = -1;

    public int Start { get; set; }

    public int Length { get; set; }

    public string Text { get; set; } = "";

    public bool AnchorsStale { get; set; }

    public bool Hidden { get; set; }

    public List<LiveStoryChip> Chips { get; set; } = [];

    [JsonIgnore]
    public string SlideLabel => $"Slide {SlideIndex + 1}";

    [JsonIgnore]
    public string StatusLabel => AnchorsStale ? "The talk changed. Move each anchor to its sentence again." :
        (Hidden ? "Hidden slide" : "");
};
