/*
 * Inserts picked images and media, writes every staged editor edit to the document, rebuilds the
 * editor's view state from a fresh document snapshot, and stages, validates and commits equation
 * and format drafts. Document changes arrive through OnDocumentChanged, which sets
 * _refreshRequested; QueuePendingRefresh then dispatches RefreshCommand once per newer revision,
 * and LoadSnapshotAsync records the revision it loaded in _completedSnapshotRevision. Drafts sit
 * in _equationDraft and _formatDraft until a flush writes them through _document.EditApplyAsync.
 * Equation data is read from authored JSON through EquationProperty, which rejects missing,
 * duplicate or wrongly typed keys. Dispose frees resources only when _activeOperations is zero.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The media flag chooses the picker kind, the busy label and the insert op. The selected
    /// slide's id is taken before the picker opens. After the picker returns, and again after the
    /// asset is added, staged edits are flushed and the summary is re-read, and RequireCurrentSlide
    /// is called with that id. A null picker result means nothing was chosen, so the method returns
    /// without adding anything.
    /// </summary>
    private async Task InsertAssetAsync(bool media)
    {
        await RunAsync(async () =>
        {
            var summary = await ReadNativeSummaryAsync(CancellationToken.None);
            // If no slide has the selection's index, this fails before the picker is shown.
            var slideId = summary.Slides.FirstOrDefault(
                slide => slide.Index == summary.Selection.SlideIndex)?.Id
                ?? throw CanvasPreparationFailure();
            var request = await _picker.PickAssetAsync(media)
                .ConfigureAwait(true);
            if (request is null) return;
            // Flushing first means the summary read next reflects every staged edit, not an older
            // document state.
            await FlushAfterPickerAsync().ConfigureAwait(true);
            summary = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(summary, slideId, CancellationToken.None);
            ShowBusyLabel(
                media ? "Adding video or audio…" : "Adding image…");
            var added = await _document.AssetAddAsync(request)
                .ConfigureAwait(true);
            await FlushAfterPickerAsync().ConfigureAwait(true);
            summary = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(summary, slideId, CancellationToken.None);
            await _document.EditApplyAsync(new EditCommand
            {
                Op = media
                    ? "element.insert_media"
                    : "element.insert_image",
                AssetId = added.AssetId
            }).ConfigureAwait(true);
        });
    }

    /// <summary>
    /// Also re-announces bar commands, which only raises events for values that Changed reports as
    /// different.
    /// </summary>
    private void ShowBusyLabel(string label, bool locksBar = false)
    {
        _busyLabel = label;
        _busyLocksBar = locksBar;
        OnPropertyChanged(nameof(BusyLabel));
        OnPropertyChanged(nameof(ShowsBusy));
        NotifyBarCommands();
    }

    /// <summary>
    /// Disposal is checked both before and after flushing. The picker awaits the user for an
    /// unbounded time, and each flush awaits again, so the editor or document can close at either
    /// point. Flushing repeats until HasPendingEditorEdits is false.
    /// </summary>
    private async Task FlushAfterPickerAsync()
    {
        if (_disposed || _document.IsDisposed)
            throw new SlidesStateException(
                "The presentation closed while the file picker was open.");
        do
            await FlushCoreAsync(true);
        while (HasPendingEditorEdits);
        if (_disposed || _document.IsDisposed)
            throw new SlidesStateException(
                "The presentation closed while the file picker was open.");
    }

    /// <summary>
    /// Flushes run in a fixed order: canvas nudge, canvas text, format, chart, equation, table,
    /// appearance, slide appearance, talk pane, inspector text, then the title. The outer loop
    /// repeats because new edits can be staged during any of the awaits. endBurst is passed only to
    /// the talk pane.
    /// </summary>
    private async Task FlushCoreAsync(bool endBurst = false)
    {
        do
        {
            await FlushCanvasNudgeCoreAsync().ConfigureAwait(true);
            await FlushCanvasTextCoreAsync().ConfigureAwait(true);
            await FlushFormatCoreAsync().ConfigureAwait(true);
            await FlushChartCoreAsync().ConfigureAwait(true);
            await FlushEquationCoreAsync().ConfigureAwait(true);
            await FlushTableCoreAsync().ConfigureAwait(true);
            await FlushAppearanceCoreAsync().ConfigureAwait(true);
            await FlushSlideAppearanceCoreAsync().ConfigureAwait(true);
            await TalkPane.FlushPendingAsync(endBurst).ConfigureAwait(true);
            await Inspector.FlushPendingTextAsync()
                .ConfigureAwait(true);
            while (_titlePending)
            {
                // The title is copied before the await. Pending is cleared only if _title is
                // unchanged, so a newer value is sent on the next pass. Example: "A" is sent, the
                // user types "AB" meanwhile, the strings differ, and the loop sends "AB".
                var title = _title;
                await _document.EditApplyAsync(new EditCommand
                {
                    Op = "deck.title",
                    Text = title
                }).ConfigureAwait(true);
                if (string.Equals(_title, title, StringComparison.Ordinal))
                    _titlePending = false;
            }
        }
        while (HasPendingEditorEdits);
    }

    /// <summary>
    /// Pulls the deck summary, talk projection, display list, movable selection, details facts,
    /// cues and import report, then pushes them into each pane. On any failure, _summary's Revision
    /// is set back to the last completed snapshot and a refresh stays requested before the
    /// exception is rethrown, so a later refresh tries again.
    /// </summary>
    private async Task LoadSnapshotAsync()
    {
        try
        {
            // Read before any await, so the decision to refresh the overview is based on its state
            // when loading began. The overview is marked stale until that refresh succeeds.
            var overviewWasOpen = Panes.ShowsTalkAndSlides;
            _overviewStale = true;
            _summary = await _document.DeckSummaryAsync()
                .ConfigureAwait(true);
            // A staged title that is not yet written is kept rather than replaced by the
            // document's value.
            if (!_titlePending) { _title = _summary.Title; OnPropertyChanged(nameof(Title)); }
            TalkPane.ApplySnapshot(
                await _document.TalkProjectionAsync().ConfigureAwait(true),
                _summary);
            await Filmstrip.ApplySnapshotAsync(_summary).ConfigureAwait(true);
            await AllSlides.ApplySnapshotAsync(_summary).ConfigureAwait(true);
            var current = _summary.Slides.FirstOrDefault(
                slide => slide.Index == _summary.Selection.SlideIndex);
            // Cleared before the new display list is assigned, so the new display list is never
            // paired with the previous slide's movable selection.
            MovableSelection = null;
            DisplayList = current is null
                ? null
                : await _document.SlideDisplayListAsync(current.Id).ConfigureAwait(true);
            // TargetMissing and TargetKindConflict leave the movable selection null; every other
            // error aborts the load. A null response, or one for a different slide id, is treated
            // as a JsonException.
            SelectionMovable? movable = null;
            if (current is not null)
                try
                {
                    var selectionRequest = new SelectionMovableRequest
                    {
                        SlideId = current.Id,
                        Ids = _summary.Selection.ElementIds.ToList()
                    };
                    var movableResponse = await _document.CallAsync(
                            "selection.movable",
                            JsonSerializer.Serialize(
                                selectionRequest,
                                SlidesJsonContext.Default
                                    .SelectionMovableRequest))
                        .ConfigureAwait(true);
                    movable = JsonSerializer.Deserialize(
                        movableResponse,
                        SlidesJsonContext.Default.SelectionMovable) ??
                        throw new JsonException(
                            "Missing movable selection.");
                    if (movable.SlideId != current.Id)
                        throw new JsonException(
                            "The movable selection belongs to another slide.");
                }
                catch (SlidesException exception)
                    when (exception.Code is
                        SlidesErrorCode.TargetMissing or
                        SlidesErrorCode.TargetKindConflict) { }
            MovableSelection = movable;
            // AllSlides follows whether the overview was open. The rehearsal results are spread
            // into a new collection for the request.
            var facts = await _document.DetailsFactsAsync(
                    new DetailsRequest { SlideId = current?.Id, AllSlides = overviewWasOpen, Rehearsals = [.. _rehearsalResults] })
                .ConfigureAwait(true);
            // Same pattern as the movable selection: a missing or conflicting target leaves the
            // cues null, and a reply for another slide is rejected.
            SlideCues? selectedCues = null;
            if (current is not null)
                try
                {
                    var cuesResponse = await _document.CallAsync(
                            "slide.cues",
                            JsonSerializer.Serialize(
                                new SlideCuesRequest { SlideId = current.Id },
                                SlidesJsonContext.Default.SlideCuesRequest))
                        .ConfigureAwait(true);
                    selectedCues = JsonSerializer.Deserialize(
                        cuesResponse,
                        SlidesJsonContext.Default.SlideCues) ??
                        throw new JsonException(
                            "Missing slide cues.");
                    if (selectedCues.SlideId != current.Id)
                        throw new JsonException(
                            "The slide cues belong to another slide.");
                }
                catch (SlidesException exception)
                    when (exception.Code is
                        SlidesErrorCode.TargetMissing or
                        SlidesErrorCode.TargetKindConflict) { }
            Details.Update(
                facts,
                _summary,
                await _document.ImportReportAsync().ConfigureAwait(true),
                selectedCues);
            Panes.UpdateSelection(current is not null);
            await Inspector.UpdateAsync(
                _summary,
                DisplayList,
                MovableSelection,
                facts).ConfigureAwait(true);
            await Builds.RefreshAsync().ConfigureAwait(true);
            if (overviewWasOpen)
            {
                await Overview.ApplySnapshotAsync(_summary, facts).ConfigureAwait(true);
                _overviewStale = false;
            }
            await RefreshLiveStoryAsync().ConfigureAwait(true);
            // If the document moved past the revision just loaded, the refresh flag stays set so
            // QueuePendingRefresh can schedule another pass. Example: the summary is at revision 7
            // and the document at 9, so _refreshRequested becomes true.
            _completedSnapshotRevision = _summary.Revision;
            _refreshRequested = _document.Revision > _completedSnapshotRevision;
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(SelectedElementIds));
            OnPropertyChanged(nameof(ShowsTools));
            OnPropertyChanged(nameof(HasSelectedSlide));
            NotifyCommands();
        }
        catch
        {
            _summary = _summary with { Revision = _completedSnapshotRevision };
            _refreshRequested = true;
            throw;
        }
    }

    /// <summary>
    /// _automaticRefreshRevision stops the same revision from being queued twice. Example:
    /// completed 5, document 8, already queued 8 → returns; queued 7 → records 8 and dispatches.
    /// The dispatched callback checks again, because disposal or a finished load may happen before
    /// it runs.
    /// </summary>
    private void QueuePendingRefresh()
    {
        if (!_refreshRequested || _disposed || _document.IsDisposed) return;
        var revision = _document.Revision;
        if (revision <= _completedSnapshotRevision ||
            revision <= _automaticRefreshRevision) return;
        _automaticRefreshRevision = revision;
        _shell.Dispatch(() =>
        {
            if (!_disposed && !_document.IsDisposed &&
                _document.Revision > _completedSnapshotRevision)
                RefreshCommand.Execute(null);
        });
    }

    /// <summary>
    /// Clearing busy also resets the label and the bar lock, so a stale label never survives into
    /// the next operation.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        if (!busy) { _busyLabel = ""; _busyLocksBar = false; }
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(BusyLabel));
        OnPropertyChanged(nameof(ShowsBusy));
        NotifyCommands();
    }

    private void NotifyCommands()
    {
        NotifyBarCommands();
        NotifyObjectCommands();
        Details.RefreshCommands();
        AllSlides.RefreshCommands();
        Outline.RefreshCommands();
        Overview.RefreshCommands();
        Inspector.RefreshCommands();
        Share.RefreshCommands();
        NotifyLiveStoryCommands();
    }
    /// <summary>
    /// Remembers the last announced value per key (a property name or a command object). It returns
    /// true only for a new key or a changed value, so unchanged states raise no events.
    /// </summary>
    private bool Changed(object key, bool value)
    {
        if (_announced.TryGetValue(key, out var previous) && previous == value)
            return false;
        _announced[key] = value;
        return true;
    }
    /// <summary>
    /// Each value is read once. Export, PDF and look commands follow CanExport; record and present
    /// follow CanPresent; all insert commands follow HasSelectedSlide.
    /// </summary>
    private void NotifyBarCommands()
    {
        var canExport = CanExport;
        var canPresent = CanPresent;
        var hasSelectedSlide = HasSelectedSlide;
        if (Changed(nameof(CanExport), canExport)) OnPropertyChanged(nameof(CanExport));
        if (Changed(nameof(CanPresent), canPresent)) OnPropertyChanged(nameof(CanPresent));
        if (Changed(ExportPowerPointCommand, canExport)) ExportPowerPointCommand.NotifyCanExecuteChanged();
        if (Changed(ExportPdfCommand, canExport)) ExportPdfCommand.NotifyCanExecuteChanged();
        if (Changed(ChooseLookCommand, canExport)) ChooseLookCommand.NotifyCanExecuteChanged();
        if (Changed(RecordCommand, canPresent)) RecordCommand.NotifyCanExecuteChanged();
        if (Changed(PresentCommand, canPresent)) PresentCommand.NotifyCanExecuteChanged();
        if (Changed(InsertTextCommand, hasSelectedSlide)) InsertTextCommand.NotifyCanExecuteChanged();
        if (Changed(InsertShapeCommand, hasSelectedSlide)) InsertShapeCommand.NotifyCanExecuteChanged();
        if (Changed(InsertTableCommand, hasSelectedSlide)) InsertTableCommand.NotifyCanExecuteChanged();
        if (Changed(InsertChartCommand, hasSelectedSlide)) InsertChartCommand.NotifyCanExecuteChanged();
        if (Changed(InsertEquationCommand, hasSelectedSlide)) InsertEquationCommand.NotifyCanExecuteChanged();
        if (Changed(InsertImageCommand, hasSelectedSlide)) InsertImageCommand.NotifyCanExecuteChanged();
        if (Changed(InsertMediaCommand, hasSelectedSlide)) InsertMediaCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Marshalled to the shell. Revisions already covered by the last completed snapshot are
    /// ignored. While busy, only the flag is set and nothing is queued here.
    /// </summary>
    private void OnDocumentChanged(object? sender, SlidesChangedEventArgs args)
    {
        _shell.Dispatch(() =>
        {
            if (_disposed || args.Revision <= _completedSnapshotRevision) return;
            _refreshRequested = true;
            if (!IsBusy) QueuePendingRefresh();
        });
    }
    /// <summary>
    /// Runs under _lifetime and only once: it stops the nudge timer, disposes the export clock and
    /// unsubscribes handlers. Shared resources are released here only if no operation is running;
    /// otherwise DisposeResources is not called from this method.
    /// </summary>
    public void Dispose()
    {
        lock (_lifetime)
        {
            if (_disposed) return;
            _disposed = true;
            StopCanvasNudgeTimer();
            _exportResultClock?.Dispose();
            _document.Changed -= OnDocumentChanged;
            Panes.PropertyChanged -= OnPanesChanged;
            if (_recoveryStatus is not null)
                _recoveryStatus.Changed -= OnRecoveryStatusChanged;
            if (_activeOperations == 0) DisposeResources();
        }
    }

    /// <summary>
    /// The _resourcesDisposed guard makes a second call a no-op.
    /// </summary>
    private void DisposeResources()
    {
        if (_resourcesDisposed) return;
        _resourcesDisposed = true;
        TalkPane.Dispose();
        DisposeLiveStory();
        _operations.Dispose();
    }


    public bool HasPendingEquationDraft => _equationDraft is not null;
    public bool IsEquationWritePending => _equationWritePending;
    public SlidesEquationDraft? PendingEquationDraft => _equationDraft;

    /// <summary>
    /// Same as the overload below with quietIfUnavailable false, so a missing selection or missing
    /// equation data throws.
    /// </summary>
    public Task<SlidesEquationSnapshot?> ReadEquationSnapshotAsync(
        CancellationToken cancellationToken = default) =>
        ReadEquationSnapshotAsync(false, cancellationToken);

    /// <summary>
    /// Returns the snapshot only if RunAsync reports success and the work produced one. In quiet
    /// mode, no selection or an element without "editing" or "equation" ends the work early,
    /// leaving result null. Every other gap in the authored data throws EquationFailure.
    /// </summary>
    public async Task<SlidesEquationSnapshot?> ReadEquationSnapshotAsync(
        bool quietIfUnavailable,
        CancellationToken cancellationToken = default)
    {
        SlidesEquationSnapshot? result = null;
        return await RunAsync(async () =>
        {
            var source = await CurrentSlideSnapshotReader.ReadAsync(
                    _document,
                    cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (source.PrimaryId is not { } selectedId)
            {
                if (quietIfUnavailable) return;
                throw EquationFailure("Select an equation.");
            }
            var matches = EquationProperty(
                    source.Slide,
                    "elements",
                    JsonValueKind.Array)
                .EnumerateArray()
                .Where(element => EquationProperty(
                        element,
                        "id",
                        JsonValueKind.String)
                    .GetString() == selectedId)
                .ToArray();
            // Requires exactly one element with the selected id. Zero or duplicate ids both fail.
            if (matches is not [var authored])
                throw EquationFailure(
                    "The selected equation's authored data is unavailable.");
            if (quietIfUnavailable &&
                !authored.TryGetProperty(
                    "editing",
                    out _))
                return;
            var editing = EquationProperty(
                authored,
                "editing",
                JsonValueKind.Object);
            if (quietIfUnavailable &&
                !editing.TryGetProperty(
                    "equation",
                    out _))
                return;
            var equation = EquationProperty(
                editing,
                "equation",
                JsonValueKind.Object);
            var equationSource = EquationProperty(
                    equation,
                    "source",
                    JsonValueKind.String)
                .GetString()!;
            var runs = EquationRuns(authored);
            // 42 is used only when the element has no runs; then the color comes from the theme's
            // foreground.
            double fontSize = 42;
            ColorValue color;
            if (
                runs is { } values &&
                values.GetArrayLength() > 0)
            {
                // Every run is validated, not just the first, so a malformed later run fails the
                // read even though only values[0] supplies the shown size and color.
                foreach (var run in values.EnumerateArray())
                {
                    _ = EquationRunSize(run);
                    _ = DecodeEquationColor(EquationProperty(
                        run,
                        "color",
                        JsonValueKind.Object));
                }
                fontSize = EquationRunSize(values[0]);
                color = DecodeEquationColor(EquationProperty(
                    values[0],
                    "color",
                    JsonValueKind.Object));
            }
            else
            {
                color = DecodeEquationColor(EquationProperty(
                    source.Theme,
                    "foreground",
                    JsonValueKind.Object));
            }
            result = new SlidesEquationSnapshot(
                this,
                source,
                authored,
                equationSource,
                fontSize,
                color);
        }, false, true, false, cancellationToken: cancellationToken)
            ? result : null;
    }

    public Task<bool> ApplyEquationAsync(
        SlidesEquationSnapshot snapshot,
        SlidesEquationProperty property,
        string value,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before RunAsync, so a null argument throws to the caller directly.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        return RunAsync(
            () => ApplyEquationCoreAsync(
                snapshot,
                property,
                value,
                cancellationToken),
            refreshAfterFailure: true,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Rejects snapshots from another editor. It also rejects the write when the document revision
    /// is ahead of the fetched summary, or when the snapshot's source no longer matches it.
    /// Cancellation and disposal are checked again after the await. A null patch means the value
    /// already matches, so no edit is sent.
    /// </summary>
    private async Task ApplyEquationCoreAsync(
        SlidesEquationSnapshot snapshot,
        SlidesEquationProperty property,
        string value,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!ReferenceEquals(snapshot.Owner, this))
            throw EquationFailure("This equation belongs to another editor.");
        var current = await _document.DeckSummaryAsync(cancellationToken)
            .ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_document.Revision > current.Revision ||
            !snapshot.Source.Matches(current))
            throw EquationFailure(
                "The slide or selection changed. Reopen the equation editor.");
        var patch = BuildEquationMutation(snapshot, property, value);
        if (patch is not null)
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "element.set",
                Id = snapshot.ElementId,
                Patch = patch
            }, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns false when disposed, during an equation write, for another editor's snapshot or an
    /// undefined property, or when a draft exists for a different snapshot or property. A value
    /// equal to the authored state clears the draft. A value that fails validation is still staged,
    /// so the error surfaces when the draft is written.
    /// </summary>
    public bool StageEquationDraft(
        SlidesEquationSnapshot snapshot,
        SlidesEquationProperty property,
        string value)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        if (_disposed || _equationWritePending ||
            !ReferenceEquals(snapshot.Owner, this) ||
            !Enum.IsDefined(property))
            return false;
        if (_equationDraft is { } existing &&
            (!ReferenceEquals(existing.Snapshot, snapshot) ||
                existing.Property != property))
            return false;
        var stage = true;
        try
        {
            stage = BuildEquationMutation(snapshot, property, value) is not null;
        }
        catch (SlidesException) { }
        _equationDraft = stage
            ? new SlidesEquationDraft(snapshot, property, value)
            : null;
        NotifyEquationDraft();
        return true;
    }

    /// <summary>
    /// Passes no work to RunAsync and asks for a refresh if it fails.
    /// </summary>
    public Task<bool> CommitEquationDraftAsync(
        CancellationToken cancellationToken = default) =>
        RunAsync(
            null,
            refreshAfterFailure: true,
            cancellationToken: cancellationToken);

    /// <summary>
    /// Only the draft staged from this same snapshot can be cancelled; nothing is done while a
    /// write is in flight.
    /// </summary>
    public bool CancelEquationDraft(SlidesEquationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_disposed || _equationWritePending ||
            _equationDraft is not { } existing ||
            !ReferenceEquals(existing.Snapshot, snapshot)) return false;
        _equationDraft = null;
        NotifyEquationDraft();
        return true;
    }

    /// <summary>
    /// While the write runs, _equationWritePending makes staging and cancelling refuse. The draft
    /// is cleared only if it was not replaced during the await. If the write throws, the draft is
    /// kept and only the pending flag is reset.
    /// </summary>
    private async Task FlushEquationCoreAsync()
    {
        if (_equationDraft is not { } draft) return;
        _equationWritePending = true;
        OnPropertyChanged(nameof(IsEquationWritePending));
        try
        {
            await ApplyEquationCoreAsync(
                draft.Snapshot,
                draft.Property,
                draft.Value,
                CancellationToken.None).ConfigureAwait(true);
            if (ReferenceEquals(_equationDraft, draft))
                _equationDraft = null;
            _refreshRequested = true;
            NotifyEquationDraft();
        }
        finally
        {
            _equationWritePending = false;
            OnPropertyChanged(nameof(IsEquationWritePending));
        }
    }

    private void NotifyEquationDraft()
    {
        OnPropertyChanged(nameof(HasPendingEquationDraft));
        OnPropertyChanged(nameof(PendingEquationDraft));
        // StorageStatus is raised too.
        OnPropertyChanged(nameof(StorageStatus));
    }

    /// <summary>
    /// Returns null when the value equals the authored state, so callers can skip the write.
    /// </summary>
    private static ElementPatch? BuildEquationMutation(
        SlidesEquationSnapshot snapshot,
        SlidesEquationProperty property,
        string value)
    {
        switch (property)
        {
            case SlidesEquationProperty.Source:
                // Counts text elements, not UTF-16 units, so a character built from several code
                // points counts once toward 4096.
                if (new StringInfo(value).LengthInTextElements > 4096)
                    throw EquationFailure(
                        "Equation source can contain up to 4096 characters.");
                return value == snapshot.SourceText
                    ? null
                    : new ElementPatch { EquationSource = value };
            case SlidesEquationProperty.FontSize:
                // Parsed with the invariant culture and Float style, so "1e2" gives 100 and "1,5"
                // fails. The result is clamped: "500" becomes 300 and "2" becomes 6. An element
                // with no runs never counts as matching, so it always gets a patch.
                if (
                    !double.TryParse(
                        value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var size) || !double.IsFinite(size))
                    throw EquationFailure(
                        "Enter a finite equation size.");
                size = Math.Clamp(size, 6, 300);
                return AllEquationRunsMatch(
                        snapshot,
                        run => EquationRunSize(run) == size)
                    ? null
                    : new ElementPatch { EquationFontSize = size };
            case SlidesEquationProperty.Color:
                ColorValue color;
                try
                {
                    // The value must be a JSON object with "hex" and "opacity". Parse errors
                    // become EquationFailure; decode errors already are one.
                    using var document = JsonDocument.Parse(value);
                    color = DecodeEquationColor(document.RootElement);
                }
                catch (JsonException)
                {
                    throw EquationFailure(
                        "Choose a valid equation color.");
                }
                return AllEquationRunsMatch(
                        snapshot,
                        run => DecodeEquationColor(EquationProperty(
                            run,
                            "color",
                            JsonValueKind.Object)) == color)
                    ? null
                    : new ElementPatch { EquationColor = color };
            default:
                throw EquationFailure(
                    "Choose an available equation setting.");
        }
    }

    private static bool AllEquationRunsMatch(
        SlidesEquationSnapshot snapshot,
        Func<JsonElement, bool> predicate) =>
        EquationRuns(snapshot.Element) is { } runs &&
        runs.GetArrayLength() > 0 &&
        runs.EnumerateArray().All(predicate);

    /// <summary>
    /// Null when the element has no "text" key. If "text" exists, it must be an object holding a
    /// "runs" array, or this throws.
    /// </summary>
    private static JsonElement? EquationRuns(JsonElement element) =>
        element.TryGetProperty(
            "text",
            out _)
            ? EquationProperty(
                EquationProperty(
                    element,
                    "text",
                    JsonValueKind.Object),
                "runs",
                JsonValueKind.Array)
            : null;

    private static double EquationRunSize(JsonElement run)
    {
        var size = EquationProperty(
            run,
            "fontSize",
            JsonValueKind.Number);
        // The number must convert to a finite double.
        if (!size.TryGetDouble(out var value) || !double.IsFinite(value))
            throw EquationFailure(
                "The equation has an invalid authored font size.");
        return value;
    }

    private static ColorValue DecodeEquationColor(JsonElement source)
    {
        var hex = EquationProperty(
                source,
                "hex",
                JsonValueKind.String)
            .GetString()!;
        var opacity = EquationProperty(
            source,
            "opacity",
            JsonValueKind.Number);
        // Hex must be exactly six hex digits with no prefix, and opacity finite in 0..1. Example:
        // "FF8800" with 0.5 passes; "#FF880" fails.
        if (
            hex.Length != 6 ||
            !hex.All(Uri.IsHexDigit) ||
            !opacity.TryGetDouble(out var value) ||
            !double.IsFinite(value) ||
            value is < 0 or > 1)
            throw EquationFailure(
                "Choose a valid equation color.");
        return new ColorValue { Hex = hex, Opacity = value };
    }

    /// <summary>
    /// Stricter than a plain lookup. The parent must be an object, and the key, matched exactly,
    /// must occur once with the given kind. A duplicate key or a wrong kind reports the data as
    /// ambiguous, and an absent key as incomplete.
    /// </summary>
    private static JsonElement EquationProperty(
        JsonElement parent,
        string key,
        JsonValueKind kind)
    {
        if (parent.ValueKind != JsonValueKind.Object)
            throw EquationFailure(
                "The equation's authored data is unavailable.");
        JsonElement result = default;
        var found = false;
        foreach (var property in parent.EnumerateObject())
        {
            if (!property.NameEquals(key)) continue;
            if (found || property.Value.ValueKind != kind)
                throw EquationFailure(
                    "The equation's authored data is incomplete or ambiguous.");
            found = true;
            result = property.Value;
        }
        return found
            ? result
            : throw EquationFailure(
                "The equation's authored data is incomplete or unavailable.");
    }

    /// <summary>
    /// Every equation validation failure uses InvalidTargetData.
    /// </summary>
    private static SlidesException EquationFailure(string message) =>
        new(SlidesErrorCode.InvalidTargetData, message);


    public bool HasPendingFormatDraft => _formatDraft is not null;
    public bool IsFormatWritePending => _formatWritePending;
    public SlidesFormatDraft? PendingFormatDraft => _formatDraft;

    /// <summary>
    /// Mirrors StageEquationDraft. When the object itself cannot be edited, only fill hex, line hex
    /// and line width may be staged. A draft is kept if the mutation yields an edit or a text
    /// change, or if validation throws.
    /// </summary>
    public bool StageFormatDraft(
        SlidesFormatSnapshot snapshot,
        SlidesFormatProperty property,
        string value)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(value);
        if (_disposed || _formatWritePending ||
            !ReferenceEquals(snapshot.Owner, this) ||
            !Enum.IsDefined(property))
            return false;
        if (!snapshot.CanEditObject &&
            property is not
                (SlidesFormatProperty.FillHex or
                SlidesFormatProperty.LineHex or
                SlidesFormatProperty.LineWidth))
            return false;
        if (_formatDraft is { } existing &&
            (!ReferenceEquals(existing.Snapshot, snapshot) ||
                existing.Property != property))
            return false;
        bool stage;
        try
        {
            var mutation = BuildFormatMutation(
                snapshot,
                property,
                value);
            stage = mutation.Edit is not null ||
                mutation.Text is not null;
        }
        catch (SlidesException)
        {
            stage = true;
        }
        _formatDraft = stage
            ? new SlidesFormatDraft(snapshot, property, value)
            : null;
        NotifyFormatDraft();
        return true;
    }

    /// <summary>
    /// Unlike the equation version, this also returns true and notifies when no draft exists; it
    /// returns false only when disposed, during a format write, or when a draft exists for another
    /// snapshot.
    /// </summary>
    public bool CancelFormatDraft(SlidesFormatSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_disposed || _formatWritePending ||
            _formatDraft is { } existing &&
            !ReferenceEquals(existing.Snapshot, snapshot)) return false;
        _formatDraft = null;
        NotifyFormatDraft();
        return true;
    }

    /// <summary>
    /// Like CommitEquationDraftAsync, this passes no work to RunAsync and asks for a refresh if it
    /// fails.
    /// </summary>
    public Task<bool> CommitFormatDraftAsync(
        CancellationToken cancellationToken = default) =>
        RunAsync(
            null,
            refreshAfterFailure: true,
            cancellationToken: cancellationToken);
}
