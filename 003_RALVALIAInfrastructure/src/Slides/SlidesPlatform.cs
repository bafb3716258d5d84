using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// The host services the slides document calls back into: measure a text run, read image facts,
/// rasterise a raster fallback, and prepare a document for PPTX export.
///
/// Text measuring and fallback rasterisation are the renderer's own, not a second copy — they
/// live on <see cref="RALVALIA.Slides.Rendering.SlideRenderer"/>, the class that knows the font map,
/// so measurement agrees with what is painted.
/// </summary>
public sealed class SlidesPlatform : ISlidesPlatform, ISlidesExportPreparation
{
    private readonly SlideRenderer _renderer;
    private readonly SlideFontMap _fonts;

    public SlidesPlatform(
        SlideRenderer? renderer = null,
        SlideFontMap? fonts = null)
    {
        // Defaulting to the shared renderer keeps measurement on the same font map that painting
        // uses.
        _renderer = renderer ?? SlideRenderer.Shared;
        _fonts = fonts ?? _renderer.Fonts;
    }

    public MeasureTextResult MeasureText(MeasureTextRequest request) =>
        SlideTextMeasurer.Measure(request, _fonts);

    public ImageInfoResult ImageInfo(ImageInfoRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return ImageFacts.Read(Convert.FromBase64String(request.Bytes));
    }

    public byte[] Rasterize(RasterizeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _renderer.RasterizeToPng(
            request.Element,
            request.Width,
            request.Height,
            request.Scale);
    }

    public Task<IDisposable> PrepareForPptxExportAsync(
        ISlidesDocument document,
        CancellationToken cancellationToken)
    {
        // Only the bounded cache here can evict, so any other asset source has nothing to pin and
        // gets a hold that does nothing.
        if (_renderer.Assets is not SlidesAssetSource source)
        {
            return Task.FromResult<IDisposable>(NoHold.Instance);
        }

        return source.PrefetchForExportAsync(document, cancellationToken);
    }

    private sealed class NoHold : IDisposable
    {
        public static readonly NoHold Instance = new();

        public void Dispose()
        {
        }
    }
}
