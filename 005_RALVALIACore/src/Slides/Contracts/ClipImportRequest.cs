/*
 * Import request whose Kind defaults to "text"; the payload, text, name, MIME type, natural size
 * and PDF page count stay null unless given.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record ClipImportRequest
{
    public string Kind { get; set; } = "text";
    public string? Payload { get; set; }
    public string? Text { get; set; }
    public string? Name { get; set; }
    public string? MimeType { get; set; }
    public double? NaturalWidth { get; set; }
    public double? NaturalHeight { get; set; }
    public int? PdfPages { get; set; }
}
