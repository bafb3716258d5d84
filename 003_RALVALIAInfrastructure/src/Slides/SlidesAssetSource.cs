using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Bytes for renderer pictures, read on demand from the slides document and kept to a bound.
///
/// Every image source, the raster fallback, and the PDF page mask costs a worker round-trip on demand
/// (<see cref="GetAssetBytes"/>). <see cref="PrefetchAsync"/> warms this cache —
/// one request per distinct asset, walking the flattened list — so painting reads memory
/// instead. The cache is bounded: everything in it can be fetched again, so it is
/// reconstructible and must not grow without limit. Eviction is oldest-touched-first —
/// correctness never depends on it, because a miss simply asks the worker again.
///
/// It is per document rather than per manager or per app, so that reloading a document
/// cannot serve its successor the previous file's bytes, nor release an export's assets.
/// </summary>
public sealed class SlidesAssetSource : ISlideAssetSource
{
    private readonly Func<ISlidesDocument?> _document;
    private readonly long _maxBytes;

    /// <summary>
    /// An asset whose fetch failed during a paint is not asked for again by later paints until this
    /// long has passed.
    /// </summary>
    internal TimeSpan RetryAbsentAfter { get; set; } = TimeSpan.FromSeconds(10);

    private readonly object _gate = new();
    /// <summary>
    /// Keys compare ignoring case throughout, so ids differing only in case share one entry, one
    /// pin count and one in-flight fetch.
    /// </summary>
    private readonly Dictionary<string, byte[]> _bytes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Most recently touched ids sit at the front; eviction walks from the back.
    /// </summary>
    private readonly LinkedList<string> _order = new();
    /// <summary>
    /// A count per id, because overlapping exports can pin the same asset; it stays pinned until
    /// every hold has released it.
    /// </summary>
    private readonly Dictionary<string, int> _pinned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids with a background fetch in flight, with the repaint actions to run when it lands; one
    /// fetch serves every paint that asks meanwhile.
    /// </summary>
    private readonly Dictionary<string, HashSet<Action>> _fetching = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tick count at which a background fetch failed, read against RetryAbsentAfter.
    /// </summary>
    private readonly Dictionary<string, long> _absent = new(StringComparer.OrdinalIgnoreCase);
    private long _held;
    /// <summary>
    /// Raised by Clear; a background fetch begun under an earlier value does not store its bytes.
    /// </summary>
    private long _generation;

    /// <summary>
    /// maxBytes is a soft bound: pinned entries and the front entry are never evicted, so
    /// CachedBytes can exceed it.
    /// </summary>
    public SlidesAssetSource(Func<ISlidesDocument?> document, long maxBytes = 128L * 1024 * 1024)
    {
        _document = document;
        _maxBytes = maxBytes;
    }

    /// <summary>Bytes the cache currently holds.</summary>
    public long CachedBytes { get { lock (_gate) return _held; } }

    /// <inheritdoc/>
    public byte[]? GetAssetBytes(string assetId)
    {
        if (string.IsNullOrEmpty(assetId)) return null;
        if (TryGet(assetId, out var cached)) return cached;

        // On the document's worker thread the synchronous request below would wait for the
        // thread blocked inside this very call. Return nothing; a later call finds the bytes
        // once they are cached.
        if (NativeSlidesDocument.IsOnSlidesWorkerThread) return null;

        var immediate = _document();
        if (immediate is null || immediate.IsDisposed) return null;

        // While a slide is being drawn, ask the worker from another thread. The paint's
        // repaint actions run once the bytes arrive.
        var repaint = PaintScope.Current;
        if (repaint is not null)
        {
            // Returning null here lets the paint draw without the picture now and redraw once the
            // bytes are stored.
            FetchForPaint(assetId, immediate, repaint);
            return null;
        }

        try
        {
            // Blocks the caller until the worker answers; reached only off the worker thread and
            // outside a paint.
            var asset = immediate.AssetBytesAsync(assetId).GetAwaiter().GetResult();
            var bytes = Decode(asset);
            Store(assetId, bytes);
            return bytes;
        }
        catch (Exception ex) when (ex is SlidesException or ObjectDisposedException or FormatException)
        {
            return null;
        }
    }

