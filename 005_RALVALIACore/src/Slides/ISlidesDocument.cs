using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides;

/// <summary>A live deck the native core holds between calls.</summary>
public interface ISlidesDocument : IDisposable
{
    /// <summary>The file the deck came from, or the default name a new deck has.</summary>
    string FilePath { get; }

    /// <summary>
    /// Read this to tell whether a redraw is stale; the Changed event carries the same value after
    /// each change.
    /// </summary>
    long Revision { get; }

    /// <summary>
    /// Once true, the native handle is gone and further calls cannot reach the deck.
    /// </summary>
    bool IsDisposed { get; }

    /// <summary>Raised after a change to the document. The UI uses it to redraw.</summary>
    event EventHandler<SlidesChangedEventArgs>? Changed;

    // -- Reading ---------------------------------------------------------------

    /// <summary>Deck, template and talk summaries for a placeholder view.</summary>
    Task<DeckSummary> DeckSummaryAsync(CancellationToken cancellationToken = default);

    /// <summary>Drawable elements for one slide.</summary>
    Task<DisplayList> SlideDisplayListAsync(
        string slideId, double scale = 1, int? buildStep = null, CancellationToken cancellationToken = default);

    /// <summary>The whole talk with its deck links inline.</summary>
    Task<TalkProjection> TalkProjectionAsync(CancellationToken cancellationToken = default);

    // -- Talk writing ----------------------------------------------------------

    Task<RevisionResult> TalkEditAsync(TalkEditRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pairs with TalkEditAsync; both report the revision they leave the document at.
    /// </summary>
    Task<RevisionResult> TalkFlushAsync(CancellationToken cancellationToken = default);

    // -- Edits, links, undo ----------------------------------------------------

    /// <summary>Applies one structured edit.</summary>
    Task<EditResult> EditApplyAsync(EditCommand command, CancellationToken cancellationToken = default);

    /// <summary>Steps one edit back.</summary>
    Task<EditResult> EditUndoAsync(CancellationToken cancellationToken = default);

    /// <summary>Reapplies the most recently undone edit, if one is pending.</summary>
    Task<EditResult> EditRedoAsync(CancellationToken cancellationToken = default);

    /// <summary>Adds drafts as new slides to the open deck.</summary>
    Task<RevisionResult> DeckFromDraftsAsync(DeckFromDraftsRequest request, CancellationToken cancellationToken = default);

    // -- Looks -----------------------------------------------------------------

    /// <summary>The looks available for the open deck.</summary>
    Task<LooksList> LooksListAsync(CancellationToken cancellationToken = default);

    /// <summary>One preview per look <see cref="LooksListAsync(CancellationToken)"/> lists.</summary>
    Task<LooksPreviews> LooksPreviewsAsync(CancellationToken cancellationToken = default);

    /// <summary>Applies a look to the open deck.</summary>
    Task<RevisionResult> LooksApplyAsync(LooksApplyRequest request, CancellationToken cancellationToken = default);

    // -- Script matching -------------------------------------------------------

    /// <summary>Runs a pass matching script paragraphs onto slides.</summary>
    Task<MatchResult> MatchRunAsync(MatchRunRequest? request = null, CancellationToken cancellationToken = default);

    /// <summary>Convenience: keep or reject the run's proposed move.</summary>
    Task<MatchChangeResult> MatchKeepAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same request shape as keeping, so one choice can be turned either way.
    /// </summary>
    Task<MatchChangeResult> MatchRejectAsync(MatchChoiceRequest request, CancellationToken cancellationToken = default);

    /// <summary>Convenience: writes the whole run to the talk.</summary>
    Task<MatchApplyResult> MatchApplyAsync(MatchApplyRequest? request = null, CancellationToken cancellationToken = default);

    // -- Import details --------------------------------------------------------

    Task<ImportReview> ImportReviewAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Anchors a cue from the import against the deck, as the request describes.
    /// </summary>
    Task<CueAnchor> CueAnchorAsync(CueAnchorRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// The same kind of report an open returns alongside the document.
    /// </summary>
    Task<ImportReport> ImportReportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The request is optional; null asks for the default facts.
    /// </summary>
    Task<DetailsFacts> DetailsFactsAsync(DetailsRequest? request = null, CancellationToken cancellationToken = default);

    // -- Presenting and recording ----------------------------------------------

    Task<PresentPlan> PresentPlanAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike presenting, recording needs a request to shape the plan.
    /// </summary>
    Task<RecordPlan> RecordPlanAsync(RecordPlanRequest request, CancellationToken cancellationToken = default);

    // -- Clipboard -------------------------------------------------------------

    Task<ClipCopyResult> ClipCopyAsync(ClipCopyRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pasting gives its own result type, separate from copying.
    /// </summary>
    Task<ClipPasteResult> ClipPasteAsync(ClipPasteRequest request, CancellationToken cancellationToken = default);

    // -- Assets ----------------------------------------------------------------

    Task<AssetBytes> AssetBytesAsync(string assetId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the added asset, whose id can then be passed to AssetBytesAsync.
    /// </summary>
    Task<AssetAdded> AssetAddAsync(AssetAddRequest request, CancellationToken cancellationToken = default);

    // -- Saving ----------------------------------------------------------------

    Task SaveAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a pptx copy to the path, separate from saving the deck's own file.
    /// </summary>
    Task ExportPptxAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>One raw call to the core, for the functions that have no wrapper of their own.</summary>
    Task<string> CallAsync(string fn, string requestJson, CancellationToken cancellationToken = default);

    // -- Verification ----------------------------------------------------------

    public async Task<SlideFrames> SlideFramesAsync(string? slideId = null, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before any work, so a call cancelled ahead of time never reaches
        // the core.
        cancellationToken.ThrowIfCancellationRequested();
        // The request goes through the source-generated context, so only the shape that context
        // knows is written.
        string payload = JsonSerializer.Serialize(
            new SlideFramesRequest { SlideId = slideId }, Slides.Contracts.SlideFramesJsonContext.Default.SlideFramesRequest);
        // A raw call is used because frames have no wrapper of their own; the answer comes back as
        // JSON text.
        string answer = await CallAsync("slide.frames", payload, cancellationToken).ConfigureAwait(false);
        try
        {
            // A JSON null deserializes to null, which is turned into the same read failure as
            // malformed text.
            return JsonSerializer.Deserialize(answer, Slides.Contracts.SlideFramesJsonContext.Default.SlideFrames)
                ?? throw new JsonException("empty answer");
        }
        catch (JsonException error)
        {
            // Any unreadable answer surfaces as an internal error with code -7 naming the
            // function, rather than as a bare JSON exception.
            throw new SlidesInternalException("slide.frames answered something this app cannot read: " + error.Message, -7, "slide.frames");
        }
    }

    /// <summary>Writes the whole current deck document to a path.</summary>
    public async Task CheckpointAsync(string path, CancellationToken cancellationToken = default)
    {
        // Checked up front so a cancelled checkpoint never asks the core to write anything.
        cancellationToken.ThrowIfCancellationRequested();
        string payload = JsonSerializer.Serialize(
            new CheckpointRequest { Path = path }, Slides.Contracts.CheckpointJsonContext.Default.CheckpointRequest);
        // The core's answer is ignored; success is only that the raw call completed without
        // throwing.
        await CallAsync("deck.checkpoint", payload, cancellationToken).ConfigureAwait(false);
    }
}
