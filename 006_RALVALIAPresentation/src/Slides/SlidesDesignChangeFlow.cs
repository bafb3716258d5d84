using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Changes the design of an open deck and steps back through the designs chosen before.</summary>
public static class SlidesDesignChangeFlow
{
    /// <summary>True when a look is given and is not one of the known look ids.</summary>
    public static bool UsesGallery(string look) => look is not null && !LookIds.All.Contains(look, StringComparer.Ordinal);

    /// <summary>The note for a choice the editor held without changing anything, with nothing when the choice made its change.</summary>
    public static string? NoteFor(SlidesDesignChangeResult result) => result == SlidesDesignChangeResult.NotReady
        ? "Your last words could not be saved to the presentation just now, so the gallery did not open. The presentation was not changed. Try again in a moment."
        : null;

    /// <summary>
    /// Asks <paramref name="pick"/> for a look for <paramref name="document"/> and changes to it, after saving what is pending.
    /// </summary>
    public static async Task<SlidesDesignChangeResult> ChooseAsync(
        SlidesGalleryOrigin origin, ISlidesDocument document, SlidesDesignChangeHost host, Func<string, Task<string?>> pick, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(pick);
        // Nothing is prepared or asked while the host is not ready, so a busy host keeps the
        // current deck untouched.
        if (!host.Ready()) return SlidesDesignChangeResult.Kept;
        // A failed preparation on a ready host means pending work could not be saved, which the
        // caller reports through NoteFor; on a host that stopped being ready it is an ordinary
        // keep.
        if (!await host.PrepareAsync()) return host.Ready() ? SlidesDesignChangeResult.NotReady : SlidesDesignChangeResult.Kept;
        if (!host.Ready()) return SlidesDesignChangeResult.Kept;
        var summary = await document.DeckSummaryAsync(cancellationToken);
        // Readiness is checked again after every await, because the host can change state while
        // the summary or the pick is in flight.
        if (!host.Ready()) return SlidesDesignChangeResult.Kept;
        var choice = await pick(summary.Look);
        if (choice is null) return SlidesDesignChangeResult.NothingPicked;
        return await ChangeAsync(origin, document, choice, host, cancellationToken);
    }

    /// <summary>
    /// Changes one document to another look.
    /// While the document is an untouched sample, a new copy with that look is created and shown; otherwise the document is restyled in place.
    /// </summary>
    public static async Task<SlidesDesignChangeResult> ChangeAsync(
        SlidesGalleryOrigin origin, ISlidesDocument document, string designId, SlidesDesignChangeHost host, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(designId);
        ArgumentNullException.ThrowIfNull(host);
        var summary = await document.DeckSummaryAsync(cancellationToken);
        if (!host.Ready()) return SlidesDesignChangeResult.Kept;
        // Choosing the look the deck already has changes nothing and skips saving pending work.
        if (string.Equals(summary.Look, designId, StringComparison.Ordinal)) return SlidesDesignChangeResult.Unchanged;

        // Saves pending work, then rereads the deck, because saving can edit it and the
        // untouched-sample test must see the saved state.
        async Task<(SlidesDesignChangeResult? Result, bool InPlacePossible)> StandDownAsync()
        {
            if (!await host.PrepareAsync()) return (host.Ready() ? SlidesDesignChangeResult.NotReady : SlidesDesignChangeResult.Kept, false);
            if (!host.Ready()) return (SlidesDesignChangeResult.Kept, false);
            var current = await document.DeckSummaryAsync(cancellationToken);
            if (!host.Ready()) return (SlidesDesignChangeResult.Kept, false);
            return (null, origin.IsUntouchedSample(document, current, host.HasPendingEdits()));
        }
        var (stood, inPlacePossible) = await StandDownAsync();
        if (stood is { } standResult) return standResult;

        ISlidesDocument? next = null;
        var shown = false;
        try
        {
            if (inPlacePossible)
            {
                // Creating the copy awaits, so pending work is saved again afterwards and the
                // sample test rerun; if the deck was edited meanwhile, the created copy is dropped
                // and the deck is restyled in place.
                next = await host.CreateAsync(designId);
                if (!host.Ready()) return SlidesDesignChangeResult.Kept;
                (stood, inPlacePossible) = await StandDownAsync();
                if (stood is { } retryResult) return retryResult;
            }
            // When restyling reports failure the deck counts as kept, not as a separate error.
            if (!inPlacePossible) return await host.RestyleAsync(designId) ? SlidesDesignChangeResult.Restyled : SlidesDesignChangeResult.Kept;

            // The trail is built before showing so that a failed show leaves the origin's designs
            // unchanged.
            var trail = origin.Designs.Concat([designId]).ToArray();
            await host.ShowAsync(next!);
            // Set before the origin and host calls that follow, so the copy is not disposed once
            // it is on screen even if a later step throws.
            shown = true;
            origin.Set(next!, trail);
            host.Retire(document);
            return SlidesDesignChangeResult.Opened;
        }
        finally
        {
            // Any copy created but never shown is disposed on every early return and exception.
            if (!shown) next?.Dispose();
        }
    }

    /// <summary>
    /// Undoes the step the most recent change took, only when this origin owns the document and it is still an untouched sample.
    /// The earlier design's copy replaces it, or, at the beginning of the sequence, the gallery is shown again.
    /// </summary>
    public static async Task<SlidesDesignStepBackResult> StepBackAsync(
        SlidesGalleryOrigin origin, ISlidesDocument document, SlidesDesignChangeHost host, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(host);
        // Step-back applies only to the deck this origin put up, after pending work was saved
        // while the host stayed ready.
        if (!origin.Owns(document) || !host.Ready() || !await host.PrepareAsync() || !host.Ready()) return SlidesDesignStepBackResult.NotApplicable;
        var summary = await document.DeckSummaryAsync(cancellationToken);
        if (!host.Ready() || !origin.IsUntouchedSample(document, summary, host.HasPendingEdits())) return SlidesDesignStepBackResult.NotApplicable;

        var previous = origin.Previous;
        if (previous is not null)
        {
            // Drops the last design, the one being left; for a trail like [a, b] the copy shown is
            // for a and the trail becomes [a].
            var trail = origin.Designs.Take(origin.Designs.Count - 1).ToArray();
            var back = await host.CreateAsync(previous);
            var shown = false;
            try
            {
                if (!host.Ready()) return SlidesDesignStepBackResult.NotApplicable;
                await host.ShowAsync(back);
                shown = true;
                origin.Set(back, trail);
                host.Retire(document);
                return SlidesDesignStepBackResult.PreviousDesign;
            }
            finally
            {
                if (!shown) back.Dispose();
            }
        }
        // With no earlier design the deck is retired before the gallery shows, and the origin is
        // cleared only after the gallery is up.
        host.Retire(document);
        await host.ShowGalleryAsync();
        origin.Clear();
        return SlidesDesignStepBackResult.Gallery;
    }
}
