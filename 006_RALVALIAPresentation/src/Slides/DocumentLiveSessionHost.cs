/*
 * Runs one live slide session against the current slides document through begin, command and end
 * engine calls, each passing through a single-slot semaphore. BeginAsync binds the document and
 * resets initialization, and CommandAsync is refused until Publish has accepted a snapshot for
 * that binding. A generation counter lets Publish drop replies that a later Begin or End has
 * superseded.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Document-backed live session transport. Every command passes through one
/// async gate, so commands cannot interleave into parallel engine writes.
/// </summary>
public sealed class DocumentLiveSessionHost(
    Func<ISlidesDocument?> document) : ISlideLiveSessionHost, IDisposable
{
    private readonly SemaphoreSlim _serial = new(1, 1);
    private ISlidesDocument? _bound;
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Bumped before waiting on the gate, so a queued Begin or End invalidates replies still in
    /// flight.
    /// </summary>
    private int _generation;

    /// <summary>Compact JSON events, including the first snapshot for every new session.</summary>
    public event Action<string>? JsonEvent;

    public async Task<bool> BeginAsync(
        string slideId,
        bool reduceMotion,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(slideId, out var id)) return false;
        // For example, Begin A takes generation 1 and awaits the engine; Begin B then takes 2, so
        // A's Publish compares 1 with 2 and returns false.
        var generation = Interlocked.Increment(ref _generation);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            if (_disposed || document() is not { IsDisposed: false } slides) return false;
            _bound = slides; _initialized = false;
            var json = await slides.CallAsync("live.session.begin",
                $$"""{"slideId":"{{id:D}}","reduceMotion":{{(reduceMotion ? "true" : "false")}}}""",
                cancellationToken).ConfigureAwait(true);
            return Publish(json, generation);
        }
        catch (Exception ex) when (ex is SlidesException or ObjectDisposedException
            or InvalidOperationException or JsonException)
        {
            // _initialized stays false here, so every command is refused until a later Begin
            // publishes a snapshot.
            _bound = null; return false;
        }
        finally { _serial.Release(); }
    }

    public async Task<bool> CommandAsync(
        string commandJson,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Only read, never bumped, so commands never invalidate one another; only Begin and End
        // do.
        var generation = Volatile.Read(ref _generation);
        await _serial.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            // Refuses when the provider now returns a different document than the one Begin bound.
            if (_disposed || !_initialized || _bound is not { IsDisposed: false } slides
                || !ReferenceEquals(slides, document())) return false;
            var json = await slides.CallAsync("live.session.command", commandJson, cancellationToken)
                .ConfigureAwait(true);
            return Publish(json, generation);
        }
        catch (Exception ex) when (ex is SlidesException or ObjectDisposedException
            or InvalidOperationException or JsonException)
        {
            return false;
        }
        finally { _serial.Release(); }
    }

    public async Task EndAsync()
    {
        // Bumped before waiting, so a Begin or command already in flight publishes nothing.
        Interlocked.Increment(ref _generation);
        await _serial.WaitAsync().ConfigureAwait(true);
        try
        {
            var bound = _bound; _bound = null; _initialized = false;
            if (bound is { IsDisposed: false })
                await bound.CallAsync("live.session.end", "{}").ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is SlidesException or ObjectDisposedException
            or InvalidOperationException)
        {
            // Closing a deck must not tear the shell down after its session expires.
        }
        finally { _serial.Release(); }
    }

    private bool Publish(string json, int generation)
    {
        // A stale or disposed reply returns false without raising any event.
        if (_disposed || generation != Volatile.Read(ref _generation)) return false;
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A reply without a valid snapshot returns false and leaves _initialized unchanged.
        if (!root.TryGetProperty("snapshot", out var snapshot)
            || !SlideLiveProtocol.TryParseSnapshot(snapshot.GetRawText(), out _))
            return false;
        // On the first accepted reply, the snapshot is raised before the events; on later replies,
        // the events come first and the snapshot last.
        var wasInitialized = _initialized;
        _initialized = true;
        if (!wasInitialized) JsonEvent?.Invoke(snapshot.GetRawText());
        if (root.TryGetProperty("events", out var events))
            foreach (var value in events.EnumerateArray())
            {
                var raw = value.GetRawText();
                // Events that fail TryParseEvent are skipped silently, and the rest are still
                // raised.
                if (SlideLiveProtocol.TryParseEvent(raw, out _)) JsonEvent?.Invoke(raw);
            }
        if (wasInitialized) JsonEvent?.Invoke(snapshot.GetRawText());
        return true;
    }

    public void Dispose()
    {
        _disposed = true; _bound = null;
    }
}
