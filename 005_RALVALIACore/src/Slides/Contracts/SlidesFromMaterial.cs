/*
 * Describes draft slide content: points pair text with detail, columns pair a heading with text,
 * and each may carry an optional source span.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record DraftPoint
{
    public string Text { get; set; } = "";

    public string Detail { get; set; } = "";

    public DraftSourceSpan? SourceSpan { get; set; }
}

public sealed record DraftColumn
{
    public string Heading { get; set; } = "";

    public string Text { get; set; } = "";

    public DraftSourceSpan? SourceSpan { get; set; }
}
