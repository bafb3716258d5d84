/*
 * Holds per-operation state objects for the slides editor's asynchronous canvas work: committing
 * dragged element frames, starting an inline text session, and carrying a table snapshot read.
 * Both commit and text-begin re-read the native summary around their Core reads. They fail with
 * CanvasPreparationFailure when the slide, revision or selection no longer match, so a changed
 * document is rejected before editor state or Core is written.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    private sealed partial class CanvasFramesCommitState
    {
        internal async Task CommitAsync()
        {
            // Rejects the commit before any Core call if the gesture is finished or owned by
            // another editor, if its keys differ from the dragged selection, or if any frame is
            // invalid.
            if (gesture.Owner != owner || gesture.Completed
                || !SameSelection(gesture.OriginalFrames.Keys, committed.Keys)
                || committed.Values.Any(frame => !ValidCanvasFrame(frame)))
            {
                throw CanvasPreparationFailure();
            }

            var summary = await owner.ReadNativeSummaryAsync(cancellationToken);
            owner.RequireCanvasSnapshot(summary, gesture.SlideId, gesture.Revision, gesture.SelectedIds, cancellationToken);
            var movables = await owner.ReadCanvasMovableAsync(gesture.SlideId, gesture.SelectedIds, cancellationToken);
            // Core's current frames must equal those recorded at gesture start; any difference
            // means the elements moved outside this gesture.
            if (!SameSelection(gesture.OriginalFrames.Keys, movables.Ids)
                || movables.Elements.Any(element => !gesture.OriginalFrames.TryGetValue(element.Id, out var origin) || origin != element.Frame))
            {
                throw CanvasPreparationFailure();
            }
            // The snapshot is checked again after the movable read, so a revision change during
            // that await is caught before writing.
            summary = await owner.ReadNativeSummaryAsync(cancellationToken);
            owner.RequireCanvasSnapshot(summary, gesture.SlideId, gesture.Revision, gesture.SelectedIds, cancellationToken);
            // set_frames is sent only when at least one frame differs from its origin; an
            // unchanged drag still marks the gesture completed without an edit.
            if (committed.Any(pair => pair.Value != gesture.OriginalFrames[pair.Key]))
                await owner._document.EditApplyAsync(new EditCommand { Op = "element.set_frames", Frames = committed }, cancellationToken);
            gesture.Completed = true;
        }
    }

    private sealed class CanvasTextBeginState
    {
        public SlidesEditorViewModel owner;
        public CancellationToken cancellationToken;
        public string slideId;
        public string elementId;
        public SlidesCanvasTextSession session;

        internal async Task BeginAsync()
        {
            var summary = await owner.ReadNativeSummaryAsync(cancellationToken);
            owner.RequireCurrentSlide(summary, slideId, cancellationToken);
            if (!summary.Selection.ElementIds.Contains(elementId, StringComparer.Ordinal))
                throw CanvasPreparationFailure();
            var frames = await AuthoredSlideFramesReader.ReadAsync(owner._document, slideId, cancellationToken);
            // The authored frames must come from the same revision as the summary that proved the
            // element was selected.
            if (frames.Revision != summary.Revision)
                throw CanvasPreparationFailure();
            var element = frames.Elements.SingleOrDefault(element => element.Id == elementId);
            // A missing element or one without inline text leaves session unassigned here and
            // changes no owner state.
            if (element?.SupportsInlineText == true)
            {
                var request = JsonSerializer.Serialize(new TextModelRequest { Id = elementId }, SlidesJsonContext.Default.TextModelRequest);
                var payload = await owner._document.CallAsync("element.text_model", request, cancellationToken);
                var model = JsonSerializer.Deserialize<TextModel>(payload, SlidesJsonContext.Default.TextModel) ?? throw new JsonException("Missing slide text model.");
                var after = await owner.ReadNativeSummaryAsync(cancellationToken);
                owner.RequireCanvasSnapshot(after, slideId, summary.Revision, summary.Selection.ElementIds, cancellationToken);
                // Session metadata is committed only after its Core model still belongs to this snapshot.
                if (model.Id != elementId || model.SlideIndex != summary.Selection.SlideIndex || model.Revision != summary.Revision)
                    throw CanvasPreparationFailure();
                session = new SlidesCanvasTextSession(owner, slideId, model, element);
                owner._canvasTextSession = session;
                owner._canvasTextDraft = null;
            }
        }
    }

    private sealed partial class TableSnapshotReadState
    {
        /// <summary>
        /// owner and cancellationToken are the inputs; result holds the snapshot for the caller.
        /// </summary>
        public SlidesEditorViewModel owner;
        public CancellationToken cancellationToken;
        public SlidesTableSnapshot result;
    }
}
