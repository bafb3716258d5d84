using System;
using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The filmstrip's multi-select model, kept free of Engine and UI dependencies.
/// </summary>
/// <remarks>
/// Selection here is a sibling of the single Current selection, never a replacement for it.
/// The single click path keeps the plain contract (the clicked slide becomes Current, the
/// picked set becomes exactly it) while shift/ctrl build a range or toggle on top without ever
/// dropping the focused slide out of the set. <see cref="Click"/>, <see cref="ExtendThrough"/>
/// and <see cref="Toggle"/> re-assert the <em>given</em> slide as Current.
/// </remarks>
public sealed class FilmstripSelection
{
    private string? _current;
    private string? _anchor;

    /// <summary>The single focused slide, or <c>null</c> before the first sync.</summary>
    public string? Current => _current;

    /// <summary>The end of the last range gesture, or <c>null</c> before any.</summary>
    public string? Anchor => _anchor;

    /// <summary>The picked slides' indices, ascending.</summary>
    public IReadOnlyList<int> PickedIndices => PickedIndexSet().Order().ToList();

    /// <summary>The picked slides' ids, in deck order, for acting on a batch.</summary>
    public IReadOnlyList<string> PickedIds =>
        [.. _order.Where(_picked.Contains)];

    /// <summary>
    /// Counts only picks that are in the current order, so ids restored by Set but absent from the
    /// deck are not counted.
    /// </summary>
    public int Count => _order.Count(_picked.Contains);

    public bool HasMultiple => Count > 1;

    public bool IsPicked(string slideId) => _picked.Contains(slideId);

    /// <summary>
    /// Reconciles the held selection with a fresh deck order: ids that left the deck are
    /// dropped, and the focused slide decides the rest — gone, the selection is cleared;
    /// missing from the picked set, it is reset to it; held, the selection survives.
    /// The anchor is kept only while its slide is still there.
    /// </summary>
    public void Sync(IReadOnlyList<string> order, string? currentId)
    {
        _order = [.. order];
        var present = _order.ToHashSet(StringComparer.Ordinal);
        // Ordinal comparison, matching the picked set, so ids differing only by case are distinct
        // slides.
        _picked.RemoveWhere(id => !present.Contains(id));
        if (currentId is null || !present.Contains(currentId))
        {
            _picked.Clear();
            _current = null;
            _anchor = null;
        }
        else if (!_picked.Contains(currentId))
        {
            // A focus outside the picked set collapses the selection onto it, as a plain click
            // would.
            Reset(currentId);
        }
        else
        {
            _current = currentId;
            _anchor ??= currentId;
            // Keeps the anchor only if its slide survived; otherwise it falls back to the focus.
            if (_anchor is not null && !present.Contains(_anchor)) _anchor = currentId;
        }
    }

    /// <summary>The ordinary click: picked is exactly this slide and it becomes Current.</summary>
    public string? Click(string slideId)
    {
        // Unknown ids change nothing and return null.
        if (IndexOf(slideId) < 0) return null;
        Reset(slideId);
        return slideId;
    }

    /// <summary>Ctrl/cmd+click: toggle one slide's membership. Returns the new Current (the
    /// toggled slide on select, the nearest remaining pick when the focused slide is
    /// deselected), or <c>null</c> when there is nothing to change — no sync yet, an unknown
    /// id, or an attempt to empty the selection.</summary>
    public string? Toggle(string slideId)
    {
        var index = IndexOf(slideId);
        if (index < 0 || _current is null) return null;
        var indices = PickedIndexSet();
        var focus = IndexOf(_current);
        // Add returns true only for a newly picked slide, which then takes focus.
        if (indices.Add(index)) focus = index;
        else
        {
            // The last remaining pick can't be toggled off; a selection is never emptied this way.
            if (indices.Count <= 1) return null;
            indices.Remove(index);
            if (index == focus)
                focus = indices.Order().OrderBy(i => Math.Abs(i - index)).First();
        }
        // A null anchor makes Apply anchor on the new focus, so the next shift-range starts from
        // here.
        Apply(indices, focus, anchorId: null);
        return _current;
    }

