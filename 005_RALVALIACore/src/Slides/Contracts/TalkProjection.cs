/*
 * Talk text at a revision, with its paragraphs.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TalkProjection
{
    public long   Revision   { get; set; }
    public string Text       { get; set; } = "";
    public List<TalkParagraph> Paragraphs { get; set; } = new();
    /// <summary>
    /// Stored, not derived from Text or Paragraphs.
    /// </summary>
    public bool   IsEmpty    { get; set; }
}
