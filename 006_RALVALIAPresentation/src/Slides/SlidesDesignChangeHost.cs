using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>What the shell lends <see cref="SlidesDesignChangeFlow"/> to change a deck's design.</summary>
public sealed class SlidesDesignChangeHost
{
    /// <summary>False while the shell is busy, so the flow keeps the deck untouched.</summary>
    public required Func<bool> Ready { get; init; }
    /// <summary>Saves pending work; false when it could not be saved.</summary>
    public required Func<Task<bool>> PrepareAsync { get; init; }
    public required Func<bool> HasPendingEdits { get; init; }
    /// <summary>Creates a fresh copy of the sample in the given design.</summary>
    public required Func<string, Task<ISlidesDocument>> CreateAsync { get; init; }
    /// <summary>Restyles the open deck in place; false when it failed.</summary>
    public required Func<string, Task<bool>> RestyleAsync { get; init; }
    public required Func<ISlidesDocument, Task> ShowAsync { get; init; }
    public required Action<ISlidesDocument> Retire { get; init; }
    public required Func<Task> ShowGalleryAsync { get; init; }
}

/// <summary>
/// The gallery deck a design change started from, and the designs chosen for it since, so the
/// last change can be stepped back while the sample stays untouched.
/// </summary>
public sealed class SlidesGalleryOrigin
{
    private ISlidesDocument? _document;

    public IReadOnlyList<string> Designs { get; private set; } = [];

    /// <summary>The design before the last one; null at the start of the trail.</summary>
    public string? Previous => Designs.Count > 1 ? Designs[^2] : null;

    public bool Owns(ISlidesDocument document) => ReferenceEquals(_document, document);

    public void Set(ISlidesDocument document, IReadOnlyList<string> designs)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(designs);
        _document = document;
        Designs = designs.ToArray();
    }

    public void Clear()
    {
        _document = null;
        Designs = [];
    }

    /// <summary>A deck this origin put up, with nothing changed in it and nothing waiting to be written.</summary>
    public bool IsUntouchedSample(ISlidesDocument document, DeckSummary summary, bool pendingEdits)
        => Owns(document) && !pendingEdits && !summary.Dirty;
}

/// <summary>Asks the canvas to open an element for typing; <see cref="StartTyping"/> replaces its placeholder words.</summary>
public sealed record SlidesTextEditRequest(string ElementId, bool StartTyping = false)
{
    public bool SelectAll => StartTyping;
}
