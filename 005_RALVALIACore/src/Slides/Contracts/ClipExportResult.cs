/*
 * Export result with a format tag, a JSON fragment that defaults to an empty elements.v1 list,
 * plain text, and optional RTF and picture data.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record ClipExportResult
{
    public string Format { get; set; } = "elements.v1";
    public string Fragment { get; set; } = """{"ralvaliaNativeFormat":"elements.v1","elements":[]}""";
    public string Text { get; set; } = "";
    public string? Rtf { get; set; }
    public PictureExport? Picture { get; set; }
}
