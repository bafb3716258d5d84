using System.Diagnostics;
using RALVALIA.Core.Slides;
using RALVALIA.Infrastructure.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// Add-only address list that attaches the authoritative document's first slide
/// when the caller has nothing more specific (the record-time image). A failed
/// thumbnailing keeps the caller's fallback picture — never fake "updated".
/// </summary>
internal sealed class ThumbnailingRecentDecks(
    IRecentDecks inner,
    Func<ISlidesDocument?> current,
    SlideRenderer renderer,
    SlidesAssetSource assets) : IRecentDecks
{
    public int Limit => inner.Limit;

    /// <summary>
    /// Handlers attach straight to the inner list, so the sender seen by listeners is the inner
    /// instance.
    /// </summary>
    public event EventHandler? Changed
    {
        add => inner.Changed += value;
        remove => inner.Changed -= value;
    }

    public Task<IReadOnlyList<RecentDeck>> ListAsync(CancellationToken cancellationToken = default)
    {
        return inner.ListAsync(cancellationToken);
    }

    public async Task RememberAsync(
        string path,
        ReadOnlyMemory<byte> thumbnailPng = default,
        CancellationToken cancellationToken = default)
    {
        // A caller-supplied image always wins; rendering is tried only when none was given.
        if (thumbnailPng.IsEmpty)
        {
            var document = current();
            // Render only from the open, live document whose path matches ignoring case, so
            // another deck's first slide is never attached.
            if (document is not null
                && !document.IsDisposed
                && string.Equals(document.FilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    thumbnailPng = await RecentDeckThumbnail
                        .RenderAsync(document, renderer, assets, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception caught) when (
                    caught is SlidesException or OperationCanceledException or ObjectDisposedException
                    or IOException or InvalidOperationException or ArgumentOutOfRangeException)
                {
                    // Keep the caller's fallback: a broken deck or lost drawing
                    // path still remembers where you were working.
                    Trace.TraceWarning(
                        "Recent thumbnail unavailable ({0}); keeping the deck with its fallback picture.",
                        caught.GetType().Name);
                }
            }
        }

        // Runs whether or not rendering succeeded, passing the original empty picture on failure.
        await inner.RememberAsync(path, thumbnailPng, cancellationToken).ConfigureAwait(false);
    }

    public Task ForgetAsync(string path, CancellationToken cancellationToken = default)
    {
        return inner.ForgetAsync(path, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        return inner.ClearAsync(cancellationToken);
    }
}
