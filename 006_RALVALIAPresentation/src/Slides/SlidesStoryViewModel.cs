/*
 * Presents the talk's sentences and their anchor and effect chips as a Story projection read from
 * the document's "live.story" call, and sends edits and previews back through named document
 * calls. Every edit passes through MutateAsync or SelectChipAsync. Each one runs inside the
 * supplied transaction callback, first confirms that the revision it was based on is still
 * current, and then reloads the projection. Preview scrubbing bypasses the transaction and uses a
 * single-slot queue with a generation counter, so only the newest scrub publishes a result. A
 * revision change, or disposal, invalidates any queued or in-flight preview.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// Story view for the dedicated slide-show workspace. Phrase cues ride the classic editor's
/// edit transaction; preview scrubbing does not reach it.
/// </summary>
public sealed class SlidesStoryViewModel : ObservableObject, IDisposable
{
    private readonly ISlidesDocument _document;
    /// <summary>
    /// Runs the given work as one edit step and reports whether it ran. Callers combine its result
    /// with their own flags, because the work may return early without writing anything.
    /// </summary>
    private readonly Func<Func<Task>, CancellationToken, Task<bool>> _transaction;
    private readonly Func<bool> _editorBusy;
    private readonly Action _showClassic;
    /// <summary>
    /// _disposed is checked again after each await, so work that finishes after Dispose publishes
    /// nothing.
    /// </summary>
    private bool _available, _open, _disposed;
    /// <summary>
    /// Starts empty, with revision zero and no sentences, until the first successful refresh
    /// replaces it.
    /// </summary>
    private LiveStoryProjection _snapshot = new();
    private string? _selectedChipId;
    private PhraseSelection? _phrase;
    private string _notice = "";
    private int _previewPosition;
    private string? _previewSlideId;
    /// <summary>
    /// Fractional word position used by AdvancePreviewAsync. It can sit between whole words, while
    /// _previewPosition always holds the integer word last published.
    /// </summary>
    private double _previewWords;
    private double _readingWordsPerMinute = 150;
    private string _previewStatus = "Choose Preview to follow the talk.";
    private DisplayList? _previewDisplayList;
    private LivePresentationSnapshot? _previewLiveSnapshot;
    private bool _previewReduceMotion;
    private bool _previewBusy;
    /// <summary>
    /// Incremented by each new scrub and by invalidation. A request whose Generation no longer
    /// matches is treated as superseded.
    /// </summary>
    private long _previewGeneration;
    /// <summary>
    /// Holds at most one queued scrub. A newer request completes the older one with false instead
    /// of queuing behind it.
    /// </summary>
    private PendingPreview? _pendingPreview;

    public SlidesStoryViewModel(
        ISlidesDocument document,
        Func<Func<Task>, CancellationToken, Task<bool>> transaction,
        Func<bool> editorBusy,
        Action showClassic)
    {
        _document = document;
        _transaction = transaction;
        _editorBusy = editorBusy;
        _showClassic = showClassic;
    }

    public IReadOnlyList<LiveStorySentence> Sentences => _snapshot.Sentences;
    public bool IsAvailable => _available;
    /// <summary>
    /// Editing is also blocked while a preview drain is running, so a preview call and an edit
    /// transaction never overlap from this view model.
    /// </summary>
    public bool CanEdit => _available && !_disposed && !_editorBusy() && !_previewBusy;
    public bool IsEmpty => Sentences.Count == 0;
    public bool IsOpen { get => _open; set => SetProperty(ref _open, value); }
    public bool LiveEnabled => _snapshot.Settings.Enabled;
    public bool FocusEnabled => _snapshot.Settings.FocusEnabled;
    public string Notice { get => _notice; private set => SetProperty(ref _notice, value); }
    public string? SelectedChipId
    {
        get => _selectedChipId;
        set
        {
            if (SetProperty(ref _selectedChipId, value))
                OnPropertyChanged(nameof(CanAddEffect));
        }
    }
    /// <summary>
    /// An effect can be added only when the selected chip sits on the same slide as the selected
    /// phrase, because the request combines the chip's element with the phrase's offsets.
    /// </summary>
    public bool CanAddEffect => CanEdit && _phrase is not null &&
        FindChip(SelectedChipId) is var (sentence, _) && sentence.SlideId == _phrase.SlideId;
    public int PreviewPosition => _previewPosition;
    /// <summary>
    /// Preview positions are global word indexes across all slides. For example, slides with 10 and
    /// 5 words give a maximum of 14. With no slides the maximum is 0.
    /// </summary>
    public int PreviewMaximum => Math.Max(0, PreviewSlides().Sum(s => s.Count) - 1);
    public string PreviewStatus { get => _previewStatus; private set => SetProperty(ref _previewStatus, value); }
    public DisplayList? PreviewDisplayList { get => _previewDisplayList; private set => SetProperty(ref _previewDisplayList, value); }
    public LivePresentationSnapshot? PreviewLiveSnapshot { get => _previewLiveSnapshot; private set => SetProperty(ref _previewLiveSnapshot, value); }
    public bool PreviewReduceMotion { get => _previewReduceMotion; private set => SetProperty(ref _previewReduceMotion, value); }
    public bool ReduceMotion { get; set; }
    public Func<string, string, CancellationToken, Task<DisplayList>>? RenderPreview { get; set; }
    /// <summary>Switches to the live editor surface when Story needs it for a selected target.</summary>
    public Func<CancellationToken, Task<bool>>? PrepareSurfaceAsync { get; set; }
    public CancellationToken SurfaceCancellationToken { get; set; }
    public double ReadingWordsPerMinute
    {
        get => _readingWordsPerMinute;
        set
        {
            // NaN and infinite values are ignored, so the previous rate is kept. Finite values are
            // clamped to 40–400, so 1000 becomes 400.
            if (double.IsFinite(value))
                SetProperty(ref _readingWordsPerMinute, Math.Clamp(value, 40, 400));
        }
    }
    /// <summary>
    /// The region is a fraction of the visual, from 0 to 1 on each axis. It defaults to the whole
    /// visual, and ValidateEffectOptions enforces these bounds.
    /// </summary>
    public RectValue EffectRegion { get; set; } = new() { Width = 1, Height = 1 };
    public string EffectCalloutStyle { get; set; } = "circle";
    public double EffectZoomScale { get; set; } = 1.5;
    public double EffectFromValue { get; set; }
    public double EffectToValue { get; set; } = 100;
    public int EffectChartIndex { get; set; }

    public async Task RefreshSnapshotAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return;
        try
        {
            // The projection is requested with an empty JSON object and deserialized through the
            // source-generated context. A null result becomes a JsonException rather than leaving
            // an empty snapshot.
            var response = await _document.CallAsync("live.story", "{}", cancellationToken);
            var snapshot = JsonSerializer.Deserialize(response, LiveStoryJsonContext.Default.LiveStoryProjection)
                ?? throw new JsonException("The Story view could not be read.");
            if (_disposed) return;
            // A new revision makes the phrase offsets and any preview stale. The phrase is dropped
            // and pending previews are cancelled before the new snapshot is stored.
            if (snapshot.Revision != _snapshot.Revision)
            {
                _phrase = null;
                InvalidatePreviewRequests();
                PreviewDisplayList = null;
                PreviewLiveSnapshot = null;
            }
            _snapshot = snapshot;
            _available = true;
        }
        catch (SlidesException exception) when (exception.Code is SlidesErrorCode.Unsupported or SlidesErrorCode.InvalidInput)
        {
            _available = false;
            _snapshot = new();
            _phrase = null;
            Notice = "Story is unavailable with this version of the presentation engine.";
        }
        // Change notifications are raised on both the success and the unavailable path, because
        // the derived properties all read the replaced snapshot.
        OnPropertyChanged(nameof(Sentences));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(LiveEnabled));
        OnPropertyChanged(nameof(FocusEnabled));
        OnPropertyChanged(nameof(PreviewMaximum));
        RefreshCommands();
    }

    public async Task<bool> ReanchorAsync(string chipId, string sentenceId, CancellationToken cancellationToken = default)
    {
        // The chip is looked up in the current snapshot. An unknown id, or any reason CanEdit is
        // false, returns false without a notice.
        if (!CanEdit || FindChip(chipId) is not var (chipSentence, chip))
            return false;
        var sentence = Sentences.FirstOrDefault(s => s.Id == sentenceId);
        // A sentence with no tokens (EndToken not greater than StartToken) cannot carry an anchor.
        if (sentence is null || sentence.EndToken <= sentence.StartToken) return false;
        if (chipSentence.SlideId != sentence.SlideId)
        {
            Notice = "Choose a sentence on the same slide to move this anchor.";
            return false;
        }
        var request = ItemRequest(chipSentence, chip);
        request.StartToken = sentence.StartToken;
        request.EndToken = sentence.EndToken;
        // Clearing Order leaves the position among anchors in the new sentence to the engine.
        request.Order = null;
        // Effects and anchors share the request shape but use separate "set" calls, chosen by the
        // chip's IsEffect flag.
        return await MutateAsync(chip.IsEffect ? "live.effect.set" : "live.anchor.set",
            request, LiveStoryJsonContext.Default.LiveStoryItemRequest, cancellationToken);
    }

    public Task<bool> SetManualOnlyAsync(string chipId, bool manualOnly, CancellationToken cancellationToken = default)
    {
        if (!CanEdit || FindChip(chipId) is not var (sentence, chip))
            return Task.FromResult(false);
        var request = ItemRequest(sentence, chip);
        request.ManualOnly = manualOnly;
        return MutateAsync(chip.IsEffect ? "live.effect.set" : "live.anchor.set",
            request, LiveStoryJsonContext.Default.LiveStoryItemRequest, cancellationToken);
    }

    public Task<bool> RemoveAsync(string chipId, CancellationToken cancellationToken = default)
    {
        if (!CanEdit || FindChip(chipId) is not var (sentence, chip))
            return Task.FromResult(false);
        return MutateAsync(chip.IsEffect ? "live.effect.remove" : "live.anchor.remove",
            ItemRequest(sentence, chip), LiveStoryJsonContext.Default.LiveStoryItemRequest, cancellationToken);
    }

    /// <summary>
    /// Auto-anchoring covers the whole document, so the request carries only the expected revision.
    /// </summary>
    public Task<bool> AutoAnchorAsync(CancellationToken cancellationToken = default) =>
        MutateAsync("live.auto_anchor",
            new LiveStoryAutoAnchorRequest { ExpectedRevision = _snapshot.Revision },
            LiveStoryJsonContext.Default.LiveStoryAutoAnchorRequest, cancellationToken);

    /// <summary>
    /// Each toggle resends both flags plus the current lead time, because the settings call takes
    /// the full settings object. The untouched flag keeps its snapshot value.
    /// </summary>
    public Task<bool> SetLiveEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SetSettingsAsync(enabled, FocusEnabled, cancellationToken);

    public Task<bool> SetFocusEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        SetSettingsAsync(LiveEnabled, enabled, cancellationToken);

    private Task<bool> SetSettingsAsync(bool enabled, bool focusEnabled, CancellationToken cancellationToken) =>
        MutateAsync("live.settings.set", new LiveStorySettingsRequest
        {
            ExpectedRevision = _snapshot.Revision,
            Enabled = enabled,
            FocusEnabled = focusEnabled,
            LeadSeconds = _snapshot.Settings.LeadSeconds,
        }, LiveStoryJsonContext.Default.LiveStorySettingsRequest, cancellationToken);

    public void SelectPhrase(string sentenceId, int start, int length, string? chipId = null)
    {
        // Any earlier phrase is cleared first, so an invalid selection leaves no phrase at all.
        _phrase = null;
        var sentence = Sentences.FirstOrDefault(s => s.Id == sentenceId);
        // Start and length are offsets within the sentence text. The check is written as start <=
        // Length - length so the bounds test cannot overflow. For example, with text length 10,
        // start 8 and length 2 passes, while start 9 and length 2 fails.
        if (sentence is not null && start >= 0 && length > 0 &&
            start <= sentence.Text.Length - length && IsUtf16Boundary(sentence.Text, start) &&
            IsUtf16Boundary(sentence.Text, start + length))
        {
            // The stored start is document-relative: the sentence's own Start plus the local
            // offset. The revision is captured so the later effect request is based on the same
            // projection.
            _phrase = new(sentence.SlideId, sentence.Id, sentence.Start + start, length, _snapshot.Revision);
            if (chipId is not null) SelectedChipId = chipId;
            // If no chip is selected, or the selected chip belongs to another slide, the first
            // chip on the phrase's slide is chosen instead. The result is null if that slide has
            // no chips.
            if (FindChip(SelectedChipId) is not var (selectedSentence, _) || selectedSentence.SlideId != sentence.SlideId)
                SelectedChipId = Sentences.Where(s => s.SlideId == sentence.SlideId)
                    .SelectMany(s => s.Chips)
                    .FirstOrDefault()?.Id;
        }
        OnPropertyChanged(nameof(CanAddEffect));
    }

    public Task<bool> AddEffectAsync(string kind, CancellationToken cancellationToken = default)
    {
        // CanAddEffect is checked again because the selection or the snapshot can change between
        // the UI enabling the command and this call.
        if (!CanAddEffect || _phrase is not { } phrase ||
            FindChip(SelectedChipId) is not var (sentence, chip))
            return Task.FromResult(false);
        // Unknown kinds are rejected here without a notice, so only these five ever reach the
        // engine.
        if (kind is not ("highlightCurrent" or "callout" or "zoom" or "countUp" or "chartBuild"))
            return Task.FromResult(false);
        if (!ValidateEffectOptions(kind))
            return Task.FromResult(false);
        var request = new LiveStoryEffectRequest
        {
            ExpectedRevision = phrase.Revision,
            SlideId = phrase.SlideId,
            ElementId = chip.ElementId,
            ParagraphIndex = chip.ParagraphIndex,
            Kind = kind,
            Start = phrase.Start,
            Length = phrase.Length,
            Region = kind is "callout" or "zoom" ? EffectRegion : null,
            CalloutStyle = kind == "callout" ? EffectCalloutStyle : null,
            ZoomScale = kind == "zoom" ? EffectZoomScale : null,
            FromValue = kind == "countUp" ? EffectFromValue : null,
            ToValue = kind == "countUp" ? EffectToValue : null,
            ChartIndices = kind == "chartBuild" ? [EffectChartIndex] : null,
        };
        return MutateAsync("live.effect.add", request, LiveStoryJsonContext.Default.LiveStoryEffectRequest, cancellationToken);
    }

    public async Task<bool> SelectChipAsync(string chipId, CancellationToken cancellationToken = default)
    {
        // The chip is resolved before the transaction, and its slide id and element id are used
        // inside it.
        if (!CanEdit || FindChip(chipId) is not { } target)
            return false;
        if (PrepareSurfaceAsync is { } prepare && !await prepare(cancellationToken))
            return false;
        var revision = _snapshot.Revision;
        var selected = false;
        // Slide selection and element selection run inside one transaction. Each step re-reads the
        // deck summary to confirm the editor really selected the expected target, and throws a
        // Conflict otherwise.
        var wrote = await _transaction(async () =>
        {
            if (!await RequireRevisionAsync(revision, cancellationToken)) return;
            var slides = await _document.DeckSummaryAsync(cancellationToken);
            // The slide is found by id because its index can change. The select command itself
            // takes the index found here.
            var slide = slides.Slides.FirstOrDefault(s => s.Id == target.Sentence.SlideId) ??
                throw new SlidesException(SlidesErrorCode.Conflict, "This slide changed. Choose the item again.");
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "slide.select",
                Index = slide.Index,
            }, cancellationToken);
            var selectionSummary = await _document.DeckSummaryAsync(cancellationToken);
            // The selection is matched by index back to a slide id, and ids are compared
            // case-insensitively, to confirm the selected slide is the intended one.
            var selectedSlide = selectionSummary.Slides.FirstOrDefault(s => s.Index == selectionSummary.Selection.SlideIndex);
            if (!string.Equals(selectedSlide?.Id, slide.Id, StringComparison.OrdinalIgnoreCase))
                throw new SlidesException(SlidesErrorCode.Conflict, "This slide changed. Choose the item again.");
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "element.select",
                Ids = [target.Chip.ElementId],
            }, cancellationToken);
            var selection = await _document.DeckSummaryAsync(cancellationToken);
            if (!selection.Selection.ElementIds.Contains(target.Chip.ElementId, StringComparer.OrdinalIgnoreCase))
                throw new SlidesException(SlidesErrorCode.Conflict, "This visual changed. Choose it again.");
            SelectedChipId = chipId;
            selected = true;
        }, cancellationToken);
        // The view hands off to the classic editor only when the transaction ran and every
        // selection step succeeded.
        if (wrote && selected)
        {
            IsOpen = false;
            _showClassic();
        }
        return wrote && selected;
    }

    private async Task<bool> MutateAsync<T>(
        string function, T request, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo,
        CancellationToken cancellationToken)
    {
        if (!CanEdit) return false;
        // The surface preparer can refuse, for example when it is cancelled. That stops the edit
        // before any transaction starts.
        if (PrepareSurfaceAsync is { } prepare && !await prepare(cancellationToken))
            return false;
        // The revision is captured before entering the transaction. Any edit made meanwhile then
        // makes RequireRevisionAsync abort the queued work.
        var revision = _snapshot.Revision;
        var wrote = false;
        // Success requires both that the transaction reports it ran and that the engine call
        // completed. A revision mismatch returns early and yields false.
        return await _transaction(async () =>
        {
            if (!await RequireRevisionAsync(revision, cancellationToken)) return;
            var json = JsonSerializer.Serialize(request, typeInfo);
            await _document.CallAsync(function, json, cancellationToken);
            wrote = true;
            Notice = "";
            // The projection is reloaded inside the same transaction, so the view reflects the
            // edit before the next command can run.
            await RefreshSnapshotAsync(cancellationToken);
        }, cancellationToken) && wrote;
    }

    private async Task<bool> RequireRevisionAsync(long revision, CancellationToken cancellationToken)
    {
        // The projection is fetched again rather than trusting the cached snapshot, because the
        // document may have changed since this edit was queued.
        var current = await _document.CallAsync("live.story", "{}", cancellationToken);
        var projection = JsonSerializer.Deserialize(current, LiveStoryJsonContext.Default.LiveStoryProjection)
            ?? throw new JsonException("The Story view could not be read.");
        if (projection.Revision == revision) return true;
        Notice = "The talk changed. Choose the sentence or phrase again.";
        // On mismatch the view reloads, so the user can choose again against the new text.
        await RefreshSnapshotAsync(cancellationToken);
        return false;
    }

    // Preview runs outside the edit transaction: asking what is visible at a word never
    // writes to the document.
    public Task<bool> ScrubPreviewAsync(int position, bool reset = false, CancellationToken cancellationToken = default)
    {
        // Requests are refused only while the editor is busy, not while a preview is busy. A
        // preview in progress instead queues the newest request.
        if (!_available || _disposed || _editorBusy() || cancellationToken.IsCancellationRequested)
            return Task.FromResult(false);
        // Each request records the revision, rate and motion setting of the moment it was made, so
        // later setting changes do not alter a queued request.
        var request = new PendingPreview(
            position, reset, _snapshot.Revision, ++_previewGeneration,
            ReadingWordsPerMinute, ReduceMotion, cancellationToken,
            new(TaskCreationOptions.RunContinuationsAsynchronously));
        _pendingPreview?.Completion.TrySetResult(false);
        _pendingPreview = request;
        if (!_previewBusy)
        {
            _previewBusy = true;
            RefreshCommands();
            // The drain runs fire-and-forget. Callers observe results through their own completion
            // task.
            _ = DrainPreviewRequestsAsync();
        }
        return request.Completion.Task;
    }

    private async Task DrainPreviewRequestsAsync()
    {
        try
        {
            // The loop keeps taking the latest request until none is queued. Requests that arrive
            // while a call is in flight are coalesced into one follow-up.
            while (_pendingPreview is { } pending)
            {
                _pendingPreview = null;
                try
                {
                    var result = await ScrubPreviewCoreAsync(pending);
                    pending.Completion.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    // Failures are delivered to the caller that made this request, and the loop
                    // moves on to any newer one.
                    pending.Completion.TrySetException(exception);
                }
            }
        }
        finally
        {
            // The busy flag is cleared only after the queue is empty, so CanEdit returns once all
            // previewing has finished.
            _previewBusy = false;
            RefreshCommands();
        }
    }

    private async Task<bool> ScrubPreviewCoreAsync(PendingPreview request)
    {
        if (!IsCurrentPreview(request)) return false;
        var cancellationToken = request.CancellationToken;
        var slides = PreviewSlides();
        if (slides.Count == 0) return false;
        // The global position is clamped and then walked slide by slide. For example, with counts
        // 10 and 5, position 12 skips the first slide, leaves 2 on the second slide, and sends
        // TokenIndex 3.
        var position = Math.Clamp(request.Position, 0, PreviewMaximum);
        var remaining = position;
        // Defaults to the last slide, though after clamping the loop always finds a slide.
        var target = slides[^1];
        var tokenOffset = 0;
        foreach (var slide in slides)
        {
            if (remaining < slide.Count) { target = slide; tokenOffset = remaining; break; }
            remaining -= slide.Count;
        }
        try
        {
            var previewRequest = new LiveStoryPreviewRequest
            {
                SlideId = target.Id,
                // The engine expects one-based word progress.
                TokenIndex = tokenOffset + 1,
                Reset = request.Reset || position < _previewPosition || _previewSlideId != target.Id,
                WordsPerMinute = request.WordsPerMinute,
                ReduceMotion = request.ReduceMotion,
            };
            var json = await _document.CallAsync("live.preview",
                JsonSerializer.Serialize(previewRequest, LiveStoryJsonContext.Default.LiveStoryPreviewRequest),
                cancellationToken);
            // This check repeats after each await, because a newer scrub or a revision change may
            // have happened during the call.
            if (!IsCurrentPreview(request)) return false;
            var projection = new LivePresentationProjection();
            using var document = JsonDocument.Parse(json);
            // A reply for a different revision than the request was made against is discarded with
            // a notice rather than shown.
            if (!document.RootElement.TryGetProperty("revision", out var revision) ||
                revision.GetInt64() != request.Revision)
            {
                Notice = "The talk changed. Start the preview again.";
                return false;
            }
            // The snapshot must parse and must be for the requested slide, or the reply is treated
            // as unreadable.
            if (!document.RootElement.TryGetProperty("snapshot", out var snapshotElement) ||
                !SlideLiveProtocol.TryParseSnapshot(snapshotElement.GetRawText(), out var snapshot) ||
                snapshot is null || !string.Equals(snapshot.SlideId, target.Id, StringComparison.OrdinalIgnoreCase))
                throw new JsonException("The preview could not be read. Start it again.");
            var receivedAt = DateTimeOffset.UtcNow;
            projection.Apply(snapshot, receivedAt);
            if (document.RootElement.TryGetProperty("events", out var events))
            {
                // Events are replayed as if they had happened before now. At 150 words per minute,
                // TokenIndex 3 is at 1.2 s, so an event stamped at 0.5 s is applied 0.7 s in the
                // past.
                var wordTime = previewRequest.TokenIndex * 60.0 / request.WordsPerMinute;
                foreach (var item in events.EnumerateArray())
                {
                    if (!SlideLiveProtocol.TryParseEvent(item.GetRawText(), out var live) || live is null)
                        continue;
                    var eventTime = live.TimestampNanos / 1e9;
                    var age = wordTime - eventTime;
                    // Events after the current word (negative age), or with a negative timestamp
                    // (age greater than wordTime), are skipped.
                    if (age < 0 || age > wordTime) continue;
                    projection.Apply(live, receivedAt - TimeSpan.FromSeconds(age));
                }
                // Apply the document-wide snapshot last so an older lifecycle event cannot
                // remove an anchor that became eligible after that event.
                projection.Apply(snapshot, receivedAt);
            }
            // Without a renderer, the status and live snapshot still update, and the display list
            // becomes null.
            var displayList = RenderPreview is null ? null :
                await RenderPreview(target.Id, json, cancellationToken);
            // Rendering is asynchronous, so the request must still be current before anything is
            // published.
            if (!IsCurrentPreview(request)) return false;
            _previewPosition = position;
            _previewSlideId = target.Id;
            // A successful scrub resets the fractional position to the whole word.
            // AdvancePreviewAsync then adds back its remainder.
            _previewWords = position;
            OnPropertyChanged(nameof(PreviewPosition));
            // Clear the display list before publishing the replacement.
            PreviewDisplayList = null;
            PreviewLiveSnapshot = projection.Current;
            PreviewReduceMotion = request.ReduceMotion || projection.ReduceMotion;
            PreviewDisplayList = displayList;
            PreviewStatus = $"Slide {target.Index + 1} · Word {tokenOffset + 1}";
            return true;
        }
        catch (Exception exception) when (exception is SlidesException or JsonException or IOException)
        {
            if (IsCurrentPreview(request)) Notice = exception.Message;
            return false;
        }
        catch (ObjectDisposedException) when (_disposed || _document.IsDisposed)
        {
            return false;
        }
        catch (OperationCanceledException) when (request.CancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// A request is current only if it is the newest one and was made against the snapshot now
    /// loaded.
    /// </summary>
    private bool IsCurrentPreview(PendingPreview request) =>
        !_disposed && !request.CancellationToken.IsCancellationRequested &&
        request.Generation == _previewGeneration && request.Revision == _snapshot.Revision;

    private void InvalidatePreviewRequests()
    {
        // Bumping the generation also makes any in-flight request fail its next IsCurrentPreview
        // check.
        _previewGeneration++;
        _pendingPreview?.Completion.TrySetResult(false);
        _pendingPreview = null;
    }

    public async Task<bool> AdvancePreviewAsync(TimeSpan elapsed, CancellationToken cancellationToken = default)
    {
        if (!double.IsFinite(elapsed.TotalSeconds) || elapsed < TimeSpan.Zero) return false;
        // Elapsed time is converted to words at the reading rate. For example, from 4.0 words, 1 s
        // at 150 words per minute reaches 6.5, capped at PreviewMaximum.
        var advanced = Math.Min(PreviewMaximum, _previewWords + elapsed.TotalSeconds * ReadingWordsPerMinute / 60);
        var fraction = advanced - Math.Floor(advanced);
        // Progress within the same whole word is accumulated without calling the engine.
        if ((int)advanced == _previewPosition)
        {
            _previewWords = advanced;
            return true;
        }
        var moved = await ScrubPreviewAsync((int)advanced, cancellationToken: cancellationToken);
        // The scrub set _previewWords to the whole word, so adding the fraction restores 6.5 in
        // the example above.
        if (moved) _previewWords += fraction;
        return moved;
    }

    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanAddEffect));
    }

    /// <summary>
    /// An offset is invalid only when it falls between a high surrogate and the following low
    /// surrogate. Offsets at either end of the text are always boundaries.
    /// </summary>
    private static bool IsUtf16Boundary(string text, int offset) =>
        offset <= 0 || offset >= text.Length || !char.IsHighSurrogate(text[offset - 1]) || !char.IsLowSurrogate(text[offset]);

    private bool ValidateEffectOptions(string kind)
    {
        var region = EffectRegion;
        var ok = kind switch
        {
            "callout" or "zoom" =>
                double.IsFinite(region.X) && double.IsFinite(region.Y) &&
                double.IsFinite(region.Width) && double.IsFinite(region.Height) &&
                region.X >= 0 && region.Y >= 0 &&
                region.Width > 0 && region.Height > 0 &&
                region.X + region.Width <= 1.0 && region.Y + region.Height <= 1.0 &&
                (kind != "zoom" || (double.IsFinite(EffectZoomScale) && EffectZoomScale >= 1.0 && EffectZoomScale <= 4.0)),
            "countUp" => double.IsFinite(EffectFromValue) && double.IsFinite(EffectToValue),
            "chartBuild" => EffectChartIndex is >= 0 and < 10_000,
            _ => true,
        };
        if (!ok)
            Notice = "Check the effect options. The region must stay within the visual and all numbers must be valid.";
        return ok;
    }

    /// <summary>
    /// Scans the sentences in order and returns the first chip with a matching id.
    /// </summary>
    private (LiveStorySentence Sentence, LiveStoryChip Chip)? FindChip(string? id)
    {
        if (id is null) return null;
        foreach (var sentence in Sentences)
            foreach (var chip in sentence.Chips)
                if (chip.Id == id) return (sentence, chip);
        return null;
    }

    /// <summary>
    /// Builds a request that reproduces the chip as it is now, so callers only overwrite the fields
    /// they are changing.
    /// </summary>
    private LiveStoryItemRequest ItemRequest(LiveStorySentence sentence, LiveStoryChip chip) => new()
    {
        ExpectedRevision = _snapshot.Revision,
        SlideId = sentence.SlideId,
        ItemId = chip.Id,
        ElementId = chip.ElementId,
        EffectId = chip.EffectId,
        ParagraphIndex = chip.ParagraphIndex,
        StartToken = sentence.AnchorsStale ? null : chip.StartToken,
        EndToken = sentence.AnchorsStale ? null : chip.EndToken,
        ManualOnly = chip.ManualOnly,
        Order = chip.Order,
    };

    /// <summary>
    /// Each slide's word count is the largest EndToken among its sentences. Slides whose count is
    /// zero are left out of the preview.
    /// </summary>
    private List<PreviewSlide> PreviewSlides() =>
        Sentences.GroupBy(s => s.SlideId)
            .Select(g => new PreviewSlide(g.Key, g.First().SlideIndex, g.Max(s => s.EndToken)))
            .Where(s => s.Count > 0)
            .ToList();

    public void Dispose()
    {
        // The flag is set first, so work still in flight sees disposal at its next check and
        // publishes nothing.
        _disposed = true;
        InvalidatePreviewRequests();
        RenderPreview = null;
        PrepareSurfaceAsync = null;
        _phrase = null;
    }

    private sealed record PhraseSelection(string SlideId, string SentenceId, int Start, int Length, long Revision);
    private sealed record PreviewSlide(string Id, int Index, int Count);
    private sealed record PendingPreview(
        int Position, bool Reset, long Revision, long Generation, double WordsPerMinute, bool ReduceMotion,
        CancellationToken CancellationToken, TaskCompletionSource<bool> Completion);
}
