/*
 * Holds an image shared by several users through a reference count. The count starts at one,
 * Retain adds a user, and each Dispose removes one, freeing the image when the count reaches zero,
 * after which Image throws. Both run under one lock. The class also reports a size at four bytes
 * per pixel and caches whether every pixel is opaque.
 */
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

public sealed class SharedImage : IDisposable
{
    private SKImage? _image;
    private readonly object _gate = new();
    private int _references = 1;
    /// <summary>
    /// -1 means not yet scanned; 0 or 1 hold the cached answer.
    /// </summary>
    private int _opaque = -1;

    internal SharedImage(SKImage image, bool proxy = false, bool exact = false)
    {
        _image = image;
        // An exact image always counts as a proxy too.
        IsProxy = proxy || exact;
        IsExact = exact;
    }

    internal bool IsProxy { get; }
    internal bool IsExact { get; }
    public SKImage Image => _image ?? throw new ObjectDisposedException(nameof(SharedImage));
    internal long Bytes => (long)Image.Width * Image.Height * 4;

    /// <summary>
    /// Whether every pixel is fully opaque. Computed once over the pixels and cached.
    /// </summary>
    internal bool IsFullyOpaque
    {
        get
        {
            if (_opaque < 0)
                _opaque = ScanOpaque() ? 1 : 0;
            return _opaque == 1;
        }
    }

    private bool ScanOpaque() => ScanOpaque(Image);

    internal static bool ScanOpaque(SKImage image)
    {
        if (image.AlphaType == SKAlphaType.Opaque)
            return true;
        using SKPixmap pixels = image.PeekPixels();
        // Images without readable pixels, or in formats other than 8-bit RGBA or BGRA, are
        // reported as not opaque without scanning.
        if (pixels is null || pixels.ColorType is not (SKColorType.Rgba8888 or SKColorType.Bgra8888))
            return false;
        Span<byte> data = pixels.GetPixelSpan();
        for (int row = 0; row < pixels.Height; row += 1)
        {
            // Rows are sliced by RowBytes to skip any padding, and every fourth byte from offset 3
            // is alpha in both layouts.
            Span<byte> line = data.Slice(row * pixels.RowBytes, pixels.Width * 4);
            for (int index = 3; index < line.Length; index += 4)
                if (line[index] != 255)
                    return false;
        }
        return true;
    }

    internal SharedImage Retain()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_references <= 0, this);
            _references += 1;
            return this;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _references -= 1;
            if (_references == 0)
            {
                _image?.Dispose();
                _image = null;
            }
        }
    }
}
