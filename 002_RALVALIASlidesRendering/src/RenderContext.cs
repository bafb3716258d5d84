/*
 * Bundles what one render pass shares: fonts, asset and PDF sources, the image cache and the
 * scale. It also builds a text style cache from the fonts, and that cache is the only thing
 * Dispose releases.
 */
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

internal sealed class RenderContext : IDisposable
{
    /// <summary>
    /// Defaults to true unless set in an object initializer.
    /// </summary>
    public bool PixelGrid { get; init; } = true;

    public RenderContext(SlideFontMap fonts, ISlideAssetSource assets, IPdfPageSource pdf, ImageCache images, float scale)
    {
        Fonts = fonts; Assets = assets; Pdf = pdf; Images = images; Scale = scale;
        TextStyles = new TextStyleCache(fonts);
    }
    public SlideFontMap Fonts { get; }
    public ISlideAssetSource Assets { get; }
    public IPdfPageSource Pdf { get; }
    public ImageCache Images { get; }
    public float Scale { get; }
    public TextStyleCache TextStyles { get; }

    public void Dispose() => TextStyles.Dispose();
}