    /// <summary>Shift+click or shift+ArrowRight/Left: a contiguous range between the anchor
    /// and <paramref name="slideId"/>, added to the existing picks rather than replacing them.
    /// Returns the new Current (the range's end) or <c>null</c> when there is nothing to
    /// extend — no sync yet or an unknown id.</summary>
    public string? ExtendThrough(string slideId)
    {
        var target = IndexOf(slideId);
        if (target < 0 || _current is null) return null;
        var focus = IndexOf(_current);
        var anchor = _anchor is { } a ? IndexOf(a) : -1;
        // Without a usable anchor the range starts at the focused slide.
        if (anchor < 0) anchor = focus;
        var indices = PickedIndexSet();
        // Drops the previous range (anchor to focus) before adding the new one, so shrinking a
        // shift-range unpicks the slides it left.
        indices.ExceptWith(Enumerable.Range(Math.Min(anchor, focus), Math.Abs(anchor - focus) + 1));
        indices.UnionWith(Enumerable.Range(Math.Min(anchor, target), Math.Abs(anchor - target) + 1));
        // The anchor stays fixed across repeated extends; only the far end moves.
        Apply(indices, target, _order[anchor]);
        return _current;
    }

    /// <summary>Picks every slide; the anchor is left where it was, so shift+click still
    /// extends from "here" rather than from the first slide. No-op without a sync.</summary>
    public bool SelectAll()
    {
        if (_order.Length == 0 || _current is null) return false;
        foreach (var id in _order) _picked.Add(id);
        // Only fills an anchor that was never set; an existing one is kept.
        _anchor ??= _current;
        return true;
    }

    /// <summary>ArrowLeft/Right/Home/End. Without <paramref name="extending"/> the cursor
    /// starts from the edge of what is already picked before stepping, then collapses the
    /// selection onto the target; with it, the range is extended. Returns the new Current, or
    /// <c>null</c> without a sync.</summary>
    public string? Move(FilmstripMove step, bool extending)
    {
        if (_order.Length == 0 || _current is null) return null;
        var focus = IndexOf(_current);
        if (!extending)
        {
            var indices = PickedIndexSet().Order().ToArray();
            // Stepping without shift starts from the outermost pick in that direction. Example:
            // picks {2,5}, Previous lands on 1.
            if (step is FilmstripMove.Previous && indices.Length > 0) focus = indices[0];
            if (step is FilmstripMove.Next && indices.Length > 0) focus = indices[^1];
        }
        var last = _order.Length - 1;
        var target = step switch
        {
            FilmstripMove.Previous => Math.Max(0, Math.Min(last, focus - 1)),
            FilmstripMove.Next => Math.Min(last, Math.Max(0, focus + 1)),
            FilmstripMove.First => 0,
            _ => last,
        };
        return extending ? ExtendThrough(_order[target]) : Click(_order[target]);
    }

    /// <summary>Restores a previously saved selection. <paramref name="currentId"/> becomes
    /// Current and the anchor, and is always part of the picked set.</summary>
    public void Set(IReadOnlyList<string> slideIds, string currentId)
    {
        _picked.Clear();
        // Ids are not checked against the deck order; the next Sync drops any that are gone.
        foreach (var id in slideIds) _picked.Add(id);
        _picked.Add(currentId);
        _current = currentId;
        _anchor = currentId;
    }

    private string[] _order = [];

    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);

    private void Reset(string slideId)
    {
        _picked.Clear();
        _picked.Add(slideId);
        _current = slideId;
        _anchor = slideId;
    }

    private int IndexOf(string slideId) => Array.IndexOf(_order, slideId);

    /// <summary>Picked indices plus the focused one, so extending a selection from a lone
    /// click keeps that click instead of silently dropping it.</summary>
    private HashSet<int> PickedIndexSet()
    {
        var indices = new HashSet<int>();
        for (var i = 0; i < _order.Length; i++)
            if (_picked.Contains(_order[i])) indices.Add(i);
        // The focused slide always counts as picked, even if the set lost it.
        if (_current is not null && IndexOf(_current) is var focus && focus >= 0) indices.Add(focus);
        return indices;
    }

    /// <summary>Adopts an explicit index set as the picked membership, makes the given index
    /// Current and re-adds its id into the set — the invariant
    /// <see cref="Toggle"/>/<see cref="ExtendThrough"/> both rely on.</summary>
    private void Apply(HashSet<int> picked, int current, string? anchorId)
    {
        _picked.Clear();
        foreach (var index in picked)
        {
            // Out-of-range indices are skipped rather than throwing.
            if (index >= 0 && index < _order.Length) _picked.Add(_order[index]);
        }
        // Caller must pass a valid index into the order; this one is not range-checked.
        _current = _order[current];
        _picked.Add(_current);
        _anchor = anchorId ?? _current;
    }
}