    private void FetchForPaint(string assetId, ISlidesDocument document, Action repaint)
    {
        long generation;
        lock (_gate)
        {
            // TickCount64 is monotonic, so a clock change cannot shorten or stretch the retry
            // wait.
            if (_absent.TryGetValue(assetId, out var checkedAt))
            {
                if (Environment.TickCount64 - checkedAt < (long)RetryAbsentAfter.TotalMilliseconds) return;
                _absent.Remove(assetId);
            }

            if (_fetching.TryGetValue(assetId, out var repaints)) { repaints.Add(repaint); return; }
            _fetching[assetId] = [repaint];
            generation = _generation;
        }

        // The document captured here is the one current at request time, so a later reload does
        // not redirect this fetch.
        _ = Task.Run(async () =>
        {
            bool stored = false;
            bool stale;
            Action[] repaints;
            try
            {
                var asset = await document.AssetBytesAsync(assetId).ConfigureAwait(false);
                var bytes = Decode(asset);
                lock (_gate)
                {
                    // A fetch begun before a Clear belongs to the previous document and is not stored.
                    if (generation == _generation)
                    {
                        Store(assetId, bytes);
                        stored = true;
                    }
                }
            }
            catch (Exception ex) when (ex is SlidesException or ObjectDisposedException or FormatException)
            {
                // Swallowed deliberately — see SlidesException's doc comment.
            }

            lock (_gate)
            {
                // Only failures are recorded as absent; a success clears nothing here because a
                // stored id is found by TryGet before this method is reached.
                stale = generation != _generation;
                if (!stored && !stale)
                {
                    _absent[assetId] = Environment.TickCount64;
                }

                // The pending set is taken under the lock, so a repaint added after this point
                // starts a fresh fetch rather than being lost.
                repaints = _fetching.Remove(assetId, out var pending)
                    ? [.. pending]
                    : [];
            }
            // After a failure no repaint runs, since the picture would still be missing; a fetch
            // outdated by a Clear still repaints, so the paint asks the current document.
            if (stored || stale) PaintScope.Invoke(repaints);
        });
    }

