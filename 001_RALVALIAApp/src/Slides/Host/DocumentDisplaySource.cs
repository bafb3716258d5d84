using RALVALIA.Core.Slides;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// Supplies display lists from the current document, prefetching the assets each list
/// refers to before it is handed on.
/// </summary>
internal sealed class DocumentDisplaySource(
    Func<ISlidesDocument?> document,
    SlidesAssetSource assets) : ISlideDisplaySource
{
    /// <summary>The document may be replaced or disposed at any moment. A slide that cannot
    /// be given is answered with nothing rather than an exception.</summary>
    public async ValueTask<Core.Slides.Contracts.DisplayList?> GetAsync(string slideId, int? buildStep, double scale, CancellationToken cancellationToken = default)
    {
        // Reads the current document once per call, so a replacement made during the await does
        // not change the holder in use.
        if (document() is not { IsDisposed: false } holder)
            return null;

        try
        {
            var list = await holder.SlideDisplayListAsync(slideId, scale, buildStep, cancellationToken);
            // Assets are fetched before the list is returned, so a slide is not shown before its
            // pictures are ready; cancellation propagates as an exception.
            await assets.PrefetchAsync(list, cancellationToken);
            return list;
        }
        catch (Exception ex) when (ex is SlidesException or ObjectDisposedException)
        {
            // The document was disposed between the check and the call, or the slide
            // could not be rendered.
            return null;
        }
    }
}
