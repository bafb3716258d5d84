/*
 * Keeps crash-recovery copies of the deck returned by the current-target delegate in step with
 * that deck's revisions. The timer and explicit requests both go through CheckpointAsync, which
 * merges overlapping requests into at most one extra pass and runs the passes in DrainAsync. Each
 * pass commits pending typing, then writes a copy through the store if the deck needs one. State
 * for each document lives in a DeckRecovery entry in a weak table guarded by _gate, and the entry
 * is retired when the deck is saved. Events and timer work go through the posting delegate, so a
 * host can marshal them onto one thread.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Recovery;

/// <summary>Checkpoints recovery copies of the current deck on a timer and on request.</summary>
public sealed partial class SlidesRecoveryLifecycle : IDisposable
{
    /// <summary>
    /// Used as both the first due time and the period, so the first timed checkpoint comes 30
    /// seconds after Start.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ISlidesRecoveryStore _store;
    private readonly Func<SlidesRecoveryTarget?> _current;
    private readonly TimeProvider _time;
    /// <summary>
    /// Runs callbacks and raises events; the default runs them inline on the calling thread, so a
    /// UI host passes a dispatcher to keep handlers on its own thread.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly object _gate = new();
    /// <summary>
    /// Weak keys let a disposed document and its DeckRecovery be collected without explicit
    /// removal; entries are read and changed under _gate.
    /// </summary>
    private readonly ConditionalWeakTable<ISlidesDocument, DeckRecovery> _decks = new();

    private ITimer? _timer;
    /// <summary>
    /// Non-null while a drain is running; every caller that arrives during it gets this same task.
    /// </summary>
    private TaskCompletionSource? _pass;
    /// <summary>
    /// Set when a checkpoint is requested mid-pass, causing exactly one more pass however many
    /// requests arrived.
    /// </summary>
    private bool _again;
    private bool _disposed;

    public SlidesRecoveryLifecycle(ISlidesRecoveryStore store,
        Func<SlidesRecoveryTarget?> current, TimeProvider? time = null,
        Action<Action>? post = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(current);
        _store = store;
        _current = current;
        _time = time ?? TimeProvider.System;
        _post = post ?? (action => action());
    }

    public event EventHandler? StateChanged;

    /// <summary>Completes only after every requested checkpoint has finished.</summary>
    public Task Idle
    {
        get
        {
            lock (_gate) return _pass?.Task ?? Task.CompletedTask;
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            // Calling Start a second time, or after Dispose, does nothing.
            if (_disposed || _timer is not null) return;
            _timer = _time.CreateTimer(
                static state => ((SlidesRecoveryLifecycle)state!).OnTimer(),
                this, Interval, Interval);
        }
    }

    /// <summary>Requests a fresh checkpoint, coalescing concurrent requests into one more pass.</summary>
    public Task CheckpointAsync()
    {
        TaskCompletionSource done;
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            if (_pass is not null)
            {
                // Example: three calls during one pass all get the same task and set this flag, so
                // the drain runs one more pass and then completes all three.
                _again = true;
                return _pass.Task;
            }
            // Asynchronous continuations keep awaiters from running inline inside TrySetResult in
            // DrainAsync.
            done = _pass = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = DrainAsync(done);
        return done.Task;
    }

    public void OnDeactivated() => _ = CheckpointAsync();

    /// <summary>Forgets the recovery state of a deck.</summary>
    public void Retire(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (_decks.TryGetValue(document, out var recovery)) RetireDeck(recovery);
    }

    /// <summary>Attaches caller-owned recovery state to a restored document.</summary>
    public void Adopt(ISlidesDocument document, string id, long revision)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // The given id and revision are taken to describe the copy already on disk, so a later
        // pass at that same revision writes nothing.
        var recovery = new DeckRecovery(this, id) { CheckpointRevision = revision };
        DeckRecovery? old;
        lock (_gate)
        {
            _decks.TryGetValue(document, out old);
            _decks.AddOrUpdate(document, recovery);
        }
        // The old entry is unsubscribed so that only the new entry reacts to this document's
        // saves.
        if (old is not null) document.Changed -= old.OnChanged;
        document.Changed += recovery.OnChanged;
    }

    /// <summary>Reports whether a copy file still matches the document revision in memory.</summary>
    public bool CopyIsCurrent(ISlidesDocument document, long revision)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate)
            return _decks.TryGetValue(document, out var deck)
                && deck.CopyIsCurrent(revision);
    }

    public string? ErrorOf(ISlidesDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_gate) return _decks.TryGetValue(document, out var deck) ? deck.Error : null;
    }

    /// <summary>Waits for the last checkpoint while RALVALIA is exiting.</summary>
    public bool TryCheckpointForSessionEnd(TimeSpan timeout)
    {
        // With no current deck, or only a disposed one, there is nothing left to checkpoint, and
        // that counts as success.
        if (_current() is not { } target || target.Document.IsDisposed) return true;
        if (target.Editor.HasPendingEditorEdits)
        {
            // Pending edits cannot be committed during exit. Request one final
            // background pass so the changes typed last can still be checkpointed.
            _ = CheckpointAsync();
            return false;
        }
        try
        {
            // Writes directly without going through _pass, and blocks the calling thread.
            var work = CheckpointDeckAsync(Track(target.Document), target.Document, CancellationToken.None);
            // A timeout returns false while the write keeps running; a false result also means the
            // write failed with an expected error.
            return work.Wait(timeout) && work.Result;
        }
        catch (AggregateException)
        {
            // Wait wraps unexpected exceptions from the checkpoint in AggregateException.
            return false;
        }
    }

    public void Dispose()
    {
        ITimer? timer;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            timer = _timer;
            _timer = null;
        }
        // The timer is disposed outside the lock, so a callback already running can still post
        // CheckpointAsync, which then returns at once because _disposed is set.
        timer?.Dispose();
        // The weak table does not unsubscribe, so detach every tracked deck here.
        foreach (var (document, deck) in _decks) document.Changed -= deck.OnChanged;
    }

    // The timer thread only schedules work through the posting delegate.
    private void OnTimer() => _post(() => _ = CheckpointAsync());

    private async Task DrainAsync(TaskCompletionSource done)
    {
        try
        {
            bool next;
            do
            {
                await PassAsync();
                lock (_gate)
                {
                    // A dispose during the pass stops further passes even if one was requested.
                    next = _again && !_disposed;
                    _again = false;
                    // Clearing _pass in the same lock that reads _again means a request arriving
                    // after this point starts a new drain instead of being lost.
                    if (!next) _pass = null;
                }
            } while (next);
        }
        finally
        {
            // Covers an exit by exception; the equality check leaves a newer drain's pass
            // untouched.
            lock (_gate) if (_pass == done) _pass = null;
            done.TrySetResult();
        }
    }

    private async Task PassAsync()
    {
        try
        {
            if (_current() is not { } target || target is { Document.IsDisposed: true, }
                or { Editor.IsOpeningDeck: true, }) return;
            var deck = Track(target.Document);
            // Links the editor's status display to this deck's state only if no status is set yet.
            target.Editor.RecoveryStatus ??= deck;
            if (target.Editor.HasPendingEditorEdits)
                await target.Editor.CommitTypingAsync();
            // Committing typing awaits, so the user may have switched decks or closed this one in
            // the meantime; the write is dropped in that case.
            if (target.Document.IsDisposed
                || _current() is not { } current || current.Document != target.Document) return;
            await CheckpointDeckAsync(deck, target.Document, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // The error is recorded against the deck that is current at failure time, and only if
            // that deck is already tracked.
            if (_current() is { } target && _decks.TryGetValue(target.Document, out var deck))
                Fail(deck, exception);
        }
    }

    private async Task<bool> CheckpointDeckAsync(DeckRecovery deck,
        ISlidesDocument document, CancellationToken cancellationToken)
    {
        try
        {
            // ConfigureAwait(false) lets the rest run on a pool thread; events still reach
            // handlers through _post.
            var summary = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
            // An empty deck has nothing to recover; do not spend a recovery slot on it.
            if (summary.Slides.Count == 0) return true;
            if (!SlidesDeckDropPolicy.NeedsQuestion(summary, document.FilePath))
            {
                // Saving replaces recovery with the document path. Only a copy
                // that was actually written needs retiring.
                bool hadCopy;
                // A revision of -1 means no copy has been written for this deck.
                lock (_gate) hadCopy = deck.CheckpointRevision >= 0;
                if (hadCopy) RetireDeck(deck);
                return true;
            }
            lock (_gate)
            {
                // An earlier error forces a rewrite even when the revision is unchanged.
                if (deck.CheckpointRevision == summary.Revision && deck.Error is null) return true;
                // Counts writes in flight, so a retirement requested meanwhile can wait for the
                // last one.
                deck.Writing++;
            }
            var written = false;
            try
            {
                // The store supplies a path, and the document writes its checkpoint there.
                await _store.WriteAsync(deck.Id,
                    path => document.CheckpointAsync(path, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
                written = true;
            }
            catch (Exception exception) when (IsExpected(exception)) { Fail(deck, exception); }
            finally
            {
                bool retire;
                lock (_gate)
                {
                    deck.Writing--;
                    if (written)
                    {
                        // Math.Max keeps the revision from moving back when overlapping writes
                        // finish out of order: if the write for revision 7 finishes before the one
                        // for 5, it stays at 7.
                        deck.CheckpointRevision = Math.Max(deck.CheckpointRevision, summary.Revision);
                        deck.Error = null;
                    }
                    // A deferred retirement runs only when the last write in flight finishes.
                    retire = deck.RetireWhenWritten && deck.Writing == 0;
                    if (retire) deck.RetireWhenWritten = false;
                }
                if (retire) RetireDeck(deck);
            }
            RaiseStateChanged(deck);
            return written;
        }
        catch (Exception exception) when (IsExpected(exception))
        {
            Fail(deck, exception);
            return false;
        }
    }

    private void Fail(DeckRecovery deck, Exception exception)
    {
        lock (_gate) deck.Error = exception.Message;
        RaiseStateChanged(deck);
    }

    private void RaiseStateChanged(DeckRecovery deck)
        => _post(() =>
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
            deck.RaiseChanged();
        });

    /// <summary>
    /// Only these types become recorded errors; all others escape to PassAsync or
    /// TryCheckpointForSessionEnd.
    /// </summary>
    private static bool IsExpected(Exception exception) => exception is
        SlidesException or IOException or UnauthorizedAccessException or
        JsonException or ObjectDisposedException or InvalidOperationException or
        OperationCanceledException or TimeoutException;

    private DeckRecovery Track(ISlidesDocument document)
    {
        DeckRecovery created;
        lock (_gate)
            if (_decks.TryGetValue(document, out var old)) return old;
        // The id is built outside the lock and dropped if another thread registered the document
        // first.
        created = new DeckRecovery(this, Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture).ToUpperInvariant());
        lock (_gate)
        {
            if (_decks.TryGetValue(document, out var existing)) return existing;
            _decks.Add(document, created);
        }
        document.Changed += created.OnChanged;
        return created;
    }

    private sealed class DeckRecovery : ISlidesRecoveryStatus
    {
        private readonly SlidesRecoveryLifecycle _owner;
        private string? _error;

        public DeckRecovery(SlidesRecoveryLifecycle owner, string id)
        {
            _owner = owner;
            Id = id;
            // -1 marks that no copy has been written yet, so CopyIsCurrent is false for every
            // revision.
            CheckpointRevision = -1;
        }

        public string Id { get; }
        public event EventHandler? Changed;
        public long CheckpointRevision { get; set; }
        public int Writing { get; set; }
        public bool RetireWhenWritten { get; set; }
        /// <summary>
        /// The setter takes no lock; every assignment in this class is made while holding _gate.
        /// </summary>
        public string? Error { get { lock (_owner._gate) return _error; } set => _error = value; }

        public bool CopyIsCurrent(long revision)
        {
            lock (_owner._gate)
                return Error is null && CheckpointRevision >= 0
                    && CheckpointRevision == revision;
        }

        public void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

        public void OnChanged(object? sender, SlidesChangedEventArgs args)
        {
            // Only the save function retires recovery; every other change leaves the copy for the
            // next pass.
            if (args.Function != "ralvalia_slides_save") return;
            // Retirement is posted rather than run on the thread that raised the document event.
            _owner._post(() => _owner.RetireDeck(this));
        }
    }
}
