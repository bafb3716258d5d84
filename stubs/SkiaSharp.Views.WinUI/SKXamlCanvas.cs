// Stand-in for SkiaSharp.Views.WinUI's SKXamlCanvas (the package is not served for this build):
// only the members RALVALIA's App calls. It draws through SkiaSharp into a WriteableBitmap
// shown as the canvas background, at the display's raster scale, whenever it is invalidated,
// resized or loaded.
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SkiaSharp.Views.Windows;

/// <summary>
/// The library's event args also carry a RawInfo value beside Info, which this stub does not have.
/// </summary>
public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
{
    public SKSurface Surface { get; } = surface;
    public SKImageInfo Info { get; } = info;
}

public class SKXamlCanvas : Canvas
{
    private WriteableBitmap? _bitmap;
    private byte[] _pixels = [];
    private bool _pending;

    public SKXamlCanvas()
    {
        Loaded += (_, _) => Invalidate();
        SizeChanged += (_, _) => Invalidate();
    }

    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    public void Invalidate()
    {
        if (_pending) return;
        _pending = true;
        DispatcherQueue.TryEnqueue(() => { _pending = false; Paint(); });
    }

    private void Paint()
    {
        // This stub always draws at the display's raster scale, while the library's canvas can
        // turn that off through its IgnorePixelScaling property.
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        int width = (int)(ActualWidth * scale), height = (int)(ActualHeight * scale);
        if (!IsLoaded || Visibility != Visibility.Visible || width <= 0 || height <= 0) return;
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height);
            _pixels = new byte[width * height * 4];
            Background = new ImageBrush { ImageSource = _bitmap, Stretch = Stretch.Fill };
        }
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        unsafe
        {
            fixed (byte* pixels = _pixels)
            using (var surface = SKSurface.Create(info, (nint)pixels, info.RowBytes))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
        }
        using (var stream = _bitmap.PixelBuffer.AsStream())
            stream.Write(_pixels, 0, _pixels.Length);
        _bitmap.Invalidate();
    }
}
