/*
 * Implements the editor's clipboard, filmstrip context actions, canvas selection and navigation,
 * keyboard nudge drafts and slide appearance edits against the native document in `_document`.
 * Each public operation hands its work to RunAsync. Most of them reread the deck summary around
 * every awaited native call and throw a SlidesException when the expected slide, revision or
 * selection has moved, so an edit only reaches the document after its inputs are checked again.
 * ReadNativeSummaryAsync is the shared read path: it copies the native selection into `_summary`,
 * raises `_refreshRequested` when the native revision is ahead, and clears a DisplayList that
 * belongs to another slide. Nudge and appearance drafts stay local until they are flushed or
 * applied, and a generation counter guarded by `_lifetime` ties the nudge idle timer to the draft
 * that armed it.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>Reusable presentation state for one native slide document.</summary>
public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
	// ── Primitive implementations ───────────────────────────────────
	
	/// <summary>Executes a native copy adapter.</summary>
	private Task<bool> CopyVerifiedAsync<T>(string slideId, string? targetId, bool cut,
		Func<IReadOnlyList<string>, CancellationToken, Task<T>> prepare, Func<T, bool> isObjectScope,
		Func<T, CancellationToken, Task<bool>> publish, CancellationToken cancellationToken)
	{
		// Copies or cuts the current element selection. It selects `targetId` when given, hands
		// the selected ids to `prepare`, checks that `isObjectScope` accepts the fragment and that
		// the selection and primary id did not change meanwhile, and only then calls `publish`. A
		// cut removes the elements only after publishing succeeds.
		return RunAsync(async () =>
		{
			var summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(summary, slideId, cancellationToken);
			// When a target is named but not selected, the code issues a select for that id and
			// reads the summary again. If the target is still not in the selection, it throws
			// ClipboardInvalid instead of copying something else.
			if (targetId is not null && !summary.Selection.ElementIds.Contains(targetId, StringComparer.Ordinal))
			{
				await _document.EditApplyAsync(new EditCommand { Op = "element.select", Ids = [targetId] }, cancellationToken).ConfigureAwait(true);
				summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
				RequireCurrentSlide(summary, slideId, cancellationToken);
				if (!summary.Selection.ElementIds.Contains(targetId, StringComparer.Ordinal))
					throw ClipboardPreparationFailure();
			}
			var copiedIds = summary.Selection.ElementIds.ToArray();
			var copiedPrimary = summary.Selection.PrimaryId;
			// With nothing selected, the method returns before `prepare` runs, so nothing is
			// published and nothing is cut.
			if (copiedIds.Length == 0)
				return;
			T fragment;
			// If `prepare` fails, the code rereads the summary to pick up any native change. If
			// that read fails with one of the listed exception types, it sets `_refreshRequested`
			// instead. Either way the original exception is rethrown, although an unlisted
			// exception from the reread replaces it.
			try { fragment = await prepare(copiedIds, cancellationToken).ConfigureAwait(true); }
			catch
			{
				try { await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true); }
				catch (Exception refreshFailure) when (refreshFailure is SlidesException or IOException or UnauthorizedAccessException or JsonException or OperationCanceledException or ObjectDisposedException)
				{ _refreshRequested = true; }
				throw;
			}
			var completion = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(completion, slideId, cancellationToken);
			// The check uses sets, so order is ignored. For example, copying {a,b} with primary a
			// fails here if the selection became {a} while `prepare` was awaited.
			if (!isObjectScope(fragment) || !SameSelection(copiedIds, completion.Selection.ElementIds) || copiedPrimary != completion.Selection.PrimaryId)
				throw ClipboardPreparationFailure();
			// A false from `publish` becomes FileNotWritable, and a cut stops here without
			// deleting anything.
			if (!await publish(fragment, cancellationToken).ConfigureAwait(true))
				throw new SlidesException(SlidesErrorCode.FileNotWritable, ClipboardUnavailableError);
			if (!cut)
				return;
			// The selection is checked again after `publish` was awaited. The delete command names
			// no ids, so this check is what binds it to the elements that were copied.
			var verification = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(verification, slideId, cancellationToken);
			if (!SameSelection(copiedIds, verification.Selection.ElementIds) || copiedPrimary != verification.Selection.PrimaryId)
				throw ClipboardPreparationFailure();
			await _document.EditApplyAsync(new EditCommand { Op = "element.delete" }, cancellationToken).ConfigureAwait(true);
		}, true, true, true, true, false, cancellationToken);
	}
	
	/// <summary>Publishes an outer slide clipboard fragment.</summary>
	public Task<bool> CopySlideAsync(string slideId,
		Func<ClipCopyResult, CancellationToken, Task<bool>> publish, CancellationToken cancellationToken = default)
	{
		// Selects the slide natively, copies it, and confirms it is still the current slide. The
		// format check comes after that, so a fragment whose format is not "slide.v1" is never
		// published.
		return RunAsync(async () =>
		{
			await SelectNativeContextSlideAsync(slideId, cancellationToken).ConfigureAwait(true);
			var fragment = await _document.ClipCopyAsync(new ClipCopyRequest { SlideIds = [slideId] }, cancellationToken).ConfigureAwait(true);
			var completion = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(completion, slideId, cancellationToken);
			if (fragment.Format != "slide.v1")
				throw ClipboardPreparationFailure();
			if (!await publish(fragment, cancellationToken).ConfigureAwait(true))
				throw new SlidesException(SlidesErrorCode.FileNotWritable, ClipboardUnavailableError);
		}, true, true, true, true, false, cancellationToken);
	}
	
	/// <summary>Reads and applies explicit clipboard text.</summary>
	public Task<bool> PasteNativeAsync(string slideId, bool slideScope,
		Func<CancellationToken, Task<string?>> read, CancellationToken cancellationToken = default)
	{
		// Slide-scope paste first makes `slideId` the selected slide. Element-scope paste only
		// requires that it is already current.
		return RunAsync(async () =>
		{
			DeckSummary summary;
			if (slideScope)
				await SelectNativeContextSlideAsync(slideId, cancellationToken).ConfigureAwait(true);
			else
			{
				summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
				RequireCurrentSlide(summary, slideId, cancellationToken);
			}
			var payload = await read(cancellationToken).ConfigureAwait(true);
			// A null read from the clipboard callback ends the operation without any native edit.
			if (payload is null)
				return;
			// The summary is reread because `read` was awaited. For slide scope, AfterIndex then
			// uses the fresh selected index, so the pasted slide lands after the context slide.
			// For element scope it is null.
			summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(summary, slideId, cancellationToken);
			await _document.ClipPasteAsync(new ClipPasteRequest
			{
				Format = slideScope ? "slide.v1" : "elements.v1",
				Payload = payload,
				AfterIndex = slideScope ? summary.Selection.SlideIndex : null
			}, cancellationToken).ConfigureAwait(true);
		}, true, true, true, true, false, cancellationToken);
	}
	
	// ── Filmstrip slide context menu ────────────────────────────────
	
	/// <summary>Applies one filmstrip context action.</summary>
	public Task<bool> ApplySlideContextAsync(string slideId,
		SlideContextAction action, CancellationToken cancellationToken = default)
	{
		return RunAsync(async () =>
		{
			// Every action begins by making `slideId` the selected slide, so the index-based
			// commands below act on that slide.
			var summary = await SelectNativeContextSlideAsync(slideId, cancellationToken).ConfigureAwait(true);
			switch (action)
			{
				case SlideContextAction.NewAfter:
					// The new slide takes the Kind of the context slide and goes directly after
					// it.
					await _document.EditApplyAsync(new EditCommand { Op = "slide.insert",
						Kind = summary.Slides[summary.Selection.SlideIndex].Kind,
						AfterIndex = summary.Selection.SlideIndex }, cancellationToken).ConfigureAwait(true);
					break;
				case SlideContextAction.Duplicate:
					// Duplication copies the slide through the native clipboard call and pastes
					// the payload right after it. The fragment never passes through an external
					// publish callback.
					await _document.ClipPasteAsync(new ClipPasteRequest
					{
						Format = "slide.v1",
						Payload = (await _document.ClipCopyAsync(new ClipCopyRequest { SlideIds = [slideId] }, cancellationToken).ConfigureAwait(true)).Payload,
						AfterIndex = summary.Selection.SlideIndex
					}, cancellationToken).ConfigureAwait(true);
					break;
				case SlideContextAction.Up:
				case SlideContextAction.Down:
					// The target index is clamped to the deck. For example, Up on index 0 gives
					// Clamp(-1, 0, n-1) = 0, and the move command is still sent.
					await _document.EditApplyAsync(new EditCommand
					{
						Op = "slide.move",
						SlideId = slideId,
						To = Math.Clamp(summary.Selection.SlideIndex + (action == SlideContextAction.Up ? -1 : 1), 0, summary.Slides.Count - 1)
					}, cancellationToken).ConfigureAwait(true);
					break;
				case SlideContextAction.ToggleHidden:
					// Hidden state is toggled through MutateContextAsync, which receives the
					// action.
					await MutateContextAsync(slideId, action, cancellationToken).ConfigureAwait(true);
					break;
				// Any other action deletes the selected slide, which
				// SelectNativeContextSlideAsync has just made the context slide.
				default:
					await _document.EditApplyAsync(new EditCommand { Op = "slide.delete" }, cancellationToken).ConfigureAwait(true);
					break;
			}
		}, true, true, false, true, false, cancellationToken);
	}
	
	/// <summary>Runs a native-owned deserialised filmstrip batch.</summary>
	public Task<bool> RunSlideBatchAsync(Func<Task> action, CancellationToken cancellationToken = default)
	{
		// The caller's batch runs under RunAsync with the same flag set as the clipboard
		// operations.
		return RunAsync(action, true, true, true, true, false, cancellationToken);
	}
	
	// ── Canvas transaction methods ──────────────────────────────────
	
	/// <summary>Selects a marquee rectangle.</summary>
	public Task<bool> SelectMarqueeAsync(string slideId, RectValue rectangle, bool extending,
		CancellationToken cancellationToken = default)
	{
		// Marquee selection first requires that a second summary read and the authored frames both
		// match the revision and selection seen at the start. It then adds each intersecting
		// editable element with one extending select, checking before each step that the native
		// selection still equals what has been accumulated so far.
		return RunAsync(async () =>
		{
			var summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			var requested = summary;
			RequireCurrentSlide(requested, slideId, cancellationToken);
			var authored = await AuthoredSlideFramesReader.ReadAsync(_document, slideId, cancellationToken).ConfigureAwait(true);
			summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			// The summary is checked against the revision and element ids read before the authored
			// frames were fetched, so an edit made during that fetch aborts the marquee.
			RequireCanvasSnapshot(summary, slideId, requested.Revision, requested.Selection.ElementIds, cancellationToken);
			if (authored.Revision != requested.Revision)
				throw CanvasPreparationFailure();
			var accumulated = requested.Selection;
			EditResult result;
			if (!extending)
			{
				// A non-extending marquee starts by selecting an empty id list. The returned
				// selection becomes the base to accumulate onto.
				result = await _document.EditApplyAsync(new EditCommand{ Op = "element.select", Ids = [] }, cancellationToken).ConfigureAwait(true);
				accumulated = result.Selection;
			}
			foreach (var authoritativeTarget in authored.Elements.Where(candidate => candidate.Editable))
			{
				// Elements already in the accumulated selection are skipped, so an extending
				// marquee does not reselect them.
				if (!Intersects(rectangle, authoritativeTarget.Frame) ||
					accumulated.ElementIds.Contains(authoritativeTarget.Id, StringComparer.Ordinal))
					continue;
				summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
				var current = summary;
				RequireCanvasSnapshot(current, slideId, authored.Revision, accumulated.ElementIds, cancellationToken);
				// Any drift between the native selection and the accumulated one stops the loop
				// before the next element is added.
				if (!SameSelection(accumulated.ElementIds, current.Selection.ElementIds))
					throw ClipboardPreparationFailure();
				result = await _document.EditApplyAsync(new EditCommand { Op = "element.select",
					Ids = [authoritativeTarget.Id], Extending = true }, cancellationToken).ConfigureAwait(true);
				accumulated = result.Selection;
			}
			// The final read pushes the finished selection into `_summary` and the property
			// notifications.
			await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
		}, true, true, true, true, false, cancellationToken);
	}
	
	/// <summary>Selects or moves to the neighbouring slide on the canvas transaction boundary.</summary>
	public Task<bool> NavigateCanvasAsync(string slideId, int delta, bool move,
		CancellationToken cancellationToken = default)
	{
		return RunAsync(async () =>
		{
			// The target index is clamped. For example, with 5 slides, current index 4 and delta
			// +1, the target stays 4 and the method returns without any native call.
			var summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(summary, slideId, cancellationToken);
			var current = summary.Selection.SlideIndex;
			var target = Math.Clamp(current + delta, 0, summary.Slides.Count - 1);
			if (target == current)
				return;
			// When `move` is set, the context slide is moved to the target index. Otherwise only
			// the selection goes to that index.
			await _document.EditApplyAsync(move
				? new EditCommand { Op = "slide.move", SlideId = slideId, To = target }
				: new EditCommand { Op = "slide.select", Index = target }, cancellationToken).ConfigureAwait(true);
		}, true, true, true, true, false, cancellationToken);
	}
	
	/// <summary>Applies one window-owned slide-context edit on the canvas transaction boundary.</summary>
	public Task<bool> ApplyCanvasEditAsync(string slideId, EditCommand command,
		CancellationToken cancellationToken = default)
	{
		// Deleting a slide that is part of a multi-slide pick is handed to the filmstrip, which
		// deletes every picked slide. Any other command is applied after the current-slide check.
		if (command.Op == "slide.delete" && Filmstrip.Selection.HasMultiple &&
			Filmstrip.Selection.IsPicked(slideId))
			return Filmstrip.DeletePickedAsync(cancellationToken);
		return RunAsync(async () =>
		{
			var summary = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
			RequireCurrentSlide(summary, slideId, cancellationToken);
			await _document.EditApplyAsync(command, cancellationToken).ConfigureAwait(true);
		}, true, true, true, true, false, cancellationToken);
	}

	// ── Shared context helpers ──────────────────────────────────────
	
	private async Task<DeckSummary> SelectNativeContextSlideAsync(string slideId, CancellationToken cancellationToken)
	{
		// Resolves the id to an index from a fresh read, throwing RangeInvalid for an unknown id.
		// It selects that index and confirms from a second read that the id is now current,
		// returning that second summary.
		var roundTrip = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
		var slide = roundTrip.Slides.FirstOrDefault(summary => summary.Id == slideId)
			?? throw new SlidesException(SlidesErrorCode.RangeInvalid, "There is no such slide.");
		await _document.EditApplyAsync(new EditCommand { Op = "slide.select", Index = slide.Index }, cancellationToken).ConfigureAwait(true);
		var selected = await ReadNativeSummaryAsync(cancellationToken).ConfigureAwait(true);
		RequireCurrentSlide(selected, slideId, cancellationToken);
		return selected;
	}
	
	/// <summary>
	/// Cancellation and disposal are checked before and after the native call because either can
	/// change while it is awaited.
	/// </summary>
	private async Task<DeckSummary> ReadNativeSummaryAsync(CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		var summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		// Records a pending refresh when the native revision is past the last completed snapshot.
		// This method never clears the flag.
		_refreshRequested |= summary.Revision > _completedSnapshotRevision;
		// Only the selection is copied into `_summary`, so its slide list and revision stay those
		// of the last loaded snapshot.
		_summary = _summary with { Selection = summary.Selection };
		var displayed = DisplayList;
		// A display list built for another slide is dropped once the native selection has moved
		// off that slide.
		if (displayed is not null && displayed.SlideId != CurrentSlideId(summary))
			DisplayList = null;
		OnPropertyChanged(nameof(Summary));
		OnPropertyChanged(nameof(SelectedElementIds));
		return summary;
	}
	
	private void RequireCurrentSlide(DeckSummary summary, string slideId, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		// The current slide is found by matching the selected index. A mismatch, or no slide at
		// that index, fails with SelectionChanged.
		if (CurrentSlideId(summary) != slideId)
			throw new SlidesException(SlidesErrorCode.SelectionChanged, "There is no such slide.");
	}
	
	/// <summary>
	/// Returns null when no slide has the selected index, for example in an empty deck.
	/// </summary>
	private static string? CurrentSlideId(DeckSummary summary)
		=> summary.Slides.FirstOrDefault(slide => slide.Index == summary.Selection.SlideIndex)?.Id;
	
	/// <summary>
	/// Ordinal set equality ignores order and repeats, so ["a","b","a"] equals ["b","a"].
	/// </summary>
	private static bool SameSelection(IEnumerable<string> expected, IEnumerable<string> actual)
		=> expected.ToHashSet(StringComparer.Ordinal).SetEquals(actual);
	
	private static SlidesException ClipboardPreparationFailure()
		=> new(SlidesErrorCode.ClipboardInvalid, ClipboardPreparationError);
	
	/// <summary>
	/// Uses strict overlap, so frames that only touch the rectangle do not count. For example, a
	/// rectangle at X=0 with W=10 misses a frame at X=10, because 10 &lt; 0+10 is false. A marquee
	/// with zero width or height selects nothing.
	/// </summary>
	private static bool Intersects(RectValue rectangle, RectValue frame)
		=> rectangle.Width > 0d && rectangle.Height > 0d && frame.Width >= 0d && frame.Height >= 0d &&
			rectangle.X < frame.X + frame.Width && frame.X < rectangle.X + rectangle.Width &&
			rectangle.Y < frame.Y + frame.Height && frame.Y < rectangle.Y + rectangle.Height;
	
	// ── Canvas nudge drafts ─────────────────────────────────────────
	
	/// <summary>True when a local nudge has not yet converged.</summary>
	public bool HasPendingCanvasNudge
		=> _canvasNudgeDraft is not null;
	/// <summary>Slide identifier for the active nudge draft.</summary>
	public string? CanvasNudgeSlideId
		=> _canvasNudgeDraft?.SlideId;
	/// <summary>Displayed frames for the active nudge draft.</summary>
	public IReadOnlyDictionary<string, RectValue> CanvasNudgeFrames
		=> CopyNudgeFrames(_canvasNudgeDraft?.Frames);
	/// <summary>Original frames for the same-slide snapshot.</summary>
	public IReadOnlyDictionary<string, RectValue> CanvasNudgeOriginalFrames
		=> CopyNudgeFrames(_canvasNudgeDraft?.OriginalFrames);

	/// <summary>Stages one virtual nudge without native writeback.</summary>
	public Task<bool> StageCanvasNudgeAsync(string slideId, double dx, double dy,
		CancellationToken cancellationToken = default)
	{
		// Non-finite offsets or a blank slide id return false at once, without running anything.
		if (!double.IsFinite(dx) || !double.IsFinite(dy) || string.IsNullOrWhiteSpace(slideId))
			return Task.FromResult(false);
		// The draft is prepared by the one nudge path the editor keeps (PrepareCanvasNudgeAsync);
		// it accumulates the offsets and arms the idle timer that writes them.
		return RunAsync(() => PrepareCanvasNudgeAsync(slideId, dx, dy, cancellationToken),
			false, true, false, false, false, cancellationToken);
	}

	/// <summary>Forces pending-edit convergence and writeback-first durable closure.</summary>
	public Task<bool> FinishCanvasNudgeAsync(CancellationToken cancellationToken = default)
	{
		// Flushes any pending nudge now instead of waiting for the idle timer.
		return RunAsync(() => FlushCanvasNudgeCoreAsync(cancellationToken), false, true, true, false, false,
			cancellationToken);
	}
	/// <summary>Cancels an unwritten nudge without native work or projection reload.</summary>
	public Task<bool> CancelCanvasNudgeAsync(CancellationToken cancellationToken = default)
	{
		return RunAsync(() =>
		{
			// Stopping the timer first advances the generation, so a timer callback already queued
			// finds a stale generation and does nothing.
			StopCanvasNudgeTimer();
			// Notifications and the `_recoveryError` reset only happen when a draft actually
			// existed.
			if (_canvasNudgeDraft is not null)
			{
				_canvasNudgeDraft = null;
				_recoveryError = null;
				NotifyCanvasNudge();
			}
			return Task.CompletedTask;
		}, false, true, false, false, false, cancellationToken);
	}
	
	/// <summary>
	/// Writes the draft's frames only when the native state is exactly the one the draft was built
	/// on: same revision, slide, primary id and selection, and movable frames equal to
	/// OriginalFrames, checked again just before writing. On any failure the draft stays in place
	/// and is marked Failed.
	/// </summary>
	private async Task FlushCanvasNudgeCoreAsync(CancellationToken cancellationToken = default)
	{
		StopCanvasNudgeTimer();
		var draft = _canvasNudgeDraft;
		if (draft is null)
			return;
		try
		{
			var preflight = await ReadNudgeSummaryCoreAsync(cancellationToken).ConfigureAwait(true);
			RequireNudgeSnapshot(preflight, draft, cancellationToken);
			var current = await ReadCanvasMovableAsync(draft.SlideId, draft.SelectedIds,
				cancellationToken).ConfigureAwait(true);
			// Key sets must match and each current frame must equal its original. An element moved
			// natively since staging therefore aborts the flush.
			if (!SameSelection(draft.OriginalFrames.Keys, current.Ids) ||
				current.Elements.Any(element => !draft.OriginalFrames.TryGetValue(element.Id, out var frame) || frame != element.Frame))
				throw CanvasPreparationFailure();
			var publication = await ReadNudgeSummaryCoreAsync(cancellationToken).ConfigureAwait(true);
			RequireNudgeSnapshot(publication, draft, cancellationToken);
			// Nothing is sent when every frame equals its original. For example, nudges of +5 and
			// then -5 cancel out, yet the draft is still cleared.
			if (draft.Frames.Any(pair => pair.Value != draft.OriginalFrames[pair.Key]))
			{
				// Each frame is copied into a new ordinal dictionary for the command, so the
				// draft's own dictionary is not what is sent.
				var wire = draft.Frames.ToDictionary(pair => pair.Key, pair => pair.Value with { },
					StringComparer.Ordinal);
				await _document.EditApplyAsync(new EditCommand { Op = "element.set_frames", Frames = wire },
					cancellationToken).ConfigureAwait(true);
				// The write advances the native revision, so a snapshot reload is requested.
				_refreshRequested = true;
			}
			_canvasNudgeDraft = null;
			_recoveryError = null;
			NotifyCanvasNudge();
		}
		catch
		{
			draft.Failed = true;
			throw;
		}
	}
	
	// ── Snapshot, refresh, edit, and closure primitives ─────────────
	
	private async Task<DeckSummary> ReadNudgeSummaryCoreAsync(CancellationToken cancellationToken)
	{
		// Unlike ReadNativeSummaryAsync, this read leaves `_summary` and the notifications alone.
		// It rejects a summary older than the document's own revision.
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		var summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (_document.Revision > summary.Revision)
			throw CanvasPreparationFailure();
		return summary;
	}
	
	private void RequireNudgeSnapshot(DeckSummary summary, CanvasNudgeDraft draft,
		CancellationToken cancellationToken)
	{
		RequireCurrentSlide(summary, draft.SlideId, cancellationToken);
		// Any revision change since the draft was staged counts as a conflicting edit and fails
		// the flush.
		if (summary.Revision != draft.Revision || summary.Selection.SlideIndex != draft.SlideIndex ||
			summary.Selection.PrimaryId != draft.PrimaryId ||
			!SameSelection(draft.SelectedIds, summary.Selection.ElementIds))
			throw CanvasPreparationFailure();
	}
	
	/// <summary>
	/// Arms a one-shot timer that fires one second after the last arm. StopCanvasNudgeTimer
	/// re-enters the same lock and bumps the generation, and the timer captures the value after
	/// that bump.
	/// </summary>
	private void ArmCanvasNudgeTimer(CancellationToken cancellationToken)
	{
		long generation;
		lock (_lifetime)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			StopCanvasNudgeTimer();
			generation = _canvasNudgeGeneration;
			_canvasNudgeTimer = CanvasNudgeTimeProvider.CreateTimer(_ =>
			{
				// The timer callback runs off the UI thread. It checks disposal under the lock
				// before dispatching, then checks disposal, generation and draft again on the
				// dispatched side.
				lock (_lifetime) { if (_disposed) return; }
				_shell.Dispatch(() =>
				{
					if (!_disposed && generation == _canvasNudgeGeneration && _canvasNudgeDraft is not null)
						_ = FinishCanvasNudgeAfterIdleAsync(generation, cancellationToken);
				});
			}, null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
		}
	}

	/// <summary>
	/// The generation is checked again inside RunAsync because the operation may run later. After a
	/// flush, the snapshot is reloaded unless the editor or document is disposed.
	/// </summary>
	private Task<bool> FinishCanvasNudgeAfterIdleAsync(long generation,
		CancellationToken cancellationToken)
	{
		return RunAsync(async () =>
		{
			if (generation != _canvasNudgeGeneration || _canvasNudgeDraft is null)
				return;
				await FlushCanvasNudgeCoreAsync(cancellationToken).ConfigureAwait(true);
				if (!_disposed && !_document.IsDisposed)
					await LoadSnapshotAsync().ConfigureAwait(true);
		}, false, true, false, false, false, cancellationToken);
	}
	
	private void StopCanvasNudgeTimer()
	{
		lock (_lifetime)
		{
			// Advancing the generation invalidates a callback even if it has already been
			// dispatched.
			_canvasNudgeGeneration++;
			_canvasNudgeTimer?.Dispose();
			_canvasNudgeTimer = null;
		}
	}
	
	private void NotifyCanvasNudge()
	{
		OnPropertyChanged(nameof(HasPendingCanvasNudge));
		OnPropertyChanged(nameof(CanvasNudgeSlideId));
		OnPropertyChanged(nameof(CanvasNudgeFrames));
		OnPropertyChanged(nameof(CanvasNudgeOriginalFrames));
		OnPropertyChanged(nameof(StorageStatus));
	}

	/// <summary>
	/// Returns fresh copies, with an empty dictionary for null, so callers cannot change the draft
	/// through these properties.
	/// </summary>
	private static ReadOnlyDictionary<string, RectValue> CopyNudgeFrames(
		Dictionary<string, RectValue>? frames)
		=> new((frames ?? new Dictionary<string, RectValue>(StringComparer.Ordinal))
			.ToDictionary(pair => pair.Key, pair => pair.Value with { }, StringComparer.Ordinal));
	
	// ── Slide appearance ────────────────────────────────────────────
	
	/// <summary>Whether an exact slide-appearance draft is still unwritten.</summary>
	public bool HasPendingSlideAppearanceDraft
		=> _slideAppearanceDraft is not null;

	/// <summary>Exact unwritten slide-appearance draft.</summary>
	public SlidesSlideAppearanceDraft? PendingSlideAppearanceDraft
		=> _slideAppearanceDraft;

	/// <summary>Whether appearance writeback is in its indeterminate success/failure window.</summary>
	public bool IsSlideAppearanceWritePending
		=> _slideAppearanceWritePending;

	/// <summary>Reads an exact typed appearance owner.</summary>
	/// <param name="cancellationToken">Operation cancellation.</param>
	public async Task<SlidesSlideAppearanceSnapshot?> ReadSlideAppearanceSnapshotAsync(
		CancellationToken cancellationToken = default)
	{
		// The snapshot escapes the lambda through `result` and is returned only when RunAsync
		// reports true.
		SlidesSlideAppearanceSnapshot? result = null;
		return await RunAsync(async () =>
		{
			var summary = _summary;
			// With no loaded summary, a full native summary is read and stored, not just its
			// selection.
			if (summary is null)
			{
				cancellationToken.ThrowIfCancellationRequested();
				ObjectDisposedException.ThrowIf(_disposed, this);
				summary = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
				cancellationToken.ThrowIfCancellationRequested();
				ObjectDisposedException.ThrowIf(_disposed, this);
				_refreshRequested |= summary.Revision > _completedSnapshotRevision;
				_summary = summary;
			}
			result = await ReadSlideAppearanceCoreAsync(cancellationToken);
		}, false, true, false, false, false, cancellationToken) ? result : null;
	}

	/// <summary>Applies validated appearance text through the native recovery boundary.</summary>
	/// <param name="snapshot">Owner-bound complete setting state.</param>
	/// <param name="property">Replaced logical field.</param>
	/// <param name="value">Raw editable field value.</param>
	/// <param name="cancellationToken">Operation cancellation.</param>
	public Task<bool> ApplySlideAppearanceAsync(SlidesSlideAppearanceSnapshot snapshot,
		SlidesSlideAppearanceProperty property, string value, CancellationToken cancellationToken = default)
	{
		// Null arguments throw right away, before RunAsync is entered.
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(value);
		return RunAsync(() => ApplySlideAppearanceCoreAsync(snapshot, property, value, cancellationToken),
			true, true, true, true, false, cancellationToken);
	}

	private async Task ApplySlideAppearanceCoreAsync(SlidesSlideAppearanceSnapshot snapshot,
		SlidesSlideAppearanceProperty property, string value, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		// A snapshot made by another editor instance is rejected.
		if (!ReferenceEquals(snapshot.Owner, this))
			throw SlideAppearanceFailure("These slide settings belong to another editor.");
		var preflight = await _document.DeckSummaryAsync(cancellationToken).ConfigureAwait(true);
		cancellationToken.ThrowIfCancellationRequested();
		ObjectDisposedException.ThrowIf(_disposed, this);
		// The edit is refused when the document has advanced past this summary, or when the
		// snapshot's source no longer matches it.
		if (_document.Revision > preflight.Revision || !snapshot.Source.Matches(preflight))
			throw SlideAppearanceFailure("The slide or selection changed. Reopen the slide settings.");
		var command = BuildSlideAppearanceMutation(snapshot, property, value);
		// A null mutation means no native edit is sent.
		if (command is not null)
			await _document.EditApplyAsync(command, cancellationToken).ConfigureAwait(true);
	}

	/// <summary>Stages one exact UI draft without native/document work.</summary>
	/// <param name="snapshot">Owner-bound complete setting state.</param>
	/// <param name="property">Replaced logical field.</param>
	/// <param name="value">Raw editable field value.</param>
	public bool StageSlideAppearanceDraft(SlidesSlideAppearanceSnapshot snapshot,
		SlidesSlideAppearanceProperty property, string value)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(value);
		// Returns false for a disposed editor, a write in flight, a foreign snapshot or an
		// undefined property value.
		if (_disposed || _slideAppearanceWritePending || !ReferenceEquals(snapshot.Owner, this) ||
			!Enum.IsDefined(property))
			return false;
		// Other pending editor edits block a new appearance draft unless one is already open.
		if (HasPendingEditorEdits && !HasPendingSlideAppearanceDraft)
			return false;
		// Only one snapshot and property can be drafted at a time. A draft for a different field
		// is refused, not replaced.
		if (_slideAppearanceDraft is { } existing &&
			(!ReferenceEquals(existing.Snapshot, snapshot) || existing.Property != property))
			return false;

		var valid = true;
		// A mutation that builds to null clears the draft. A SlidesException leaves `valid` true,
		// so the raw text is still staged.
		try { valid = BuildSlideAppearanceMutation(snapshot, property, value) is not null; }
		catch (SlidesException) { }
		_slideAppearanceDraft = valid ? new(snapshot, property, value) : null;
		NotifySlideAppearanceDraft();
		return true;
	}
}
