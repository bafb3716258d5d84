/*
 * Carries new text for one numbered paragraph of a slide's talk.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TalkEditRequest
{
    public string SlideId { get; set; } = "";
    public int Paragraph { get; set; }
    public string Text { get; set; } = "";
}
