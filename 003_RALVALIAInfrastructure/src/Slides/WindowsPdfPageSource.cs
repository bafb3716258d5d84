using System.IO;
using System.Runtime.InteropServices;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Lazy PDF slides, one page at a time. The document is handed to Windows.Data.Pdf,
/// which renders the single page asked for. Renders are cached (bounded), and during a
/// paint they run off the UI thread.
/// </summary>
public sealed partial class WindowsPdfPageSource : IPdfPageSource, IDisposable
{
    private readonly ISlideAssetSource _assets;
    private readonly long _maxBytes;
    private readonly int _maxDocuments;
    private readonly object _gate = new();
    private readonly object _renderLock = new();
    /// <summary>
    /// Asset ids are upper-cased into page keys, while open handles are matched case-insensitively,
    /// so both maps treat "a.pdf" and "A.PDF" as one asset.
    /// </summary>
    private readonly Dictionary<string, WindowsPdfRenderer> _documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _documentOrder = [];
    private readonly Dictionary<PageKey, CachedPage> _pages = [];
    private readonly LinkedList<PageKey> _pageOrder = [];
    private readonly Dictionary<PageKey, HashSet<Action>> _queued = [];
    private readonly LinkedList<RenderJob> _jobs = [];
    private readonly Dictionary<PageKey, long> _failed = [];
    private Thread? _worker;
    private long _bytes;
    private int _renders;
    private bool _disposed;

    /// <summary>A failed render is not re-attempted within this window.</summary>
    internal TimeSpan RetryFailedAfter { get; set; } = TimeSpan.FromSeconds(10);

    public WindowsPdfPageSource(ISlideAssetSource assets, long maxCacheBytes = 64 * 1024 * 1024,
        int maxOpenDocuments = 4)
    {
        _assets = assets;
        _maxBytes = maxCacheBytes;
        // At least one document may stay open, whatever was asked for.
        _maxDocuments = Math.Max(1, maxOpenDocuments);
    }

    /// <summary>Raised after a deferred render lands.</summary>
    public event EventHandler<PdfPageReadyEventArgs>? PageReady;

    /// <summary>Number of pages actually rendered by Windows.Data.Pdf (cache misses).</summary>
    public int Renders => Volatile.Read(ref _renders);

    /// <summary>Test hook.</summary>
    internal Action<string>? BeforeRender { get; set; }

    /// <summary>Bytes currently held in the rendered- page cache.</summary>
    public long CachedBytes
    {
        get
        {
            lock (_gate) return _bytes;
        }
    }

    public SKImage? RenderPage(string assetId, int pageIndex, RectValue? cropBox,
        int pixelWidth, int pixelHeight)
    {
        // A negative page or an empty target yields no image and is never cached or queued.
        if (pageIndex < 0 || pixelWidth <= 0 || pixelHeight <= 0) return null;

        // Fit runs before the key is built, so an oversized request and its clamped size share one
        // cache entry.
        var (width, height) = Fit(pixelWidth, pixelHeight);
        var key = new PageKey(assetId.ToUpperInvariant(), pageIndex,
            cropBox is null ? null : Quantize(cropBox), width, height);

        if (TryAnswerFromCache(key, out var cached)) return cached;

        // During a paint, never block it: hand the page back and do the real render
        // off the UI thread, repainting on PageReady. Outside a paint the caller keeps the
        // synchronous behaviour.
        var repaint = PaintScope.Current;
        if (repaint is null) return Render(key, assetId, pageIndex, cropBox, width, height);
        return Defer(key, assetId, pageIndex, cropBox, repaint);
    }

    public void Dispose()
    {
        lock (_renderLock)
        lock (_gate)
        {
            _disposed = true;
            foreach (var image in _pages.Values) image.Dispose();
            _pages.Clear();
            _pageOrder.Clear();
            _bytes = 0;
            foreach (var document in _documents.Values) document?.Dispose();
            _documents.Clear();
            _documentOrder.Clear();
            _jobs.Clear();
            _queued.Clear();
            _failed.Clear();
            Monitor.PulseAll(_gate);
        }
    }

    // ---- deferred renders -----------------------------------------------

