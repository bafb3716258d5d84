/*
 * Forwards each markup editor service call unchanged to a wrapped ITextServices instance, so the
 * markup controllers can use the Core text services without depending on them directly.
 */
using RALVALIA.Core.Library;
using RALVALIA.Core.Markup;

namespace RALVALIA.App.Editor;

/// <summary>Adapts the Core text services to the seam shared by the
/// markup controllers.</summary>
public sealed class TextServicesAdapter : IMarkupEditorServices
{
    private readonly ITextServices _services;

    public TextServicesAdapter(ITextServices services) => _services = services;

    /// <summary>
    /// A null result from the Core service is passed through unchanged to the caller.
    /// </summary>
    public MarkupRanges? Ranges(string paragraph) => _services.Ranges(paragraph);

    public MarkupEdit Emphasis(string text, int start, int length) =>
        _services.Emphasis(text, start, length);

    public MarkupEdit Note(string text, int start, int length) =>
        _services.Note(text, start, length);

    public MarkupEdit Aside(string text, int start, int length) =>
        _services.Aside(text, start, length);

    public string Paste(string text) => _services.Paste(text);
}
