namespace RALVALIA.Slides.Rendering;

/// <summary>Per-edge crop fractions of the image.</summary>
internal readonly record struct ImageCrop(double Left, double Top, double Right, double Bottom);

/// <summary>An exact integer device cell: left, top, width, height in device pixels (Y down).</summary>
internal readonly record struct PixelCell(int Left, int Top, int Width, int Height);
