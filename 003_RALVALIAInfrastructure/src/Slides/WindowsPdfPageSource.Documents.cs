using System.Runtime.InteropServices;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

public sealed partial class WindowsPdfPageSource
{
    /// <summary>
    /// The open handle for an asset, opening one from the bytes read before the render lock
    /// when there is none; the oldest handles close beyond the open-document limit. A handle
    /// dropped since the bytes were skipped asks for a retry; gone or unreadable bytes give null.
    /// </summary>
    private WindowsPdfRenderer? DocumentOf(string assetId, byte[]? sourced, bool needsSource, out bool retry)
    {
        retry = false;
        lock (_gate)
        {
            if (_disposed) return null;
            if (_documents.TryGetValue(assetId, out var open))
            {
                Recent(assetId);
                return open;
            }
        }
        if (!needsSource)
        {
            retry = true;
            return null;
        }
        if (sourced is null) return null;

        WindowsPdfRenderer document;
        try
        {
            document = WindowsPdfRenderer.Open(sourced);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or COMException or ArgumentException or IOException)
        {
            return null;
        }
        lock (_gate)
        {
            if (_disposed)
            {
                document.Dispose();
                return null;
            }
            _documents[assetId] = document;
            Recent(assetId);
            while (_documentOrder.Count > _maxDocuments)
            {
                var oldest = _documentOrder[^1];
                _documentOrder.RemoveAt(_documentOrder.Count - 1);
                if (_documents.Remove(oldest, out var closed)) closed.Dispose();
            }
        }
        return document;
    }

    private void Recent(string assetId)
    {
        _documentOrder.RemoveAll(id => string.Equals(id, assetId, StringComparison.OrdinalIgnoreCase));
        _documentOrder.Insert(0, assetId);
    }

    /// <summary>
    /// One deferred render on the worker: a landed page repaints everyone who waited for it; a
    /// page that could not be rendered is remembered as failed.
    /// </summary>
    private void Run(RenderJob job)
    {
        BeforeRender?.Invoke(job.AssetId);
        using var image = Render(job.Key, job.AssetId, job.PageIndex, job.CropBox, job.Key.Width, job.Key.Height);
        HashSet<Action>? waiting;
        lock (_gate)
        {
            _queued.Remove(job.Key, out waiting);
            if (image is null && !_disposed) _failed[job.Key] = Environment.TickCount64;
        }
        if (image is null) return;
        PageReady?.Invoke(this, new PdfPageReadyEventArgs(job.AssetId));
        foreach (var repaint in waiting ?? []) repaint();
    }

    private sealed partial class CachedPage
    {
        /// <summary>An image over the cached pixels; the pixels stay alive while it does.</summary>
        public SKImage NewImage() => SKImage.FromPixels(_info, _pixels, _info.RowBytes);
    }
}