    /// <summary>
    /// A missing page is queued for a render off the UI thread and the caller is handed
    /// whatever lower-resolution version of that page is on hand (or nothing). Repeated
    /// requests for one page while it is queued share one render.
    /// </summary>
    private SKImage? Defer(PageKey key, string assetId, int pageIndex, RectValue? cropBox,
        Action repaint)
    {
        lock (_gate)
        {
            if (_disposed) return null;
            if (_failed.TryGetValue(key, out var failedAt))
            {
                if (Environment.TickCount64 - failedAt >= (long)RetryFailedAfter.TotalMilliseconds)
                    _failed.Remove(key);
            }

            if (!_failed.ContainsKey(key))
            {
                // A page already queued only gains another repaint callback, so one render serves
                // every waiting caller.
                if (_queued.TryGetValue(key, out var waiting)) waiting.Add(repaint);
                else
                {
                    _queued[key] = [repaint];
                    // The page the UI is asking for now goes ahead of queued neighbours.
                    _jobs.AddFirst(new RenderJob(key, assetId, pageIndex, cropBox));
                    // One worker thread is started lazily and serves every queued job; later calls
                    // only pulse it.
                    if (_worker is null)
                    {
                        _worker = new Thread(RunJobs)
                        {
                            IsBackground = true,
                            Name = "RALVALIA.Slides.PdfPages"
                        };
                        _worker.Start();
                    }
                    Monitor.Pulse(_gate);
                }
            }

            return StandInLocked(key);
        }
    }

    /// <summary>
    /// Best available version of a page: the same page and crop at the largest cached size
    /// already rendered, or null when there is none.
    /// </summary>
    private SKImage? StandInLocked(PageKey key)
    {
        PageKey? best = null;
        var bestArea = -1L;
        foreach (var candidate in _pages.Keys)
        {
            if (candidate.AssetId != key.AssetId || candidate.PageIndex != key.PageIndex
                || candidate.Crop != key.Crop) continue;
            // Area is computed in long, since 8192 by 8192 already exceeds what int can hold.
            var area = (long)candidate.Width * candidate.Height;
            if (area <= bestArea) continue;
            best = candidate;
            bestArea = area;
        }

        if (best is null) return null;
        Touch(best.Value);
        return _pages[best.Value].NewImage();
    }

    private void RunJobs()
    {
        while (true)
        {
            RenderJob job;
            lock (_gate)
            {
                while (_jobs.Count == 0 && !_disposed) Monitor.Wait(_gate);
                // Disposal wins over pending jobs: the worker exits even with work still queued.
                if (_disposed) break;
                job = _jobs.First!.Value;
                _jobs.RemoveFirst();
            }

            // The render runs outside the gate so requests and cache hits are not blocked behind
            // the rasteriser.
            Run(job);
        }
    }

    // ---- blocking renders -----------------------------------------------

    /// <summary>A cached page is answered from the cache under the gate; once disposed the answer is null.</summary>
    private bool TryAnswerFromCache(PageKey key, out SKImage? image)
    {
        lock (_gate)
        {
            image = null;
            // Returning true with a null image stops every caller after disposal without
            // rendering.
            if (_disposed) return true;
            if (!_pages.TryGetValue(key, out var cast)) return false;
            Touch(key);
            image = cast.NewImage();
            return true;
        }
    }

    /// <summary>
    /// Synchronous miss path (no paint in progress). The source bytes are read before the
    /// render lock, so disk I/O never serialises slides; opening and rasterising run under
    /// the render lock, and the result is stored in the cache under the gate.
    /// </summary>
    private SKImage? Render(PageKey key, string assetId, int pageIndex, RectValue? cropBox,
        int pixelWidth, int pixelHeight)
    {
        CachedPage? rendered = null;
        var needsSource = false;
        byte[]? sourced = null;
        while (true)
        {
            // The source is read only when no handle is open; the check is repeated on each retry
            // because another thread may open or drop the document meanwhile.
            if (!IsOpen(assetId))
            {
                sourced = BytesOf(assetId);
                needsSource = true;
            }

            lock (_renderLock)
            {
                // Filled by another thread while this one waited.
                if (TryAnswerFromCache(key, out var cached)) return cached;

                var document = DocumentOf(assetId, sourced, needsSource,
                    out var retry);
                // A retry loops back to re-read the source outside the render lock, keeping disk
                // I/O off it.
                if (retry) continue;
                if (document is null || pageIndex >= document.PageCount) return null;

                try
                {
                    using var bitmap = Rasterize(document, pageIndex, cropBox,
                        pixelWidth, pixelHeight);
                    if (bitmap is null) return null;
                    rendered = CachedPage.From(bitmap);
                }
                catch (Exception exception) when (exception is InvalidOperationException
                    or COMException or ArgumentException or IOException)
                {
                    return null; // an unrenderable page draws as absent, not as a crash
                }
                break;
            }
        }

        // The cache is updated under the gate, not the render lock, so readers never wait on
        // rasterising.
        lock (_gate)
        {
            if (_disposed)
            {
                rendered.Dispose();
                return null;
            }
            // A racing store of the same key replaces the older entry and gives its bytes back
            // before the new ones are counted.
            if (_pages.Remove(key, out var stale))
            {
                _bytes -= stale.Bytes;
                _pageOrder.Remove(key);
                stale.Dispose();
            }
            _pages[key] = rendered;
            _pageOrder.AddFirst(key);
            _bytes += rendered.Bytes;
            Evict();
            return rendered.NewImage();
        }
    }