    /// <summary>
    /// Warm the cache with everything <paramref name="list"/> rasterises, in paint order,
    /// so the painting thread never issues a synchronous worker request. Assets already
    /// cached are not refetched.
    /// </summary>
    public async Task PrefetchAsync(DisplayList list, CancellationToken cancellationToken = default)
    {
        var document = _document();
        if (document is null) return;
        long generation;
        lock (_gate) generation = _generation;

        foreach (var id in AssetIdsOf(list))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only touches already cached entries; Store would otherwise refresh recency anyway.
            if (TryGet(id, out _)) continue;

            try
            {
                var asset = await document.AssetBytesAsync(id, cancellationToken).ConfigureAwait(false);
                var bytes = Decode(asset);
                // A prefetch begun before a Clear belongs to the previous document and is not stored.
                lock (_gate) if (generation == _generation) Store(id, bytes);
            }
            catch (Exception ex) when (ex is SlidesException or ObjectDisposedException or FormatException)
            {
                // Swallowed deliberately — see SlidesException's doc comment.
            }
        }
    }

    /// <summary>
    /// Warm every asset any slide of the document may rasterise, and hold them until the returned
    /// handle is disposed.
    ///
    /// An export renders a document in one pass and cannot refetch mid-stream the way a paint can.
    /// This resolves the assets up front, and pins what it fetched so the bounded cache does not
    /// evict the very assets the pass is about to read.
    /// </summary>
    public async Task<IDisposable> PrefetchForExportAsync(
        ISlidesDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The hold exists before any await, so pins taken before a failure or cancellation are
        // released by the catch below.
        var hold = new ExportHold(this);

        try
        {
            var deck = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
            foreach (var slide in deck.Slides)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Display lists are built at scale 1.0 only to learn which assets a slide uses.
                var forAssets = await document.SlideDisplayListAsync(
                    slide.Id,
                    1.0,
                    null,
                    cancellationToken).ConfigureAwait(false);

                foreach (var id in ExportAssetIdsOf(forAssets))
                {
                    // The asset is pinned before it is fetched, so eviction triggered by later
                    // stores in this loop cannot drop it; an id already pinned by this hold is
                    // skipped.
                    if (!hold.Pin(id) || TryGet(id, out _)) continue;
                    try
                    {
                        var asset = await document.AssetBytesAsync(id, cancellationToken).ConfigureAwait(false);
                        Store(id, Decode(asset));
                    }
                    catch (Exception ex) when (ex is SlidesException or ObjectDisposedException or FormatException)
                    {
                        // Swallowed deliberately — see SlidesException's doc comment.
                    }
                }
            }
            return hold;
        }
        catch
        {
            // Releasing the pins before rethrowing keeps a failed export from holding memory in
            // the cache indefinitely.
            hold.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The assets an export fetches up front for <paramref name="list"/>: PDF page masks and
    /// raster fallbacks, each once, in paint order.
    /// </summary>
    public static IReadOnlyList<string> ExportAssetIdsOf(DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids are added in paint order; the first case-insensitive occurrence wins and empty ids
        // are ignored.
        void Add(string? id)
        {
            if (!string.IsNullOrEmpty(id) && seen.Add(id)) ids.Add(id);
        }

        foreach (var element in list.Elements)
        {
            Add(element.PdfPage?.AssetId);
            Add(element.FallbackAssetId);
        }

        return ids;
    }

    /// <summary>
    /// Every asset <paramref name="list"/> may paint — the background and path or cell picture
    /// fills, images, PDF page masks, and raster fallbacks — each once, in paint order.
    /// </summary>
    public static IReadOnlyList<string> AssetIdsOf(DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? id)
        {
            if (!string.IsNullOrEmpty(id) && seen.Add(id)) ids.Add(id);
        }

        void AddFill(DisplayFill? fill) => Add(fill?.AssetId);

        AddFill(list.Background);
        foreach (var element in list.Elements)
        {
            Add(element.Image?.AssetId);
            Add(element.PdfPage?.AssetId);
            Add(element.FallbackAssetId);
            foreach (var path in element.Paths ?? []) AddFill(path.Fill);
            foreach (var cell in element.Table?.Cells ?? []) AddFill(cell.Fill);
        }

        return ids;
    }

    /// <summary>Drop everything. Called when a new document loads.</summary>
    public void Clear()
    {
        // Pins and in-flight fetches are left as they are, so an export hold still releases
        // cleanly after a clear.
        lock (_gate)
        {
            _bytes.Clear();
            _order.Clear();
            _absent.Clear();
            _held = 0;
            _generation++;
        }
    }

    private static byte[] Decode(AssetBytes asset) => Convert.FromBase64String(asset.Bytes);

    private bool TryGet(string assetId, out byte[] bytes)
    {
        lock (_gate)
        {
            // A hit moves the id to the front, making it the last candidate for eviction.
            if (!_bytes.TryGetValue(assetId, out bytes!)) return false;
            _order.Remove(assetId);
            _order.AddFirst(assetId);
            return true;
        }
    }

    private void Store(string assetId, byte[] bytes)
    {
        lock (_gate)
        {
            // Replacing an entry subtracts the old size first, so _held stays the sum of the
            // cached lengths.
            if (_bytes.Remove(assetId, out var prior))
            {
                _held -= prior.Length;
                _order.Remove(assetId);
            }
            _bytes[assetId] = bytes;
            _order.AddFirst(assetId);
            _held += bytes.Length;
            EvictLocked();
        }
    }

    private void EvictLocked()
    {
        // A pinned asset is skipped, not stopped at — a more recently touched unpinned asset
        // before it is still reclaimable.
        var node = _order.Last;
        // The front node is never evicted, so the entry just stored survives even if it alone
        // exceeds the bound.
        while (_held > _maxBytes && node is not null && node != _order.First)
        {
            var previous = node.Previous;
            if (!_pinned.ContainsKey(node.Value))
            {
                _order.Remove(node);
                if (_bytes.Remove(node.Value, out var dropped)) _held -= dropped.Length;
            }
            node = previous;
        }
    }

    private void Pin(string assetId)
    {
        // Pinning an id that is not cached is allowed; the count protects it once it is stored.
        lock (_gate) _pinned[assetId] = _pinned.GetValueOrDefault(assetId) + 1;
    }

    private void Unpin(IEnumerable<string> assetIds)
    {
        lock (_gate)
        {
            foreach (var id in assetIds)
            {
                if (!_pinned.TryGetValue(id, out var count)) continue;
                if (count <= 1) _pinned.Remove(id); else _pinned[id] = count - 1;
            }
            // Memory that pins held above the bound is reclaimed as soon as they are released.
            EvictLocked();
        }
    }

    private sealed class ExportHold : IDisposable
    {
        private SlidesAssetSource _owner;
        private readonly List<string> _ids = [];
        private int _disposed;

        public ExportHold(SlidesAssetSource owner)
        {
            _owner = owner;
        }

        public bool Pin(string assetId)
        {
            // Each hold pins an id once, so one Dispose undoes exactly the pins this hold added.
            if (_ids.Contains(assetId, StringComparer.OrdinalIgnoreCase)) return false;
            _ids.Add(assetId);
            _owner.Pin(assetId);
            return true;
        }

        public void Dispose()
        {
            // Dispose may run more than once, or from both the catch and the caller; only the
            // first call unpins.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _owner.Unpin(_ids);
        }
    }
}
