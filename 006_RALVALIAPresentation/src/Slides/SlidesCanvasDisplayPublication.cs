using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Tracks which display list a canvas shows: the requested list, the prepared (completed)
/// list, and an optional preview that an owner places over it.</summary>
public sealed class SlidesCanvasDisplayPublication
{
    private DisplayList? _requested;
    private DisplayList? _prepared;
    private DisplayList? _preview;
    /// <summary>The owner that placed the current preview; only it can release or end it.</summary>
    private object? _previewOwner;
    /// <summary>Set when the owner released its preview before the requested list was prepared; the
    /// next completion then clears the preview.</summary>
    private bool _previewReleased;
    private long _generation;

    /// <summary>The preview if there is one, otherwise the prepared list.</summary>
    public DisplayList? Visible => _preview ?? _prepared;
    /// <summary>The prepared list.</summary>
    public DisplayList? Prepared => _prepared;

    /// <summary>Ask for <paramref name="list"/>'s conversion, and return its generation: the completion
    /// carries it back. A request for a different slide drops the prepared list and any preview.</summary>
    public long Request(DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A new revision of the same slide keeps the prepared list visible until its replacement
        // completes, which avoids a blank frame.
        if (_requested?.SlideId != list.SlideId)
        {
            _prepared = null;
            ClearPreview();
        }
        _requested = list;
        // Every request bumps the generation, so only the latest request's completion is accepted.
        return ++_generation;
    }

    /// <summary>Promote a completed conversion. Returns whether it should be placed — a superseded
    /// generation or a list that is no longer requested is dropped. A preview of the same revision
    /// stays unless it was released.</summary>
    public bool Complete(DisplayList list, long generation)
    {
        // Both checks are needed: Clear bumps the generation with no new request, and a stale list
        // could carry the current number.
        if (generation != _generation || !ReferenceEquals(list, _requested))
        {
            return false;
        }
        _prepared = list;
        // A preview of the same revision is equivalent to the prepared list, so it can stay. A
        // different revision is now out of date.
        if (_previewReleased || _preview?.Revision != list.Revision)
        {
            ClearPreview();
        }
        return true;
    }

    /// <summary>Show <paramref name="list"/> as a preview when it matches the requested slide and
    /// revision.</summary>
    public bool Preview(object owner, DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(list);
        // When nothing has been requested, the first comparison is true and the check
        // short-circuits, so _requested is not dereferenced while null.
        if (_requested?.SlideId != list.SlideId || _requested.Revision != list.Revision)
        {
            return false;
        }
        _preview = list;
        _previewOwner = owner;
        _previewReleased = false;
        return true;
    }

    /// <summary>Make <paramref name="owner"/> the preview's owner before it has a list to show, such as
    /// at the start of a drag; a preview placed by another owner is dropped, and only this owner can
    /// now release or end the preview.</summary>
    public void BeginPreview(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ClearPreview();
        _previewOwner = owner;
    }

    public void ReleasePreview(object owner)
    {
        if (!ReferenceEquals(owner, _previewOwner))
        {
            return;
        }
        // Once the requested list is already prepared, nothing else will complete to clear the
        // preview, so it is cleared now. Otherwise clearing waits for completion to avoid a gap.
        if (ReferenceEquals(_requested, _prepared))
        {
            ClearPreview();
            return;
        }
        _previewReleased = true;
    }

    /// <summary>Drop the preview placed by <paramref name="owner"/>; a preview of another owner stays.</summary>
    public void EndPreview(object owner)
    {
        if (!ReferenceEquals(owner, _previewOwner))
        {
            return;
        }
        ClearPreview();
    }

    private void ClearPreview()
    {
        _preview = null;
        _previewOwner = null;
        _previewReleased = false;
    }

    public void Clear()
    {
        // Bumping the generation makes any conversion still in flight fail to complete.
        _generation++;
        _requested = null;
        _prepared = null;
        ClearPreview();
    }
}