    /// <summary>
    /// Renders through the BMP route first. A decoded result that does not have the
    /// asked-for size is discarded and the page is rendered again as PNG.
    /// </summary>
    private SKBitmap? Rasterize(WindowsPdfRenderer document, int pageIndex,
        RectValue? cropBox, int width, int height)
    {
        // Each call to the renderer counts, including the PNG retry, so Renders can exceed the
        // number of misses.
        var bmp = document.RenderBmp(pageIndex, cropBox, width, height);
        Interlocked.Increment(ref _renders);
        var bitmap = SKBitmap.Decode(bmp);
        // A decoded bitmap of the wrong size would break the key's width and height, so it is
        // discarded.
        if (bitmap is not null && bitmap.Width == width && bitmap.Height == height) return bitmap;
        bitmap?.Dispose();

        return SKBitmap.Decode(document.RenderPng(pageIndex, cropBox, width, height));
    }

    /// <summary>
    /// Keeps the proportion and the largest target the renderer accepts, so an enormous
    /// canvas slows one slide's crispness rather than losing the slide outright.
    /// </summary>
    private static (int, int) Fit(int width, int height)
    {
        var longest = Math.Max(width, height);
        // Example: 16384 by 9000 scales by 0.5 to 8192 by 4500; neither side drops below 1.
        if (longest <= MaxSide) return (width, height);
        var scale = (double)MaxSide / longest;
        return (Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// Crop boxes that round to the same hundredth of a point are the same page, so float
    /// noise does not turn a cache hit into another full render.
    /// </summary>
    private static (long, long, long, long) Quantize(RectValue box) => (
        (long)Math.Round(box.X * 100),
        (long)Math.Round(box.Y * 100),
        (long)Math.Round(box.Width * 100),
        (long)Math.Round(box.Height * 100));

    private const int MaxSide = 8192;

    /// <summary>True when this asset already has an open handle (no source read needed).</summary>
    private bool IsOpen(string assetId)
    {
        lock (_gate) return _documents.ContainsKey(assetId);
    }

    /// <summary>
    /// Source bytes for a slide that needs its handle opened. Read before the render lock,
    /// so nothing waits on the file while another slide is being rasterised; null when the
    /// source is gone, in which case the page draws as absent.
    /// </summary>
    private byte[]? BytesOf(string assetId)
    {
        try
        {
            return _assets.GetAssetBytes(assetId);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or COMException or ArgumentException or IOException)
        {
            return null;
        }
    }

    private void Touch(PageKey key)
    {
        _pageOrder.Remove(key);
        _pageOrder.AddFirst(key);
    }

    private void Evict()
    {
        // The most recently used page always survives, even if alone it exceeds the budget.
        while (_bytes > _maxBytes && _pageOrder.Count > 1)
        {
            var last = _pageOrder.Last!.Value;
            _pageOrder.RemoveLast();
            // An order entry without a page is skipped; the byte total is adjusted only for pages
            // actually removed.
            if (!_pages.Remove(last, out var image)) continue;
            _bytes -= image.Bytes;
            image.Dispose();
        }
    }

    private readonly record struct PageKey(string AssetId, int PageIndex, (long, long, long, long)? Crop,
        int Width, int Height);

    private sealed record RenderJob(PageKey Key, string AssetId, int PageIndex, RectValue? CropBox);

    /// <summary>Decoded pixels already copied off the bitmap, no handle held.</summary>
    private sealed partial class CachedPage : IDisposable
    {
        private readonly SKData _pixels;
        private readonly SKImageInfo _info;

        private CachedPage(SKData pixels, SKImageInfo info)
        {
            _pixels = pixels;
            _info = info;
        }

        public long Bytes => _pixels.Size;

        public static CachedPage From(SKBitmap bitmap)
        {
            // Pixels are copied so the cached page outlives the bitmap that the caller disposes.
            var data = SKData.CreateCopy(bitmap.GetPixelSpan());
            // Marked opaque because pages are rendered onto an opaque white background.
            return new CachedPage(data, bitmap.Info.WithAlphaType(SKAlphaType.Opaque));
        }

        public void Dispose() => _pixels.Dispose();
    }
}

public sealed class PdfPageReadyEventArgs(string assetId) : EventArgs
{
    public string AssetId { get; } = assetId;
}
