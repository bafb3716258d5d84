/*
 * Keeps decoded SkiaSharp images for slide assets under a byte budget, together with downscaled
 * proxies, exact-size copies and kept decode sources built from them, plus a separate bounded
 * store of the encoded bytes they came from. Lookups that decode or resample first snapshot the
 * generation under _gate. They then read, decode and resample outside the lock, re-take it, and
 * admit the result only if the generation still matches; otherwise the result goes back to the
 * caller unadmitted. LeaseFor and LeaseExact check PaintScope.Current: during a paint they avoid
 * slow work by scheduling a background proxy build or recording an exact-size wish. All kept
 * images share one LRU list whose front is the most recently used entry.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// Decoded images keyed by asset id, beside size-matched proxies and
/// exact-size copies, evicted least-recently-used within a byte budget.
/// A bounded cache of encoded bytes sits next to it. Clear starts a new
/// generation; work begun under an older one is handed back but not
/// admitted. Hits touch LRU order.
/// </summary>
public sealed partial class ImageCache : IDisposable
{
    /// <summary>
    /// Proxy widths are powers of two from 256 up to 16384; 16384 also caps each side of an exact
    /// size.
    /// </summary>
    private const int MinProxyWidth = 256;
    private const int MaxProxyWidth = 16384;
    /// <summary>
    /// Encoded arrays larger than 16 MiB are returned to callers but never kept, and the kept
    /// arrays together stay within this total.
    /// </summary>
    private const long MaxEncodedBytes = 16L * 1024 * 1024;
    // Exact sizes are budgeted by area.
    private const long MaxExactPixels = 3_840L * 2_400L;
    /// <summary>
    /// TrimExactSizes keeps at most six exact-size entries per asset: the one just admitted plus
    /// the five most recently used others.
    /// </summary>
    private const int MaxExactSizesPerPicture = 6;
    /// <summary>
    /// Linear filtering without mipmaps for each halving step in Resample.
    /// </summary>
    private static readonly SKSamplingOptions Halving =
        new(SKFilterMode.Linear, SKMipmapMode.None);
    /// <summary>
    /// Catmull-Rom cubic for the final pass when the size changes.
    /// </summary>
    private static readonly SKSamplingOptions Cubic =
        new(SKCubicResampler.CatmullRom);
    /// <summary>
    /// Nearest sampling for a pass that keeps the size, so pixels are copied unchanged.
    /// </summary>
    private static readonly SKSamplingOptions Copy =
        new(SKFilterMode.Nearest, SKMipmapMode.None);
    /// <summary>
    /// Sum of the lengths of the arrays in _encodedOrder, kept within MaxEncodedBytes.
    /// </summary>
    private long _encodedBytes;

    /// <summary>
    /// Guards every field below; it is held only for bookkeeping, never across reads, decodes or
    /// resampling.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cache key to LRU node; a key is the bare asset id for a full image, or the id plus a suffix
    /// from ProxyKey, ExactKey or SourceKey, all compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<Entry>> _map =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// First is the most recently used entry; Trim drops from Last.
    /// </summary>
    private readonly LinkedList<Entry> _order = new();
    /// <summary>
    /// Sum of SharedImage.Bytes over every entry in _order.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Bumped by Clear; work carrying an older value is never admitted.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Upright natural size per asset, kept when its images are evicted and dropped only by Clear.
    /// </summary>
    private readonly Dictionary<string, (int W, int H)> _sizes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Proxy keys with a background build in flight, mapped to the generation that started it.
    /// </summary>
    private readonly Dictionary<string, long> _building =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source is kept so a cached array is reused only for the same source object.
    /// </summary>
    private sealed record EncodedEntry(
        string AssetId, ISlideAssetSource Source, byte[] Bytes);
    private readonly Dictionary<string, LinkedListNode<EncodedEntry>> _encodedMap =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<EncodedEntry> _encodedOrder = new();
    /// <summary>
    /// Exact keys whose decode came back null in this generation; LeaseExact returns null for them
    /// without trying again.
    /// </summary>
    private readonly HashSet<string> _exactFailed =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The newest size wish for one drawing of one asset. Bursts of new
    /// targets coalesce into a single fulfillment once wishing stops.
    /// </summary>
    private sealed class ExactWish
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Environment.TickCount64 at the last size change, backdated for a first wish.
        /// </summary>
        public long Stamp { get; set; }
        public required ISlideAssetSource Source { get; init; }
        public required long Generation { get; init; }
    }

    /// <summary>
    /// One wish per asset and repaint delegate.
    /// </summary>
    private readonly Dictionary<
        (string Asset, Action Repaint), ExactWish> _wishes =
        new(WishKeyComparer.Instance);

    /// <summary>
    /// Asset ids compare ignoring case, matching the other dictionaries, while repaint delegates
    /// compare by identity, so two delegate instances for the same method make separate wishes.
    /// </summary>
    private sealed class WishKeyComparer
        : IEqualityComparer<(string Asset, Action Repaint)>
    {
        public static readonly WishKeyComparer Instance = new();
        public bool Equals(
            (string Asset, Action Repaint) x, (string Asset, Action Repaint) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Asset, y.Asset)
            && ReferenceEquals(x.Repaint, y.Repaint);
        /// <summary>
        /// Hashes agree with Equals: RuntimeHelpers.GetHashCode is the identity hash and ignores
        /// any override on the delegate.
        /// </summary>
        public int GetHashCode((string Asset, Action Repaint) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Asset),
                RuntimeHelpers.GetHashCode(obj.Repaint));
    }
    /// <summary>
    /// Settle window in milliseconds; Wish backdates a new wish's stamp by this much.
    /// </summary>
    private const int PaintSettleMilliseconds = 120;

    public ImageCache(long maxBytes = 96L * 1024 * 1024)
    {
        // A budget of zero or less becomes one byte, so Trim then leaves only the newest entry.
        MaxBytes = Math.Max(1L, maxBytes);
    }

    public long MaxBytes { get; }

    public long CurrentBytes { get { lock (_gate) return _bytes; } }
    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>
    /// Leases the full image under the current generation.
    /// </summary>
    public SharedImage? Lease(string assetId, ISlideAssetSource source)
    {
        long generation;
        lock (_gate)
        {
            generation = _generation;
        }

        return Lease(assetId, source, generation);
    }

    /// <summary>
    /// The full decoded image, from the cache or decoded now (from the
    /// supplied bytes when the caller already read them).
    /// </summary>
    private SharedImage? Lease(
        string assetId, ISlideAssetSource source, long generation,
        byte[]? suppliedBytes = null)
    {
        // An empty id counts as missing and is not looked up.
        if (string.IsNullOrEmpty(assetId))
            return null;
        lock (_gate)
        {
            // A hit moves the node to the front so it is evicted last, and hands out a new lease
            // while the cache keeps its own.
            if (generation == _generation
                && _map.TryGetValue(assetId, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Image.Retain();
            }
        }

        // The read happens outside the lock; bytes the caller supplied skip ReadEncoded entirely.
        var bytes = suppliedBytes ?? ReadEncoded(assetId, source, generation);
        if (bytes is null || bytes.Length == 0)
            return null;
        // FromEncodedData may defer decoding; ToRasterImage forces the pixels into memory so later
        // draws do not decode again.
        var encoded = SKImage.FromEncodedData(bytes);
        if (encoded is null)
            return null;
        var raster = encoded.ToRasterImage();
        // ToRasterImage can return the same instance when the image is already raster; disposing
        // it then would destroy the result.
        if (!ReferenceEquals(raster, encoded))
            encoded.Dispose();
        if (raster is null)
            return null;
        // Full images carry proxy: false; resampled proxies and kept decode sources carry proxy:
        // true.
        var shared = new SharedImage(raster, proxy: false);
        lock (_gate)
        {
            // Cleared while decoding: the caller gets the image, but the cache does not keep it.
            if (generation != _generation)
                return shared;
            // Another thread may have decoded the same asset meanwhile; its entry wins and this
            // decode is released.
            if (_map.TryGetValue(assetId, out var existing))
            {
                shared.Dispose();
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Image.Retain();
            }
            // Recording the size lets LeaseFor, IsReady and NaturalSize answer later without
            // reading the asset.
            _sizes[assetId] = (shared.Image.Width, shared.Image.Height);
            return Admit(assetId, assetId, shared);
        }
    }

    /// <summary>
    /// An image no wider than the device pixels it lands on needs: a
    /// cached proxy when the asset's size is known, otherwise the full
    /// image, with its proxy built now or, during a paint, in the
    /// background. Outside a paint an undecoded asset is decoded straight
    /// to proxy size when a proxy pays.
    /// </summary>
    public SharedImage? LeaseFor(
        string assetId, ISlideAssetSource source,
        double devicePixelWidth, double devicePixelHeight)
    {
        if (string.IsNullOrEmpty(assetId))
            return null;
        (int W, int H) size;
        bool known;
        long generation;
        lock (_gate)
        {
            generation = _generation;
            known = _sizes.TryGetValue(assetId, out size);
        }
        // With the size known, the proxy width is chosen before anything is decoded. Example:
        // 1000×500 device pixels over a 4000×2000 asset give width 1024, looked up under that
        // proxy key.
        if (known)
        {
            var width = ProxyWidthFor(
                devicePixelWidth, devicePixelHeight, size.W, size.H);
            // Zero means the full image is the right answer at this size.
            if (width == 0)
                return Lease(assetId, source, generation);

            var sized = LeaseCached(ProxyKey(assetId, width), generation);
            if (sized is not null)
                return sized;
        }

        // Inside a paint nothing waits on a proxy: the full image is drawn now and the proxy is
        // built later.
        var deferring = PaintScope.Current is not null;

        var full = LeaseCached(assetId, generation);
        // During a paint a missing full image is still decoded synchronously, since there is
        // nothing else to draw.
        if (full is null && deferring)
            full = Lease(assetId, source, generation);
        // Outside a paint, an asset not yet decoded can skip the full decode when a proxy will do.
        if (full is null && !deferring)
        {
            // One encoded read serves both the header (so the answer can
            // be a proxy) and the decode.
            var bytes = ReadEncoded(assetId, source, generation);
            if (bytes is null || bytes.Length == 0)
                return null;
            // CreateCopy gives the codec its own copy, independent of the array held in the
            // encoded cache.
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is not null)
            {
                // Header dimensions with EXIF quarter turns applied, so the width rule sees the
                // displayed shape.
                var natural = Upright(codec);
                var width = ProxyWidthFor(
                    devicePixelWidth, devicePixelHeight,
                    natural.W, natural.H);
                // DecodeProxy records the natural size and admits the proxy, so the next LeaseFor
                // takes the known-size path.
                if (width > 0)
                    return DecodeProxy(
                        assetId, codec, width,
                        natural.W, natural.H, generation);
            }
            // Too small for a proxy, or no codec: decode in full.
            full = Lease(assetId, source, generation, bytes);
        }

        if (full is null)
            return null;

        // Recomputed from the decoded image, which also covers the case where the size was unknown
        // at the top.
        var proxyWidth = ProxyWidthFor(
            devicePixelWidth, devicePixelHeight,
            full.Image.Width, full.Image.Height);
        if (proxyWidth == 0)
            return full;
        var proxyKey = ProxyKey(assetId, proxyWidth);
        var proxy = LeaseCached(proxyKey, generation);
        // A proxy already exists, so the lease on the full image is released.
        if (proxy is not null)
        {
            full.Dispose();
            return proxy;
        }
        var repaint = PaintScope.Current;
        if (repaint is not null)
        {
            // BuildInBackground takes its own lease on the full image and releases it when done;
            // the caller gets the original lease.
            BuildInBackground(
                proxyKey, assetId, full.Retain(), proxyWidth, repaint,
                generation);
            return full;
        }
        try
        {
            // Build admits the proxy and returns a lease on it; the finally releases this method's
            // lease on the full image on every path.
            return Build(proxyKey, assetId, full.Image, proxyWidth, generation)
                ?? full.Retain();
        }
        finally
        {
            full.Dispose();
        }
    }

    /// <summary>
    /// No decode, ever: whether the cache holds the image LeaseFor would
    /// hand back at this size.
    /// </summary>
    public bool IsReady(
        string assetId, double devicePixelWidth, double devicePixelHeight)
    {
        // An empty id has nothing to load, so it counts as ready; LeaseFor returns null for it.
        if (string.IsNullOrEmpty(assetId))
            return true;
        lock (_gate)
        {
            // An unknown size means LeaseFor would have to read or decode.
            if (!_sizes.TryGetValue(assetId, out var size))
                return false;
            var width = ProxyWidthFor(
                devicePixelWidth, devicePixelHeight, size.W, size.H);
            // Checks the key LeaseFor looks up first: the bare id when no proxy pays, else the
            // proxy key.
            return _map.ContainsKey(width == 0
                ? assetId : ProxyKey(assetId, width));
        }
    }

    /// <summary>
    /// Upright natural size: as recorded, else from the encoded header.
    /// Nothing is read while a paint is in progress.
    /// </summary>
    internal (int W, int H)? NaturalSize(string assetId, ISlideAssetSource source)
    {
        if (string.IsNullOrEmpty(assetId))
            return null;
        long generation;
        lock (_gate)
        {
            // A recorded size answers without reading, even during a paint.
            if (_sizes.TryGetValue(assetId, out var known))
                return known;
            generation = _generation;
        }
        // During a paint an unknown size stays unknown rather than reading the asset.
        if (PaintScope.Current is not null)
            return null;
        if (ReadEncoded(assetId, source, generation) is not byte[] b
            || b.Length == 0)
            return null;
        using var data = SKData.CreateCopy(b);
        using var codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        var size = Upright(codec);
        // A zero or negative dimension counts as no size and is not recorded.
        if (size.W <= 0 || size.H <= 0)
            return null;
        lock (_gate)
        {
            // Recorded only if no Clear happened while the header was read.
            if (generation == _generation)
                _sizes[assetId] = size;
        }
        return size;
    }

    /// <summary>
    /// What the cache already knows about an asset's size (the size
    /// survives eviction).
    /// </summary>
    internal (int W, int H)? KnownSize(string assetId)
    {
        // Never reads or decodes, so it works during a paint.
        lock (_gate)
            return _sizes.TryGetValue(assetId, out var known) ? known : null;
    }

    internal bool IsDecoded(string assetId)
    {
        // True only for the full image under the bare id, not for proxies or exact sizes.
        lock (_gate) return _map.ContainsKey(assetId);
    }

    internal bool IsExactReady(string assetId, int width, int height)
    {
        lock (_gate) return _map.ContainsKey(ExactKey(assetId, width, height));
    }

    /// <summary>
    /// An image at exactly this size. During a paint a missing size is
    /// wished for and null comes back; otherwise it is built now, from a
    /// cached image of the asset at least twice as large, or from a
    /// decode at no less than twice the target where the source allows.
    /// </summary>
    internal SharedImage? LeaseExact(
        string assetId, ISlideAssetSource source, int width, int height)
    {
        // Sides below 1 or above 16384, or an area above MaxExactPixels, are refused outright.
        if (string.IsNullOrEmpty(assetId)
            || width < 1 || height < 1
            || width > MaxProxyWidth || height > MaxProxyWidth
            || (long)width * height > MaxExactPixels)
            return null;
        var key = ExactKey(assetId, width, height);
        long generation;
        lock (_gate)
        {
            generation = _generation;
            // A decode that failed for this exact key is not retried until Clear.
            if (_exactFailed.Contains(key))
                return null;
        }

        var present = LeaseCached(key, generation);
        if (present is not null)
            return present;
        // During a paint nothing is built: the size is recorded as a wish, and the caller draws
        // without it this time.
        if (PaintScope.Current is { } repaint)
        {
            Wish(assetId, source, width, height, repaint, generation);
            return null;
        }
        // Outside a paint the exact size is built and admitted synchronously.
        return BuildExact(assetId, source, width, height, generation);
    }

    /// <summary>
    /// The power-of-two proxy width, from MinProxyWidth up to
    /// MaxProxyWidth, that covers the device pixels; 0 when no proxy pays.
    /// </summary>
    public static int ProxyWidthFor(
        double devicePixelWidth, double devicePixelHeight,
        int sourceWidth, int sourceHeight)
    {
        // Empty sources and non-finite device sizes yield 0, meaning the full image.
        if (sourceWidth <= 0 || sourceHeight <= 0
            || !double.IsFinite(devicePixelWidth)
            || !double.IsFinite(devicePixelHeight))
            return 0;
        // The width needed along either axis, with the height need converted to width by the
        // source's aspect ratio. Example: 300×600 device pixels over a 2000×1000 source give
        // max(300, 1200) = 1200.
        var width = Math.Max(
            devicePixelWidth, devicePixelHeight * sourceWidth / sourceHeight);
        var target = MinProxyWidth;
        // Doubling from 256 to cover 1200 gives 256, 512, 1024, then 2048. Then 2048 × 3 = 6144 is
        // not below 2000 × 2 = 4000, so the result is 0; an 8000-wide source has 6144 < 16000 and
        // gets 2048.
        while (target < width && target < MaxProxyWidth)
            target <<= 1;
        // Never near native size: a "proxy" two thirds the width or more
        // is just the image again.
        return target * 3L < sourceWidth * 2L ? target : 0;
    }

    private byte[]? ReadEncoded(string assetId, ISlideAssetSource source, long generation)
    {
        // No source means no bytes and nothing cached.
        if (source is null) return null;
        lock (_gate)
        {
            // A cached array counts only for the same source object and the current generation;
            // the same array instance goes to every caller.
            if (generation == _generation
                && _encodedMap.TryGetValue(assetId, out var node)
                && ReferenceEquals(node.Value.Source, source))
            {
                _encodedOrder.Remove(node);
                _encodedOrder.AddFirst(node);
                return node.Value.Bytes;
            }
        }

        // The read is outside the lock, so two threads can read the same asset; whichever locks
        // second reuses the first one's array.
        var bytes = source.GetAssetBytes(assetId);
        // Empty or oversized results go back to the caller uncached.
        if (bytes is null || bytes.Length == 0
            || bytes.Length > MaxEncodedBytes)
            return bytes;
        lock (_gate)
        {
            // Cleared during the read: the bytes are returned but not stored.
            if (generation != _generation) return bytes;
            if (_encodedMap.TryGetValue(assetId, out var node)
                && ReferenceEquals(node.Value.Source, source))
            {
                _encodedOrder.Remove(node);
                _encodedOrder.AddFirst(node);
                return node.Value.Bytes;
            }
            // An entry for the same id from another source is replaced, and its length comes off
            // the total.
            if (_encodedMap.Remove(assetId, out var stale))
            {
                _encodedOrder.Remove(stale);
                _encodedBytes -= stale.Value.Bytes.Length;
            }
            // Evicts from the cold end until the new array fits. Example: with 15 MiB held and 3
            // MiB arriving, entries go until the total plus 3 MiB is at most 16 MiB.
            while (_encodedBytes + bytes.Length > MaxEncodedBytes
                && _encodedOrder.Last is { } cold)
            {
                _encodedOrder.RemoveLast();
                _encodedMap.Remove(cold.Value.AssetId);
                _encodedBytes -= cold.Value.Bytes.Length;
            }
            var added = _encodedOrder.AddFirst(
                new EncodedEntry(assetId, source, bytes));
            _encodedMap[assetId] = added;
            _encodedBytes += bytes.Length;
        }
        return bytes;
    }

    private static string ProxyKey(string assetId, int width) =>
        assetId + "\u001F" + width.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Exact keys put '=' after the separator and SourceKey puts '~', so the kinds of key cannot
    /// collide and KeepAsSource can find source entries by prefix.
    /// </summary>
    private static string ExactKey(string assetId, int width, int height) =>
        assetId + "\u001F=" + width.ToString(CultureInfo.InvariantCulture)
        + "x" + height.ToString(CultureInfo.InvariantCulture);

    private static string SourceKey(string assetId, int width, int height) =>
        assetId + "\u001F~" + width.ToString(CultureInfo.InvariantCulture)
        + "x" + height.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Decodes straight to proxy size: the codec scales down natively as far as it can, then
    /// Resample reaches the exact proxy width.
    /// </summary>
    private SharedImage? DecodeProxy(
        string assetId, SKCodec codec, int width,
        int naturalWidth, int naturalHeight, long generation)
    {
        // The scale never exceeds 1. Example: width 1024 from a 4096-wide image asks for 0.25;
        // GetScaledDimensions returns what the codec can actually produce, which Resample then
        // corrects.
        var target = codec.GetScaledDimensions(
            Math.Min(1f, width / (float)naturalWidth));
        using var decoded = DecodeUpright(codec, target);
        if (decoded is null)
            return null;
        // Height from the natural aspect ratio, at least 1: width 1024 over 4096×3072 gives 768.
        var height = Math.Max(
            1, (int)Math.Round(width * (double)naturalHeight / naturalWidth));
        var shared = new SharedImage(
            Resample(decoded, width, height), proxy: true);
        var key = ProxyKey(assetId, width);
        lock (_gate)
        {
            if (generation != _generation)
                return shared;
            // The natural size is recorded even when an existing entry wins below.
            _sizes[assetId] = (naturalWidth, naturalHeight);
            if (_map.TryGetValue(key, out var existing))
            {
                shared.Dispose();
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Image.Retain();
            }
            return Admit(key, assetId, shared);
        }
    }

    /// <summary>
    /// Lookup only, never decodes; a generation mismatch counts as a miss.
    /// </summary>
    private SharedImage? LeaseCached(string key, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation || !_map.TryGetValue(key, out var node))
                return null;
            _order.Remove(node);
            _order.AddFirst(node);
            return node.Value.Image.Retain();
        }
    }

    /// <summary>
    /// Resamples the full image to the proxy width and admits it; the caller keeps ownership of
    /// full.
    /// </summary>
    private SharedImage? Build(
        string key, string assetId, SKImage full, int width, long generation)
    {
        var height = Math.Max(
            1, (int)Math.Round(width * (double)full.Height / full.Width));
        var shared = new SharedImage(
            Resample(full, width, height), proxy: true);
        lock (_gate)
        {
            if (generation != _generation)
                return shared;
            if (_map.TryGetValue(key, out var existing))
            {
                shared.Dispose();
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Image.Retain();
            }
            return Admit(key, assetId, shared);
        }
    }

    /// <summary>
    /// Starts at most one build per proxy key. The lease on the full image passed in is owned here
    /// and released on every path.
    /// </summary>
    private void BuildInBackground(
        string key, string assetId, SharedImage full, int width, Action repaint, long generation)
    {
        lock (_gate)
        {
            // A stale generation or a build already running: release the lease and do nothing.
            if (generation != _generation || _building.ContainsKey(key))
            {
                full.Dispose();
                return;
            }
            _building[key] = generation;
        }
        _ = Task.Run(() =>
        {
            var built = false;
            try
            {
                // The cache keeps the admitted proxy; only the returned lease is released.
                Build(key, assetId, full.Image, width, generation)?.Dispose();
                built = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OutOfMemoryException)
            {
                // The proxy is simply not built; the full image stays in use.
            }
            finally
            {
                full.Dispose();
                lock (_gate)
                {
                    // Removes the marker only if it is still this generation's, so a build started
                    // after a Clear keeps its own marker.
                    if (_building.TryGetValue(key, out var active)
                        && active == generation)
                        _building.Remove(key);
                }
            }
            // A repaint is requested only after success, so a later paint can find the proxy;
            // after a failure the full image stays in use and no repaint is asked for.
            if (built)
                PaintScope.Invoke([repaint]);
        });
    }

    /// <summary>
    /// Builds one exact size, from a cached image of the asset or a fresh decode, and admits it.
    /// HasExact decides whether that decode is also kept: the first exact size of an asset does not
    /// keep it, later ones do, so further sizes can resample from memory.
    /// </summary>
    private SharedImage? BuildExact(
        string assetId, ISlideAssetSource source, int width, int height,
        long generation)
    {
        var key = ExactKey(assetId, width, height);
        SharedImage? from = null;
        SKImage? decoded = null;
        try
        {
            // Prefers a cached image of the asset, leased so eviction cannot free it during the
            // resample.
            from = LeaseSourceFor(assetId, width, height, generation);
            if (from is null)
            {
                decoded = DecodeForExact(assetId, source, width, height, generation);
                if (decoded is null)
                {
                    // The failure is remembered for this key so LeaseExact stops trying.
                    lock (_gate)
                    {
                        if (generation == _generation)
                            _exactFailed.Add(key);
                    }
                    return null;
                }
                if (HasExact(assetId, generation))
                {
                    // Ownership of decoded passes to the kept source; nulling decoded keeps the
                    // finally from disposing it.
                    from = KeepAsSource(assetId, decoded, generation);
                    decoded = null;
                }
            }

            // from is null only while decoded still holds the decode, so one of the two is set
            // here.
            var image = from?.Image ?? decoded!;
            // Opacity comes from the source's flag when there is one, else from scanning the
            // decode, so Resample can keep an opaque alpha type.
            var shared = new SharedImage(
                Resample(
                    image,
                    width,
                    height,
                    from?.IsFullyOpaque ?? SharedImage.ScanOpaque(image)),
                proxy: false, exact: true);
            lock (_gate)
            {
                if (generation != _generation)
                    return shared;
                if (_map.TryGetValue(key, out var node))
                {
                    shared.Dispose();
                    _order.Remove(node);
                    _order.AddFirst(node);
                    return node.Value.Image.Retain();
                }
                // Admitted as exact, then this asset's exact sizes beyond the limit are dropped.
                var retain = Admit(key, assetId, shared, exact: true);
                TrimExactSizes(assetId, key);
                return retain;
            }
        }
        finally
        {
            from?.Dispose();
            decoded?.Dispose();
        }
    }

    /// <summary>
    /// Picks the smallest entry of this asset, of any kind, that is at least twice the target on
    /// both axes, so the downscale has room to filter. Example: for 400×300, entries 1024×768 and
    /// 2048×1536 both qualify and 1024×768 is chosen.
    /// </summary>
    private SharedImage? LeaseSourceFor(
        string assetId, int width, int height, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return null;
            LinkedListNode<Entry>? best = null;
            for (var node = _order.First; node is not null; node = node.Next)
            {
                var image = node.Value.Image.Image;
                if (StringComparer.OrdinalIgnoreCase.Equals(
                        node.Value.Asset, assetId)
                    && image.Width >= width * 2
                    && image.Height >= height * 2
                    && (best is null
                        || (long)image.Width * image.Height
                           < (long)best.Value.Image.Image.Width
                           * best.Value.Image.Image.Height))
                {
                    best = node;
                }
            }
            // Fallback: the full image under the bare id, whatever its size.
            if (best is null && _map.TryGetValue(assetId, out var full))
                best = full;
            if (best is null)
                return null;
            _order.Remove(best);
            _order.AddFirst(best);
            return best.Value.Image.Retain();
        }
    }

    /// <summary>
    /// Linear scan of the whole LRU list for any exact entry of this asset.
    /// </summary>
    private bool HasExact(string assetId, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return false;
            foreach (var node in _order)
            {
                if (node.Exact && StringComparer.OrdinalIgnoreCase.Equals(
                        node.Asset, assetId))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps a decode as a reusable source keyed by its own size, and drops narrower kept sources
    /// of the same asset.
    /// </summary>
    private SharedImage KeepAsSource(
        string assetId, SKImage decoded, long generation)
    {
        var shared = new SharedImage(decoded, proxy: true);
        lock (_gate)
        {
            if (generation != _generation)
                return shared;
            var key = SourceKey(assetId, decoded.Width, decoded.Height);
            if (_map.TryGetValue(key, out var existing))
            {
                shared.Dispose();
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Image.Retain();
            }
            // next is read before Drop unlinks the node.
            for (var node = _order.First; node is not null;)
            {
                var next = node.Next;
                if (node.Value.Key.StartsWith(
                        assetId + "\u001F~", StringComparison.OrdinalIgnoreCase)
                    && node.Value.Image.Image.Width < decoded.Width)
                {
                    Drop(node);
                }
                node = next;
            }
            return Admit(key, assetId, shared);
        }
    }

    /// <summary>
    /// Decodes at a scale leaving at least twice the target on each axis where the natural size
    /// allows, for Resample to finish.
    /// </summary>
    private SKImage? DecodeForExact(
        string assetId, ISlideAssetSource source, int width, int height,
        long generation)
    {
        var bytes = ReadEncoded(assetId, source, generation);
        if (bytes is null || bytes.Length == 0)
            return null;
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null)
            return null;
        var natural = Upright(codec);
        if (natural.W <= 0 || natural.H <= 0)
            return null;
        lock (_gate)
        {
            if (generation == _generation)
                _sizes[assetId] = natural;
        }

        // Decode at no less than twice the target, where the source allows.
        var neededW = Math.Min(natural.W, width * 2);
        var neededH = Math.Min(natural.H, height * 2);
        // Example: natural 4000×3000 and target 800×600 need 1600×1200, so scale = max(0.4, 0.4) =
        // 0.4; a 500×400 target from 800×600 needs 800×600 and scale 1.
        var scale = (float)Math.Min(
            1d, Math.Max((double)neededW / natural.W, (double)neededH / natural.H));
        // The codec's scaled dimensions can fall short of the scale asked
        // for: step up until they cover.
        var dims = codec.GetScaledDimensions(scale);
        // With a quarter turn the codec's axes run across the upright target, so the comparison
        // swaps them back.
        var quarter = (int)codec.EncodedOrigin is >= 5 and <= 8;
        while (scale < 1f
                && ((quarter ? dims.Height : dims.Width) < neededW
                    || (quarter ? dims.Width : dims.Height) < neededH))
        {
            // Each step grows the scale by 12.5 percent plus 0.01, capped at 1. Example: 0.4
            // becomes 0.46, then 0.5275.
            scale = Math.Min(1f, scale * 1.125f + 0.01f);
            dims = codec.GetScaledDimensions(scale);
        }
        return DecodeUpright(codec, dims);
    }

    /// <summary>
    /// The header's dimensions as displayed: EXIF origins 5–8 swap the
    /// axes.
    /// </summary>
    private static (int W, int H) Upright(SKCodec codec)
    {
        // Example: a 4000×3000 header with origin 6 reports 3000×4000.
        var quarter = (int)codec.EncodedOrigin is >= 5 and <= 8;
        return quarter
            ? (codec.Info.Height, codec.Info.Width)
            : (codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// The decode, turned to its EXIF orientation.
    /// </summary>
    private static SKImage? DecodeUpright(SKCodec codec, SKSizeI dimensions)
    {
        // Rgba8888 throughout; opaque sources stay opaque and everything else is premultiplied.
        var info = new SKImageInfo(
            dimensions.Width, dimensions.Height,
            SKColorType.Rgba8888,
            codec.Info.AlphaType == SKAlphaType.Opaque
                ? SKAlphaType.Opaque
                : SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        // Any codec result other than Success, including incomplete input, gives null.
        if (codec.GetPixels(info, bitmap.GetPixels()) != SKCodecResult.Success)
            return null;

        var pixelsWidth = dimensions.Width;
        var pixelsHeight = dimensions.Height;
        var origin = (int)codec.EncodedOrigin;
        // Top-left or out of range: nothing to re-orient.
        if (origin is < 2 or > 8)
        {
            bitmap.SetImmutable();
            return SKImage.FromBitmap(bitmap);
        }

        // Orientations 5–8 exchange the axes: the destination is H×W.
        var quarter = origin >= 5 && origin <= 8;
        using var upright = new SKBitmap(new SKImageInfo(
            quarter ? pixelsHeight : pixelsWidth,
            quarter ? pixelsWidth : pixelsHeight,
            SKColorType.Rgba8888, info.AlphaType));
        using (var canvas = new SKCanvas(upright))
        using (var source = SKImage.FromBitmap(bitmap))
        using (var paint = new SKPaint { BlendMode = SKBlendMode.Src })
        {
            // Src blending writes source pixels as they are, alpha included.
            canvas.Clear(SKColors.Transparent);
            // Each matrix maps source pixel (x, y) into the destination; for origin 6, x' = H − y
            // and y' = x, a quarter turn clockwise. With origin limited to 2–8 above, the default
            // arm handles 8.
            var matrix = origin switch
                {
                    2 => new SKMatrix(-1, 0, pixelsWidth, 0, 1, 0, 0, 0, 1),
                    3 => new SKMatrix(-1, 0, pixelsWidth, 0, -1, pixelsHeight, 0, 0, 1),
                    4 => new SKMatrix(1, 0, 0, 0, -1, pixelsHeight, 0, 0, 1),
                    5 => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                    6 => new SKMatrix(0, -1, pixelsHeight, 1, 0, 0, 0, 0, 1),
                    7 => new SKMatrix(0, -1, pixelsHeight, -1, 0, pixelsWidth, 0, 0, 1),
                    _ => new SKMatrix(0, 1, 0, -1, 0, pixelsWidth, 0, 0, 1),
                };
            canvas.Concat(ref matrix);
            // Nearest sampling, since every transform is an exact pixel flip or quarter turn.
            canvas.DrawImage(
                source, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None), paint);
        }
        upright.SetImmutable();
        return SKImage.FromBitmap(upright);
    }

    /// <summary>
    /// Even per-axis halving, then one sampled pass to the exact target.
    /// </summary>
    internal static SKImage Resample(
        SKImage source, int width, int height, bool opaque = false)
    {
        // Opaque sources stay opaque; anything else is premultiplied.
        var alpha = opaque || source.AlphaType == SKAlphaType.Opaque
            ? SKAlphaType.Opaque : SKAlphaType.Premul;
        // work holds the latest halving result and is owned here; source belongs to the caller and
        // is never disposed.
        SKImage? work = null;
        try
        {
            var current = source;
            // Halves, rounding up, while both sides are at least 2.5 times the target. Example:
            // 4000×3000 to 500×375 halves to 2000×1500 and 1000×750, stops because 1000 < 1250,
            // then one cubic pass reaches 500×375.
            while (current.Width >= width * 2.5 && current.Height >= height * 2.5)
            {
                var next = Redraw(
                    current,
                    (current.Width + 1) / 2,
                    (current.Height + 1) / 2,
                    alpha,
                    Halving);
                // Each intermediate is disposed once the next exists.
                work?.Dispose();
                work = next;
                current = next;
            }

            if (work is not null
                && current.Width == width && current.Height == height
                && current.AlphaType == alpha)
            {
                // Detach: disposing a reference to the work just handed
                // over would free its native bitmap.
                work = null;
                return current;
            }

            // A pass at unchanged size uses nearest sampling, which copies pixels without
            // blurring.
            return Redraw(
                current, width, height, alpha,
                current.Width == width && current.Height == height
                    ? Copy : Cubic);
        }
        finally
        {
            work?.Dispose();
        }
    }

    /// <summary>
    /// Draws the whole of from, scaled, onto a new Rgba8888 bitmap of the requested size and alpha
    /// type.
    /// </summary>
    private static SKImage Redraw(
        SKImage from, int width, int height, SKAlphaType alpha,
        SKSamplingOptions sampling)
    {
        using var bitmap = new SKBitmap(
            new SKImageInfo(width, height, SKColorType.Rgba8888, alpha));
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { BlendMode = SKBlendMode.Src })
        {
            // Clear, then Src blending: every destination pixel is replaced by its sample,
            // transparency included.
            canvas.Clear(SKColors.Transparent);
            canvas.DrawImage(
                from,
                new SKRect(0, 0, from.Width, from.Height),
                new SKRect(0, 0, width, height),
                sampling,
                paint);
        }
        bitmap.SetImmutable();
        return SKImage.FromBitmap(bitmap);
    }

    /// <summary>
    /// A paint named a size this image lacks. One fulfillment runs per
    /// asset and repaint; a newer size replaces the one it wished before.
    /// </summary>
    private void Wish(
        string assetId, ISlideAssetSource source, int width, int height,
        Action repaint, long generation)
    {
        // Repaint identity is part of the key, so two drawings of the same asset wish separately.
        var key = (assetId, repaint);
        var now = Environment.TickCount64;
        lock (_gate)
        {
            if (generation != _generation)
                return;
            // Each entry is created together with its fulfillment task, so an existing wish is
            // updated in place and no new task starts.
            if (_wishes.TryGetValue(key, out var wish))
            {
                // A changed size restarts the settle window.
                if (wish.Width != width || wish.Height != height)
                {
                    wish.Width = width;
                    wish.Height = height;
                    wish.Stamp = now;
                }
                return;
            }
            _wishes[key] = new ExactWish
            {
                Width = width, Height = height,
                // Backdated one settle window: isolated wishes stay
                // prompt, bursts alone wait.
                Stamp = now - PaintSettleMilliseconds,
                Source = source, Generation = generation,
            };
        }
        // The task starts only for a new wish.
        _ = Task.Run(() => FulfilAsync(assetId, repaint));
    }

    private async Task FulfilAsync(string assetId, Action repaint)
    {
        var key = (assetId, repaint);
        try
        {
            await FulfilLoopAsync(key).ConfigureAwait(false);
        }
        finally
        {
            // Removed whatever the loop's outcome, so the next wish for this key starts a new
            // task.
            lock (_gate) _wishes.Remove(key);
        }
    }

    /// <summary>
    /// Caller holds _gate. The cache keeps the given SharedImage as its own and returns a further
    /// lease; Trim may evict colder entries but never this one, which sits at the front.
    /// </summary>
    private SharedImage Admit(string key, string assetId, SharedImage shared, bool exact = false)
    {
        var entry = new Entry(key, assetId, shared, exact);
        var node = _order.AddFirst(entry);
        _map[key] = node;
        _bytes += shared.Bytes;
        Trim();
        return shared.Retain();
    }

    /// <summary>
    /// A bounded number of exact sizes per picture: the one just kept and
    /// the most recently used others. Unlike the byte trim this fires at
    /// admission, independent of pressure.
    /// </summary>
    private void TrimExactSizes(string assetId, string keep)
    {
        // Caller holds _gate. Counting starts at 1 for the kept entry; walking from the front, the
        // first five other exact sizes survive and later ones are dropped.
        int kept = 1;
        for (var node = _order.First; node is not null;)
        {
            var next = node.Next;
            if (node.Value.Exact && node.Value.Key != keep
                && StringComparer.OrdinalIgnoreCase.Equals(node.Value.Asset, assetId))
            {
                if (++kept > MaxExactSizesPerPicture)
                    Drop(node);
            }
            node = next;
        }
    }

    /// <summary>
    /// Caller holds _gate; the entry leaves the list, the map and the byte total together.
    /// </summary>
    private void Drop(LinkedListNode<Entry> node)
    {
        _order.Remove(node);
        _map.Remove(node.Value.Key);
        _bytes -= node.Value.Image.Bytes;
        node.Value.Image.Dispose();
    }

    /// <summary>
    /// New generation; every cached image, size, wish and encoded byte is
    /// released. Leases already handed out stay with their holders.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Bumping first means any decode, build or wish finishing later sees a mismatch and
            // keeps its result out.
            _generation++;
            // Background builds still running find their marker gone and skip removing it.
            _building.Clear();
            _wishes.Clear();
            _exactFailed.Clear();
            foreach (var entry in _order)
                entry.Image.Dispose();
            _order.Clear();
            _map.Clear();
            _sizes.Clear();
            _encodedMap.Clear();
            _encodedOrder.Clear();
            _encodedBytes = 0;
            _bytes = 0;
        }
    }

    public void Dispose() => Clear();

    /// <summary>
    /// Called under _gate from Admit. Example: a 96 MiB budget holding 90 MiB that admits 10 MiB
    /// drops least-recently-used entries until at most 96 MiB remain.
    /// </summary>
    private void Trim()
    {
        // Keep at least the newest entry even if it alone exceeds the budget.
        while (_bytes > MaxBytes && _order.Count > 1)
            Drop(_order.Last!);
    }

    /// <summary>
    /// Key is the cache key, Asset the bare id it belongs to, and Exact marks entries built by
    /// BuildExact.
    /// </summary>
    private sealed record Entry(
        string Key, string Asset, SharedImage Image, bool Exact);
}
