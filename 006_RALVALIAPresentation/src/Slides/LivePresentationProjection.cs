/*
 * Turns engine snapshots and incremental engine events into immutable presentation snapshots for
 * the view. A full snapshot binds the projection to one engine identity and replaces the item set.
 * After that, only snapshots from the same identity are accepted until Clear is called. Events
 * then update single known items on the current slide, guarded by manual epoch, a strictly rising
 * sequence and a non-decreasing timestamp. Every accepted change calls Publish, which rebuilds
 * Current with a new revision, splits items into plain elements and effects, and stamps each with
 * the time its state began.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>The only bridge from core ordinals to visible item identifiers.</summary>
public sealed class LivePresentationProjection
{
    Dictionary<string, LiveEngineItem> _items = new();
    /// <summary>
    /// Per-item time the current reveal began; kept across snapshots so an unchanged item keeps its
    /// original start time.
    /// </summary>
    Dictionary<string, DateTimeOffset> _changedAt = new();
    LiveEngineIdentity? _identity;
    /// <summary>
    /// Sequence and timestamp of the last accepted event; compared only while _hasSequence is true,
    /// so the first event after a new engine passes any sequence.
    /// </summary>
    ulong _sequence;
    bool _hasSequence;
    ulong _timestampNanos;
    /// <summary>
    /// Not reset by Clear, so Revision keeps rising across engines.
    /// </summary>
    long _revision;
    public LivePresentationSnapshot? Current { get; private set; }
    public LiveEngineIdentity? Identity => _identity;
    public ulong ManualEpoch { get; private set; }
    public bool ReduceMotion { get; private set; }
    public bool AutomationPaused { get; private set; }
    public bool HasHiddenItems => _items.Values.Any(item => !item.IsStatic && item.State == LiveRevealState.Hidden);
    public LiveEngineItem? EnteringItem => _items.Values.FirstOrDefault(item => !item.IsStatic && item.State == LiveRevealState.Entering);

    /// <summary>Discards every identity, epoch and sequence because these values are not portable.</summary>
    public void Clear()
    {
        _identity = null;
        _items.Clear();
        _changedAt.Clear();
        _hasSequence = false;
        _timestampNanos = 0;
        ManualEpoch = 0;
        ReduceMotion = false;
        AutomationPaused = false;
        Current = null;
    }

    public bool Apply(LiveEngineSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Once an identity is bound, a snapshot from any other identity is refused, so newEngine
        // below is true only when no identity is bound yet.
        if (_identity is not null && snapshot.Identity != _identity) return false;
        bool newEngine = snapshot.Identity != _identity;
        if (!newEngine && snapshot.ManualEpoch < ManualEpoch) return false;
        if (newEngine)
        {
            _items.Clear();
            _changedAt.Clear();
            _hasSequence = false;
        }
        _identity = snapshot.Identity;
        ManualEpoch = snapshot.ManualEpoch;
        ReduceMotion = snapshot.ReduceMotion;
        AutomationPaused = snapshot.AutomationPaused;
        var next = new Dictionary<string, LiveEngineItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in snapshot.Items)
        {
            // A start time is recorded for an id seen for the first time, or when an item moves
            // into Entering. An item first seen with an effect and already Current or Past is
            // backdated by twice the duration plus hold plus one second, so its effect shows as
            // finished. For example, duration 0.5 and hold 2 backdate it by 4 seconds.
            if (!_changedAt.ContainsKey(item.Id) || item.State == LiveRevealState.Entering && (!_items.TryGetValue(item.Id, out var current) || current.State != item.State))
                _changedAt[item.Id] = item.Effect is { } effect && item.State is LiveRevealState.Current or LiveRevealState.Past
                    ? now - TimeSpan.FromSeconds(2 * effect.DurationSeconds + effect.HoldSeconds + 1)
                    : now;
            next[item.Id] = item;
        }
        // Replacing the dictionary drops every item absent from this snapshot.
        _items = next;
        Publish(snapshot.SlideId, snapshot.FocusMode, snapshot.PastOpacity, now);
        return true;
    }

    public bool Apply(LiveEngineEvent item, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Events apply only on top of a published snapshot for the same engine and the same slide,
        // compared without case.
        if (_identity is null || item.Identity != _identity || Current is null ||
            !string.Equals(item.SlideId, Current.SlideId, StringComparison.OrdinalIgnoreCase)) return false;
        if (item.ManualEpoch < ManualEpoch || _hasSequence && item.Sequence <= _sequence ||
            _hasSequence && item.TimestampNanos < _timestampNanos) return false;
        // Events cannot add items: an unknown id is refused before any state changes.
        if (!_items.TryGetValue(item.Item.Id, out var existing)) return false;
        ManualEpoch = item.ManualEpoch;
        _sequence = item.Sequence;
        _timestampNanos = item.TimestampNanos;
        _hasSequence = true;
        ReduceMotion = item.ReduceMotion;
        if (item.Reason == "manual") AutomationPaused = true;
        if (!_changedAt.ContainsKey(item.Item.Id) || item.Item.State == LiveRevealState.Entering &&
            (!_items.TryGetValue(item.Item.Id, out var previous) || previous.State != item.Item.State)) _changedAt[item.Item.Id] = now;
        // The static flag always comes from the snapshot's item, not from the event.
        _items[item.Item.Id] = item.Item with { IsStatic = existing.IsStatic };
        // Focus and past opacity are carried over from the last published snapshot because events
        // do not supply them.
        Publish(item.SlideId, Current.FocusPastItems, Current.PastOpacity, now);
        return true;
    }

    void Publish(string slideId, bool focusMode, double pastOpacity, DateTimeOffset now)
    {
        var snapshot = new LivePresentationSnapshot
        {
            SlideId = slideId,
            Revision = ++_revision,
            FocusPastItems = focusMode,
            PastOpacity = pastOpacity,
            ObservedAt = now,
            Elements = _items.Values.Where(item => item.Effect is null).Select(item => new LiveElementPresentation(item.ElementId, item.State)
            {
                ItemId = item.Id,
                IsStatic = item.IsStatic,
                ParagraphIndex = item.ParagraphIndex,
                ParagraphLineCount = item.ParagraphLineCount,
                CompanionElementIds = item.CompanionElementIds,
                ChangedAt = _changedAt[item.Id]
            }).ToArray(),
            Effects = _items.Values.Where(item => item.Effect is not null).Select(item => item.Effect! with
            {
                // Every published item has a _changedAt entry, because both Apply methods write
                // one before the item is stored.
                StartedAt = _changedAt[item.Id],
                State = item.State,
                IsStatic = item.IsStatic
            }).ToArray()
        };
        Current = snapshot;
    }
}
