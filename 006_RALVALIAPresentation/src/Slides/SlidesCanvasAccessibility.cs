using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>A deck element's accessible name: its alt text when set, otherwise the words of its
/// text, otherwise its name or kind.</summary>
public static class SlidesCanvasAccessibility
{
    /// <summary>Falls back to "Slide canvas" when nothing else is known.</summary>
    public static string Description(DisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (element.AltText.Length > 0)
        {
            return element.AltText;
        }
        // An element with an empty name and a kind of "shape" reads "Shape". A one-letter kind
        // works because [1..] gives an empty string.
        var kind = element.Name.Length > 0 ? element.Name : element.Kind.Length > 0
            ? char.ToUpperInvariant(element.Kind[0]) + element.Kind[1..] : "Slide canvas";
        var text = element.Text;
        if (text is not null)
        {
            // Paragraphs are joined with newlines, so text whose runs are all empty yields only
            // separators, which do not count as words.
            var words = string.Join("\n", text.Paragraphs.Select(
                p => string.Concat(p.Runs.Select(r => r.Text))));
            if (words.Trim('\n').Length > 0)
            {
                return words;
            }
        }
        return kind;
    }
}
