using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using SkiaSharp;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// Slide 1 of a deck as PNG bytes for the Open Presentation picker (UX.md §7.3 RecentScreen).
/// Lives here, not in <see cref="RALVALIA.Slides.Rendering"/>: PNG encoding is a SkiaSharp call
/// and `Slides.Rendering` references no SkiaSharp package — the engine's DisplayList is the
/// only currency it touches (Rendering/CLAUDE.md, pinned by its ArchitectureTests).
/// </summary>
public static class RecentDeckThumbnail {
    /// <summary>UX.md §7.3: picker thumbnails render at 428px wide.</summary>
    private const double ThumbnailWidth = 428;

    /// <summary>
    /// Render slide 1 (first non-hidden, else first) at 428px wide — the picker's scalloped-card
    /// window (UX.md §3.2) — and encode PNG bytes.
    /// <see cref="SlideRenderer"/> is stateless and shareable (Presentation/CLAUDE.md), so the
    /// resident app's shared instance serves here unchanged.
    /// </summary>
    public static async Task<byte[]> RenderAsync(
        ISlidesDocument document, SlideRenderer renderer,
        SlidesAssetSource? assets = null, CancellationToken cancellationToken = default) {
        // Both checks run before any awaited work, so a null argument fails at once.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(renderer);
        DeckSummary summary = await document.DeckSummaryAsync(cancellationToken).ConfigureAwait(false);
        // RecentService checks zero-slide decks at open (-33005, UX.md §12.1), but this function
        // can also be called directly. Zero slides ⇒ empty document (DocumentOpening.cs) ⇒
        // EMPTY_DOCUMENT -32011 — not the effectively-empty lie the natures choose between.
        SlideSummary slide = summary.Slides.FirstOrDefault(item => !item.Hidden)
            ?? summary.Slides.FirstOrDefault()
            ?? throw new SlidesException(SlidesErrorCode.EmptyDocument,
                "This presentation could not be opened: The deck has no slides.",
                "invalidDocument", function: "recent.thumbnail");
        // SlidesService.SlideRenderScaleForTarget's fit, with the target pinned at the thumbnail:
        // generationWidth = 384 * scale = 428 * 384 / slideWidth (384 mirrors HtmlRenderer.Width).
        double scale = ThumbnailWidth / Math.Max(1, summary.Width);
        // The display list is built at the thumbnail scale, so a 1280-wide slide gives scale 428 /
        // 1280 ≈ 0.334; a width of zero is clamped to 1 to avoid dividing by zero.
        DisplayList list = await document.SlideDisplayListAsync(slide.Id, scale, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Assets are fetched before the render so that images referenced by the list can be drawn;
        // with no asset source the slide renders without that prefetch.
        if (assets is not null) {
            await assets.PrefetchAsync(list, cancellationToken).ConfigureAwait(false);
        }
        // Rasterising and PNG encoding run on the thread pool so the awaiting caller is not
        // blocked; the bitmap, image and encoded data are all disposed before the bytes return.
        return await Task.Run(() => {
            using SKBitmap bitmap = renderer.RenderToBitmap(list, (int)ThumbnailWidth);
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            // The bytes are copied out of the SKData so the array stays valid after the data is
            // disposed.
            return data.ToArray();
        }, cancellationToken).ConfigureAwait(false);
    }
}
