/*
 * Keeps rendered slide thumbnails as images keyed by name and pixel width in a least-recently-used
 * list, bounded by an estimated byte budget. A dictionary maps each key to its node in the linked
 * list, whose head is the most recently used entry. Drawing from the cache moves an entry to the
 * head. Storing adds it there and evicts from the tail while over budget. All list, map and
 * byte-count changes happen under one lock, and every removal disposes the image it drops.
 */
using System.Globalization;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// Retained rasterizations keyed by slide revision and thumbnail width.  A revision change or explicit
/// invalidation drops only affected keys; allocation is bounded by least-recently-used eviction.
/// </summary>
public sealed class ThumbnailCache : IDisposable
{
    /// <summary>
    /// 150 MiB, that is 157,286,400 bytes.
    /// </summary>
    public const long DefaultMaxBytes = 150L * 1024 * 1024;
    private readonly object _gate = new();
    private readonly LinkedList<Entry> _order = new();
    private readonly Dictionary<Key, LinkedListNode<Entry>> _map = [];
    private long _bytes;

    /// <summary>
    /// Clamped to at least one byte so the eviction loop has a positive budget.
    /// </summary>
    public ThumbnailCache(long maxBytes = DefaultMaxBytes) => MaxBytes = Math.Max(1, maxBytes);

    public long MaxBytes { get; }
    public long CurrentBytes
    {
        get { lock (_gate) return _bytes; }
    }

    public int Count
    {
        get { lock (_gate) return _map.Count; }
    }

    /// <summary>Number of full rasterizations performed.  Reads/layout changes intentionally do
    /// not increment this counter.</summary>
    public long Renders { get; private set; }

    /// <summary>Formats a deterministic revision key.  <paramref name="thumbKey"/> wins when the deck
    /// supplies one; it must already include any state that changes the rendering.</summary>
    public static string KeyFor(string slideId, long revision, string? thumbKey = null) =>
        !string.IsNullOrEmpty(thumbKey) ? thumbKey :
        slideId + "@" + revision.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A hit draws under the lock, so a concurrent eviction cannot dispose the image mid-draw.
    /// </summary>
    public bool TryDraw(SKCanvas canvas, string key, int pixelWidth, SKRect destination)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        lock (_gate)
        {
            if (!_map.TryGetValue(new Key(key, pixelWidth), out LinkedListNode<Entry>? node))
                return false;
            // Moving the node to the head marks it as most recently used.
            _order.Remove(node);
            _order.AddFirst(node);
            DrawEntry(canvas, node.Value, destination);
            return true;
        }
    }

    /// <summary>Draws a cached image or renders once, stores it and draws immediately.</summary>
    public void DrawOrRender(SKCanvas canvas, SlideRenderer renderer, string key,
                             DisplayList list, int pixelWidth, SKRect destination)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(list);
        if (TryDraw(canvas, key, pixelWidth, destination))
            return;

        // Rendering runs outside the lock, so other callers are not blocked meanwhile.
        SKBitmap bitmap = renderer.RenderToBitmap(list, pixelWidth);
        SKImage image = SKImage.FromBitmap(bitmap);
        // The bitmap is disposed as soon as the image has been created from it.
        bitmap.Dispose();
        lock (_gate)
        {
            Renders++;
            Store(new Key(key, pixelWidth), image);
            // Draws the entry the cache now owns rather than the local image, still under the
            // lock.
            if (_map.TryGetValue(new Key(key, pixelWidth), out LinkedListNode<Entry>? node))
                DrawEntry(canvas, node.Value, destination);
        }
    }

    /// <summary>Rasterizes a single off-frame-path item if it is absent.  The caller chooses when
    /// to run this.</summary>
    public void Prefetch(SlideRenderer renderer, string key, DisplayList list, int pixelWidth)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(list);
        // The presence check and the later store take the lock separately, so the render in
        // between runs unlocked.
        lock (_gate) { if (_map.ContainsKey(new Key(key, pixelWidth))) return; }
        SKBitmap bitmap = renderer.RenderToBitmap(list, pixelWidth);
        SKImage image = SKImage.FromBitmap(bitmap);
        bitmap.Dispose();
        lock (_gate)
        {
            Renders++;
            Store(new Key(key, pixelWidth), image);
        }
    }

    public void Invalidate(string key)
    {
        lock (_gate)
        {
            // ToList snapshots the matches first, because Remove changes the list being
            // enumerated; every cached width for the name is dropped.
            foreach (Entry entry in _order.Where(entry => string.Equals(entry.Key.Name, key, StringComparison.Ordinal)).ToList())
                Remove(entry);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            foreach (Entry entry in _order)
                entry.Image.Dispose();
            _order.Clear();
            _map.Clear();
            _bytes = 0;
        }
    }

    public void Dispose() => Clear();

    private static void DrawEntry(SKCanvas canvas, Entry entry, SKRect destination)
    {
        using SKPaint paint = new() { IsAntialias = true };
        canvas.DrawImage(entry.Image,
            new SKRect(0, 0, entry.Image.Width, entry.Image.Height),
            destination,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear),
            paint);
    }

    private void Store(Key key, SKImage image)
    {
        // Replacing a key removes the old entry first, which disposes its image and subtracts its
        // bytes.
        if (_map.TryGetValue(key, out LinkedListNode<Entry>? old))
            Remove(old.Value);
        Entry entry = new(key, image);
        _map[key] = _order.AddFirst(entry);
        _bytes += entry.Bytes;
        // The Count > 1 guard keeps the newest entry even when it alone exceeds MaxBytes.
        while (_bytes > MaxBytes && _order.Count > 1)
            Remove(_order.Last!.Value);
    }

    private void Remove(Entry entry)
    {
        if (_map.Remove(entry.Key, out LinkedListNode<Entry>? node))
        {
            _order.Remove(node);
            _bytes -= entry.Bytes;
            entry.Image.Dispose();
        }
    }

    private readonly record struct Key(string Name, int PixelWidth);

    private sealed record Entry(Key Key, SKImage Image)
    {
        /// <summary>
        /// Estimates four bytes per pixel, so a 320 by 180 image counts as 230,400 bytes.
        /// </summary>
        public long Bytes => (long)Image.Width * Image.Height * 4L;
    }
}
