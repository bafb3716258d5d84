using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Whether leaving a deck must ask to keep or discard it.</summary>
public static class SlidesDeckDropPolicy
{
    /// <summary>
    /// A deck with slides asks while it holds unsaved changes or has never been saved to a file.
    /// </summary>
    public static bool NeedsQuestion(DeckSummary summary, string? filePath)
    {
        ArgumentNullException.ThrowIfNull(summary);
        return summary.Slides.Count > 0 && (summary.Dirty || string.IsNullOrEmpty(filePath));
    }
}

/// <summary>The words of the keep-or-discard question.</summary>
public sealed record SlidesDeckDropQuestion(string Title, string SaveText, string DropText, string Detail);
