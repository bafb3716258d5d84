namespace RALVALIA.App.Shell;
using Microsoft.Win32;
using RALVALIA.Presentation.Status;
using SkiaSharp;

/// <summary>The tray icon's images, one per status shape and eye state, rendered at the
/// system's small-icon size in an ink that stays visible on the taskbar. Icons replaced by a
/// refresh are kept until the caller destroys them, since the shell may still show them.</summary>
internal sealed class TrayIconImages : IDisposable
{
    /// <summary>
    /// Side and Ink are read once here; Refresh updates them when settings change.
    /// </summary>
    public TrayIconImages()
    {
        Side = TrayIconNative.IconSide();
        Ink = CurrentInk();
    }

    /// <summary>The icon edge in device pixels the images are rendered at.</summary>
    public int Side { get; private set; }

    /// <summary>The color the images are rendered in.</summary>
    public SKColor Ink { get; private set; }

    /// <summary>True when the taskbar uses the light theme, read from the registry value
    /// Explorer itself consults.</summary>
    public static bool TaskbarIsLight()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        // A missing key or value, or a non-DWORD value, reads as a dark taskbar.
        return key?.GetValue("SystemUsesLightTheme") is int value && value != 0;
    }

    /// <summary>The high-contrast button text color; otherwise black on a light taskbar and
    /// white on a dark one.</summary>
    public static SKColor CurrentInk()
    {
        if (TrayIconNative.IsHighContrast())
        {
            uint color = TrayIconNative.GetSysColor(18); // COLOR_BTNTEXT, as 0x00BBGGRR
            // COLORREF keeps red in the low byte, so the bytes are swapped into SKColor's RGB
            // order.
            return new SKColor((byte)(color & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 16) & 0xFF));
        }
        return TaskbarIsLight() ? SKColors.Black : SKColors.White;
    }

    /// <summary>Checks whether the icon size or ink changed; if so the current icons are retired
    /// and rendered anew on demand. True when something changed.</summary>
    public bool Refresh()
    {
        int wanted = TrayIconNative.IconSide();
        var ink = CurrentInk();
        if (wanted == Side && ink == Ink) return false;
        Side = wanted;
        Ink = ink;
        // Old handles are not destroyed here because the shell may still show one until the next
        // Update.
        _retired.AddRange(_icons.Values);
        _icons.Clear();
        return true;
    }

    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    // Created lazily, keyed by the glyph index.
    private readonly Dictionary<int, nint> _icons = [];

    private readonly List<nint> _retired = [];

    /// <summary>Destroys the icons retired by a refresh, once the shell no longer shows them.</summary>
    public void DestroyRetired()
    {
        foreach (var icon in _retired)
            TrayIconNative.DestroyIcon(icon);

        _retired.Clear();
    }

    /// <summary>The icon for a shape and eye state, rendered and cached on first use; 0 when it
    /// can't be created.</summary>
    public nint Get(StatusLightShape shape, bool eye)
    {
        // One cache slot per shape and eye pair; a failed render is not cached and is tried again
        // next call.
        int key = TrayGlyph.Index(shape, eye);
        if (_icons.TryGetValue(key, out var icon)) return icon;

        using var bitmap = TrayGlyphRaster.Render(shape, eye, Side, Ink);
        icon = CreateIcon(bitmap);
        // A zero handle is never stored, so Dispose never destroys an invalid icon.
        if (icon != 0) _icons[key] = icon;
        return icon;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var handle in _icons.Values) TrayIconNative.DestroyIcon(handle);
        _icons.Clear();
        DestroyRetired();
    }

    private bool _disposed;

    /// <summary>Wraps the bitmap in an icon: its pixels go into a 32 bpp color bitmap whose alpha
    /// channel carries the transparency, and the one-bit mask is all zero.</summary>
    private static unsafe nint CreateIcon(SkiaSharp.SKBitmap bitmap)
    {
        int side = bitmap.Width;
        var header = new BitmapInfoHeader
        {
            Size = (uint)sizeof(BitmapInfoHeader),
            Width = side,
            Height = -side, // top-down rows: the color is written in the bitmap's own order
            Planes = 1,
            BitCount = 32,
        };

        var color = TrayIconNative.CreateDIBSection(0, ref header, 0, out nint bits, 0, 0);
        if (color == 0 || bits == 0) return 0;

        // Assumes the bitmap is side by side with 4 bytes per pixel; a different size or format
        // would overrun or misalign the copy.
        var dst = new Span<byte>((void*)bits, side * side * 4);
        bitmap.GetPixelSpan().CopyTo(dst);

        // For side 16: (16+15)/16*2*16 = 64 bytes, two bytes per row for 16 rows.
        int mask = (side + 15) / 16 * 2 * side; // rows of 16px, padded to a word, one bit each
        byte[] scan = new byte[mask];           // all zero: the alpha channel decides
        fixed (byte* p = scan)
        {
            var maskBitmap = TrayIconNative.CreateBitmap(side, side, 1, 1, p);
            var info = new IconInfo { IsIcon = 1, MaskBitmap = maskBitmap, ColorBitmap = color };
            var icon = TrayIconNative.CreateIconIndirect(ref info);
            // CreateIconIndirect copies both bitmaps, so they are deleted whether or not the icon
            // was created.
            TrayIconNative.DeleteObject(color);
            if (maskBitmap != 0) TrayIconNative.DeleteObject(maskBitmap);
            return icon;
        }
    }
}
