namespace RALVALIA.Presentation.Slides;

/// <summary>
/// One candidate cue as the shell knows it.
/// </summary>
public sealed record PresentCueItem(
    string Id,
    string Kind,
    string Title,
    bool Approved,
    bool Shown,
    bool Retired)
{
    /// <summary>
    /// Defaults to empty, never null, when not set in an initializer.
    /// </summary>
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();
}
