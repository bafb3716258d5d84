using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Renders single pages of a PDF through the PDF engine built into Windows, so there is
/// no second PDF engine and no bundled dependency. Page points are PDF geometry in y-up
/// space; bitmaps are y-down, and the source rectangle is taken relative to the page's
/// own crop box.
/// </summary>
internal sealed class WindowsPdfRenderer : IDisposable
{
    private readonly PdfDocument _document;
    // Kept open for the document's lifetime, since pages are read from it when rendered.
    private InMemoryRandomAccessStream? _stream;
    /// <summary>
    /// Windows.Data.Pdf sizes are in DIPs at 96 per inch, PDF points at 72, so one point is 4/3
    /// DIP.
    /// </summary>
    private const double DipsPerPoint = 96.0 / 72;

    private WindowsPdfRenderer(PdfDocument document)
    {
        _document = document;
    }

    public int PageCount => (int)_document.PageCount;

    public static WindowsPdfRenderer Open(byte[] pdf)
    {
        var stream = new InMemoryRandomAccessStream();
        // The WinRT async calls are waited on synchronously; callers already run either off the UI
        // thread or outside a paint.
        stream.WriteAsync(pdf.AsBuffer()).AsTask().GetAwaiter().GetResult();
        // The stream is rewound after writing, or loading would start reading at its end.
        stream.Seek(0);
        var document = PdfDocument.LoadFromStreamAsync(stream).AsTask().GetAwaiter().GetResult();
        return new WindowsPdfRenderer(document) { _stream = stream };
    }

    /// <summary>Visible size in points, so the caller can
    /// fit the page before choosing a pixel budget.</summary>
    public (double Width, double Height) VisibleSize(int pageIndex)
    {
        using var page = _document.GetPage((uint)pageIndex);
        return (page.Size.Width / DipsPerPoint, page.Size.Height / DipsPerPoint);
    }

    public byte[] RenderPng(int pageIndex, RectValue? region, int pixelWidth, int pixelHeight)
        => Render(pageIndex, region, pixelWidth, pixelHeight, encoderId: null);

    public byte[] RenderBmp(int pageIndex, RectValue? region, int pixelWidth, int pixelHeight)
        => Render(pageIndex, region, pixelWidth, pixelHeight, BitmapEncoder.BmpEncoderId);

    private byte[] Render(int pageIndex, RectValue? region, int pixelWidth, int pixelHeight,
        Guid? encoderId)
    {
        using var page = _document.GetPage((uint)pageIndex);
        // Pages are drawn onto an opaque white background.
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, pixelWidth),
            DestinationHeight = (uint)Math.Max(1, pixelHeight),
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
        };
        // With no encoder id the engine's default encoding is used, which the PNG route relies on.
        if (encoderId is { } id) options.BitmapEncoderId = id;
        if (region is not null) options.SourceRect = ToSourceRect(page, region);

        using var output = new InMemoryRandomAccessStream();
        page.RenderToStreamAsync(output, options).AsTask().GetAwaiter().GetResult();
        output.Seek(0);
        // The buffer is sized from the stream length; a short read is trimmed to the bytes
        // actually returned.
        var bytes = new byte[output.Size];
        var buffer = output.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length,
                InputStreamOptions.None).AsTask()
            .GetAwaiter().GetResult();
        return buffer.Length == (uint)bytes.Length ? bytes : bytes[..(int)buffer.Length];
    }

    public void Dispose()
    {
        _stream?.Dispose();
    }

    /// <summary>
    /// Maps bottom-left point space, relative to the page's crop box, to the page's
    /// top-left, y-down space, taking the page rotation into account, and names the
    /// corresponding rectangle in DIPs for SourceRect.
    /// </summary>
    private static Windows.Foundation.Rect ToSourceRect(PdfPage page, RectValue region)
    {
        var crop = page.Dimensions.CropBox;
        var cropX = crop.X / DipsPerPoint;
        var cropY = crop.Y / DipsPerPoint;
        var width = crop.Width / DipsPerPoint;
        var height = crop.Height / DipsPerPoint;

        // The region is first made relative to the page's crop box, so 0,0 is its bottom-left
        // corner.
        var x = region.X - cropX;
        var top = region.Y - cropY;
        var w = region.Width;
        var h = region.Height;

        // Example with no rotation on a 792-point-high crop: a region at y 700, height 50 starts
        // 42 points from the top.
        var (sx, sy, sw, sh) = page.Rotation switch
        {
            PdfPageRotation.Rotate90 => (top, x, h, w),
            PdfPageRotation.Rotate180 => (width - x - w, top, w, h),
            PdfPageRotation.Rotate270 => (height - top - h, width - x - w, h, w),
            _ => (x, height - top - h, w, h)
        };

        // The result is scaled back from points to DIPs, the unit SourceRect takes.
        return new Windows.Foundation.Rect(sx * DipsPerPoint, sy * DipsPerPoint,
            sw * DipsPerPoint, sh * DipsPerPoint);
    }
}
