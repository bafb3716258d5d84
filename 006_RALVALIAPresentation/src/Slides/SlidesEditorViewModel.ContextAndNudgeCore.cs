/*
 * Selects slides, checks whether a slide element can take inline text, applies slide context
 * actions and stages arrow-key nudges of selected canvas elements. Each path reads the native deck
 * summary, checks that it still matches the expected slide and revision, and only then sends an
 * edit or stores state. Nudges build up in the shared _canvasNudgeDraft and are committed later
 * through a timer and a flush. If a nudge fails, the draft is marked failed, so later nudge calls
 * throw while that draft is still held.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    private async Task SelectPageCoreAsync(string slideId, CancellationToken cancellationToken)
    {
        // If no slide has this id, nothing is selected and no error is raised.
        var slide = _summary.Slides.FirstOrDefault(s => s.Id == slideId);
        if (slide is not null)
            await _document.EditApplyAsync(new EditCommand { Op = "slide.select", Index = slide.Index });
    }

    private async Task<bool> ReadInlineTextAvailabilityAsync(string slideId, string elementId, CancellationToken cancellationToken)
    {
        var available = false;
        var deck = await ReadNativeSummaryAsync(cancellationToken);
        RequireCurrentSlide(deck, slideId, cancellationToken);
        // The frames are read between two summary reads. The second read confirms that the
        // revision and selection did not change, so the frames belong to one consistent deck
        // state.
        var frames = await AuthoredSlideFramesReader.ReadAsync(_document, slideId, cancellationToken);
        var current = await ReadNativeSummaryAsync(cancellationToken);
        RequireCanvasSnapshot(current, slideId, deck.Revision, deck.Selection.ElementIds, cancellationToken);
        // If the frames come from another revision, the result is false rather than an error. A
        // missing element id also gives false.
        if (frames.Revision == deck.Revision)
            available = frames.Elements.SingleOrDefault(element => element.Id == elementId)?.SupportsInlineText ?? false;
        return available;
    }

    private async Task MutateContextAsync(string slideId, SlideContextAction action, CancellationToken cancellationToken)
    {
        var deck = await SelectNativeContextSlideAsync(slideId, cancellationToken);
        var slide = deck.Slides.First(s => s.Id == slideId);
        // MoveUp on the first slide, or MoveDown on the last, falls through to null, so no edit is
        // sent. For example, with 5 slides, MoveDown at index 4 tests 5 < 5, which is false.
        var command = action switch
        {
            SlideContextAction.New => new EditCommand { Op = "slide.add", AfterIndex = slide.Index },
            SlideContextAction.Duplicate => new EditCommand { Op = "slide.duplicate", SlideId = slideId },
            SlideContextAction.ToggleHidden => new EditCommand { Op = "slide.hide", SlideId = slideId, Hidden = !slide.Hidden },
            SlideContextAction.MoveUp when slide.Index > 0 => new EditCommand { Op = "slide.move", SlideId = slideId, To = slide.Index - 1 },
            SlideContextAction.MoveDown when slide.Index + 1 < deck.Slides.Count => new EditCommand { Op = "slide.move", SlideId = slideId, To = slide.Index + 1 },
            SlideContextAction.Delete => new EditCommand { Op = "slide.delete", SlideId = slideId },
            _ => null,
        };
        // Checked again after the awaited selection, so no edit goes out once the call is
        // cancelled or the view model is disposed.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (command is not null) await _document.EditApplyAsync(command, cancellationToken);
    }

    private async Task PrepareCanvasNudgeAsync(string slideId, double dx, double dy, CancellationToken cancellationToken)
    {
        try
        {
            // A draft that failed earlier blocks further nudges.
            if (_canvasNudgeDraft is { Failed: true }) throw CanvasPreparationFailure();
            // Other pending drafts are flushed first, so a new nudge starts from committed
            // document state.
            if (_canvasNudgeDraft is null || HasPendingCanvasText || HasPendingFormatDraft ||
                HasPendingChartDraft || HasPendingEquationDraft || HasPendingTableDraft || HasPendingAppearanceDraft || HasPendingSlideAppearanceDraft || TalkPane.HasPendingWords || _titlePending)
            {
                await FlushCanvasNudgeCoreAsync(cancellationToken);
                await FlushCoreAsync(true);
            }
            var draft = _canvasNudgeDraft;
            if (draft is null)
            {
                var deck = await ReadNudgeSummaryCoreAsync(cancellationToken);
                RequireCurrentSlide(deck, slideId, cancellationToken);
                var ids = deck.Selection.ElementIds.ToArray();
                var primaryId = deck.Selection.PrimaryId;
                var revision = deck.Revision;
                var slideIndex = deck.Selection.SlideIndex;
                // Duplicate selected ids, or a primary id outside the selection, mean the summary
                // cannot be trusted.
                if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length ||
                    primaryId is not null && !ids.Contains(primaryId, StringComparer.Ordinal))
                    throw CanvasPreparationFailure();
                // With nothing selected, the nudge does nothing.
                if (ids.Length == 0) return;
                var movable = await ReadCanvasMovableAsync(slideId, ids, cancellationToken);
                draft = new CanvasNudgeDraft(
                    slideId,
                    slideIndex,
                    revision,
                    ids,
                    primaryId,
                    movable);
                // The summary is read again after the movable read to prove that the deck did not
                // change in between.
                deck = await ReadNudgeSummaryCoreAsync(cancellationToken);
                RequireNudgeSnapshot(deck, draft, cancellationToken);
                // If none of the selected elements can move, the call returns and no draft is
                // stored.
                if (movable.Elements.Count == 0) return;
                if (movable.Bounds is null ||
                    !ValidCanvasFrame(movable.Bounds) ||
                    movable.Ids.Any(string.IsNullOrWhiteSpace))
                    throw CanvasPreparationFailure();
            }
            else
            {
                // A held draft belongs to one slide; a nudge aimed at another slide fails.
                if (draft.SlideId != slideId) throw CanvasPreparationFailure();
                var unchanged = await ReadNudgeSummaryCoreAsync(cancellationToken);
                RequireNudgeSnapshot(unchanged, draft, cancellationToken);
            }
            // Offsets add to the frames already in the draft. For example, X = 100 nudged by dx =
            // 10 becomes 110, and the next nudge adds to 110.
            var frames = draft.Frames.ToDictionary(
                pair => pair.Key,
                pair => pair.Value with { X = pair.Value.X + dx, Y = pair.Value.Y + dy },
                StringComparer.Ordinal);
            // All frames are validated before any of them is stored, so an invalid step leaves the
            // draft's frames as they were.
            if (frames.Values.Any(frame => !ValidCanvasFrame(frame)))
                throw CanvasPreparationFailure();
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            draft.Frames = frames;
            _canvasNudgeDraft = draft;
            ArmCanvasNudgeTimer(cancellationToken);
            NotifyCanvasNudge();
        }
        catch
        {
            // Marks the held draft failed and stops its timer, so the staged move is not committed
            // by the timer.
            if (_canvasNudgeDraft is { } failed)
                failed.Failed = true;
            StopCanvasNudgeTimer();
            throw;
        }
    }
}
