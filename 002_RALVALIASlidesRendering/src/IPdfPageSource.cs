using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>Abstraction over a PDF rasteriser for a named asset.</summary>
public interface IPdfPageSource
{
    /// <summary>
    /// Rasterises the given page of the named asset, limited to cropBox, into an image of exactly
    /// pixelWidth by pixelHeight.
    /// </summary>
    SKImage RenderPage(string assetId, int pageIndex, RectValue cropBox, int pixelWidth, int pixelHeight);
}
