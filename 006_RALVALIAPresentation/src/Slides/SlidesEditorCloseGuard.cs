using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Shared guard for replacing or closing a slides editor.</summary>
public static class SlidesEditorCloseGuard
{
    /// <summary>
    /// Prepares the editor that is current when the caller reaches its mutation point.
    /// Preparation is re-run for a different current editor until a preparation sees no new editor.
    /// False stops immediately while a deck is opening or when preparing to close fails.
    /// </summary>
    public static async Task<bool> PrepareAsync(Func<SlidesEditorViewModel?> currentEditor)
    {
        ArgumentNullException.ThrowIfNull(currentEditor);
        // Loops because preparing one editor can let another become current; preparation ends only
        // when the editor just prepared is still the current one.
        while (currentEditor() is { } editor)
        {
            // Opening state is checked both before and after preparing, since a deck can start
            // opening while the await runs.
            if (editor.IsOpeningDeck || !await editor.PrepareToCloseAsync() || editor.IsOpeningDeck) return false;
            if (ReferenceEquals(editor, currentEditor())) return true;
        }
        // No current editor means nothing is pending, so replacing may go on.
        return true;
    }
}

/// <summary>Immutable current-slide preview input plus the transition that renders it.</summary>
public sealed class SlidesAnimationPreviewSnapshot
{
    /// <summary>
    /// Display lists and builds are kept as JSON so each getter hands back a fresh object and
    /// callers cannot change the snapshot.
    /// </summary>
    private readonly string _current;
    private readonly string? _next;
    private readonly string _builds;
    private readonly Core.Slides.CurrentSlideSnapshot _source;

    internal SlidesAnimationPreviewSnapshot(
        DisplayList current,
        DisplayList? next,
        IReadOnlyList<BuildValue> builds,
        string transition,
        double transitionDuration,
        Dictionary<string, AnimationElementFrame> frames,
        Core.Slides.CurrentSlideSnapshot source)
    {
        _current = System.Text.Json.JsonSerializer.Serialize(current, Core.Slides.Contracts.SlidesJsonContext.Default.DisplayList);
        _next = next is null ? null : System.Text.Json.JsonSerializer.Serialize(next, Core.Slides.Contracts.SlidesJsonContext.Default.DisplayList);
        _builds = System.Text.Json.JsonSerializer.Serialize(new EditCommand { Builds = builds.ToList() }, Core.Slides.Contracts.SlidesJsonContext.Default.EditCommand);
        Transition = transition;
        TransitionDuration = transitionDuration;
        _source = source;
        // The frames are copied into a new dictionary, so later changes to the caller's dictionary
        // do not reach the snapshot; the copy always uses ordinal keys.
        Frames = new System.Collections.ObjectModel.ReadOnlyDictionary<string, AnimationElementFrame>(new Dictionary<string, AnimationElementFrame>(frames, StringComparer.Ordinal));
    }

    public DisplayList Current => System.Text.Json.JsonSerializer.Deserialize(_current, Core.Slides.Contracts.SlidesJsonContext.Default.DisplayList)!;
    public DisplayList? Next => _next is null ? null : System.Text.Json.JsonSerializer.Deserialize(_next, Core.Slides.Contracts.SlidesJsonContext.Default.DisplayList)!;
    public IReadOnlyList<BuildValue> Builds => System.Text.Json.JsonSerializer.Deserialize(_builds, Core.Slides.Contracts.SlidesJsonContext.Default.EditCommand)!.Builds!.AsReadOnly();
    public string Transition { get; }
    public double TransitionDuration { get; }
    public IReadOnlyDictionary<string, AnimationElementFrame> Frames { get; }

    /// <summary>True only when another snapshot is visually interchangeable for this one's preview scope.</summary>
    public bool HasSameScope(SlidesAnimationPreviewSnapshot other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Comparing the counts first avoids building the set when the counts differ; the selection
        // is compared as an ordinal set, so order does not matter.
        return _source.SlideId == other._source.SlideId
            && _source.Revision == other._source.Revision
            && _source.PrimaryId == other._source.PrimaryId
            && _source.SelectedElementIds.Count == other._source.SelectedElementIds.Count
            && _source.SelectedElementIds.ToHashSet(StringComparer.Ordinal).SetEquals(other._source.SelectedElementIds);
    }
}
