/*
 * Keeps up to five recent decks in memory, newest first. Paths are compared without regard to
 * case, and all list access goes under one lock. Remember, Forget and Clear raise Changed after
 * the lock is released.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>Bounded, process-local recents for tests; it writes no disk state.</summary>
public sealed class InMemoryRecentDecks(TimeProvider? clock = null) : IRecentDecks
{
    private readonly object _gate = new();
    private readonly List<RecentDeck> _items = new();
    /// <summary>
    /// The clock can be injected so tests control the recorded time.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <inheritdoc />
    public int Limit => 5;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public Task<IReadOnlyList<RecentDeck>> ListAsync(CancellationToken cancellationToken = default)
    {
        // The list returned is a copy, so callers never see later changes.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<RecentDeck>>(_items.ToArray());
    }

    /// <inheritdoc />
    public Task RememberAsync(string path, ReadOnlyMemory<byte> thumbnailPng = default, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // An existing entry for the same path, compared without regard to case, is dropped so
            // the path appears once.
            _items.RemoveAll(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
            // Inserted first so the newest interaction wins the MRU slot.
            _items.Insert(0, new RecentDeck(path, Path.GetFileNameWithoutExtension(path), _clock.GetUtcNow(), null));
            // Remembering a sixth deck drops the oldest. The thumbnail argument is not stored; the
            // entry's last field is null.
            if (_items.Count > Limit)
                _items.RemoveRange(Limit, _items.Count - Limit);
        }
        // Changed is raised outside the lock, so handlers can call back into this object.
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ForgetAsync(string path, CancellationToken cancellationToken = default)
    {
        lock (_gate)
            _items.RemoveAll(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        // Changed is raised even when no entry matched the path.
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
            _items.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
