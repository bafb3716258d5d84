/*
 * Backs the slide editor's toolbar, menu and pane commands. Nearly every action is passed as a
 * delegate to RunAsync with flags such as withSnapshot, refresh, throwOnFailure and withDraft, and
 * its bool result decides whether follow-up UI work runs. Derived flags like CanExport, CanPresent
 * and the undo/redo states are read from the cached _summary, pending editor drafts and counters
 * such as _outputStarts. Context-sensitive edits re-read the native summary and check the current
 * slide before and after each await, so a change of selection in between aborts the edit with an
 * exception. Save requests are merged into one SavePass, and save and export failures of the write
 * kind are retried before being rewrapped.
 */
using System;
using System.ComponentModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Presentation.Slides.Recovery;
using RALVALIA.Presentation.Slides.Services;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using System.Linq;
using System.Threading.Tasks;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesEditorViewModel : ObservableObject, IDisposable
{
    public bool HasPendingEditorEdits
    {
        // True while any local draft (the title, spoken words, canvas text, format, nudge, chart,
        // equation, table, appearance or inspector text) has not yet been committed to the
        // document.
        get => _titlePending || TalkPane.HasPendingWords || HasPendingCanvasText
            || HasPendingFormatDraft || HasPendingCanvasNudge || HasPendingChartDraft
            || HasPendingEquationDraft || HasPendingTableDraft || HasPendingAppearanceDraft
            || HasPendingSlideAppearanceDraft || Inspector.HasPendingText;
    }
    /// <summary>
    /// A pending draft counts as undoable even when the document's own history is empty, so Undo
    /// stays enabled while typing.
    /// </summary>
    public bool CanUndoEditorEdit => HasPendingEditorEdits || _summary.CanUndo;
    /// <summary>
    /// Redo is blocked while a draft is pending, even if the document holds redo steps.
    /// </summary>
    public bool CanRedoEditorEdit => !HasPendingEditorEdits && _summary.CanRedo;
    /// <summary>
    /// Busy is shown only when a label is set; an empty label means no visible busy state.
    /// </summary>
    public bool ShowsBusy => IsBusy && BusyLabel.Length > 0;
    public string BusyLabel => _busyLabel;
    public ResultToast? ExportResult
    {
        get => _exportResult;
        private set => SetProperty(ref _exportResult, value);
    }
    public IResultFileLauncher? ResultFiles { get; init; }
    public bool HasRecoveryError => _recoveryError is not null;
    public bool LicenceLocked
    {
        get => _licenceLocked;
        // CanEditDeck is derived from this field, so its change is raised here along with the
        // property itself.
        set { if (SetProperty(ref _licenceLocked, value)) OnPropertyChanged(nameof(CanEditDeck)); }
    }
    public bool CanEditDeck => !_licenceLocked;
    public string LicenceLockLine => "Editing needs RALVALIA Pro. You can still open and export your work.";
    public string LicenceLockAction => "See Plans…";
    [RelayCommand] private void ShowLicenceOptions() => _navigator.AdmitsProWork(ProWorkDoor.SlidesEdit);
    public string? RecoveryError => _recoveryError;
    public bool IsDetailsOpen
    {
        get => Panes.IsDetailsOpen;
        set
        {
            // Closing calls CloseSidePanel only when Details is actually open, so setting false
            // never closes some other side panel.
            if (value) Panes.ShowDetails();
            else if (Panes.IsDetailsOpen) Panes.CloseSidePanel();
        }
    }
    public bool IsFormatOpen => Panes.IsFormatOpen;
    public bool ShowsTools => _summary.Slides.Count > 0;
    /// <summary>
    /// With C# precedence this reads (ShowsBusy &amp;&amp; _busyLocksBar) || _isOpeningDeck ||
    /// _outputStarts &gt; 0: the bar locks during a locking busy state, while a deck opens, or
    /// while any output start is running.
    /// </summary>
    private bool BarLocked => ShowsBusy && _busyLocksBar || _isOpeningDeck || _outputStarts > 0;
    public bool CanExport => !BarLocked && _summary.Slides.Count > 0;
    /// <summary>
    /// Presenting needs at least one slide that is not hidden; a deck of only hidden slides cannot
    /// be presented.
    /// </summary>
    public bool CanPresent => !BarLocked && _summary.Slides.Any(s => !s.Hidden);
    public bool HasSelectedSlide => _summary.Slides.Any(s => s.Index == _summary.Selection.SlideIndex);
    public string Title
    {
        get => _title;
        // The draft flag is raised only when SetProperty reports a real change, so assigning the
        // same title leaves nothing pending.
        set { if (SetProperty(ref _title, value)) _titlePending = true; }
    }
    public string StorageStatus => SlidesStorageStatus.For(
        _summary.Dirty || HasPendingEditorEdits,
        _document.FilePath is not null,
        HasPendingEditorEdits,
        _recoveryStatus,
        _summary.Revision);
    public ISlidesRecoveryStatus? RecoveryStatus
    {
        get => _recoveryStatus;
        set
        {
            // The reference check stops the same status from being subscribed twice; the old one
            // is unsubscribed before the new one is attached.
            if (ReferenceEquals(_recoveryStatus, value)) return;
            if (_recoveryStatus is not null) _recoveryStatus.Changed -= OnRecoveryStatusChanged;
            _recoveryStatus = value;
            if (value is not null) value.Changed += OnRecoveryStatusChanged;
            OnPropertyChanged(nameof(StorageStatus));
        }
    }
    private void OnRecoveryStatusChanged(object? sender, EventArgs args)
    { if (!_disposed) OnPropertyChanged(nameof(StorageStatus)); }

    public Task InitializeAsync() => RefreshAsync();
    public async Task FlushAsync() => await RunAsync();
    /// <summary>
    /// Unlike FlushAsync, failures are thrown to the caller so a failed flush can stop the close.
    /// </summary>
    public async Task<bool> PrepareToCloseAsync() => await RunAsync(throwOnFailure: true);
    public async Task CommitTypingAsync() => await RunAsync(refresh: false, flushTyping: true);

    [RelayCommand] public async Task RefreshAsync() => await RunAsync(throwOnFailure: false);
    public Task<bool> ApplyEditAsync(EditCommand command)
        => RunAsync(async () => { await _document.EditApplyAsync(command); }, withSnapshot: true, refresh: true);

    public Task<bool> ApplyContextEditAsync(
        string? targetId,
        EditCommand command,
        string? expectedSlideId = null,
        CancellationToken cancellationToken = default)
        => RunAsync(async () =>
        {
            // Cancellation and the slide checks run before any edit, so a cancelled or stale
            // request changes nothing.
            cancellationToken.ThrowIfCancellationRequested();
            if (expectedSlideId is not null)
            {
                var selected = await ReadNativeSummaryAsync(cancellationToken);
                // The slide is checked before selecting the target so a select command is never
                // sent to a different slide.
                RequireCurrentSlide(selected, expectedSlideId, cancellationToken);
            }
            // The target is selected only if it is not already selected, compared ordinally.
            if (targetId is not null && !SelectedElementIds.Contains(targetId, StringComparer.Ordinal))
                await _document.EditApplyAsync(new EditCommand { Op = "element.select", Ids = [targetId] }, cancellationToken);
            if (expectedSlideId is not null)
            {
                // The summary is read again because the select command awaited; the slide may have
                // changed, or the target may not have been selected.
                var verified = await ReadNativeSummaryAsync(cancellationToken);
                RequireCurrentSlide(verified, expectedSlideId, cancellationToken);
                if (targetId is not null && !verified.Selection.ElementIds.Contains(targetId, StringComparer.Ordinal))
                    throw ClipboardPreparationFailure();
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Checked right before the edit, since the awaits above can outlast the view model's
            // disposal.
            ObjectDisposedException.ThrowIf(_disposed, this);
            await _document.EditApplyAsync(command, cancellationToken);
        }, withSnapshot: true, refresh: true, throwOnFailure: true, withDraft: expectedSlideId is not null,
            cancellationToken: cancellationToken);
    public Task SelectSlideAsync(int index)
        => ApplyEditAsync(new EditCommand { Op = "slide.select", Index = index });
    public Task SelectSlideByIdAsync(string slideId)
    {
        var slide = _summary.Slides.FirstOrDefault(s => s.Id == slideId);
        // An unknown id or the slide already selected gives a completed task and no select edit.
        return slide is null || slide.Index == _summary.Selection.SlideIndex
            ? Task.CompletedTask : SelectSlideAsync(slide.Index);
    }
    public async Task FocusWordsAsync(string slideId)
    { if (!await RunAsync(async () => await SelectSlideByIdAsync(slideId), withSnapshot: true)) return;
      Panes.BackToSlides();
      TalkPane.Paragraphs.FirstOrDefault(p => p.SlideId == slideId)?.RequestFocus(); }
    public async Task ShowPromptAsync(string slideId, int? caret = null)
        => await RunAsync(() => _shell.ShowPromptAsync(_document, slideId, caret), withSnapshot: true);

    public Task<bool> PreviewPromptAsync(string slideId, string cueId)
        => RunAsync(async () =>
        {
            // The prompt is previewed only if slideId is still the current slide in the native
            // summary; otherwise RequireCurrentSlide stops the run.
            var selected = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(selected, slideId, CancellationToken.None);
            await _shell.PreviewPromptAsync(_document, slideId, cueId);
        }, withSnapshot: true, refresh: true, throwOnFailure: true);

    public Task<bool> ReviewPromptAsync(string slideId, string cueId)
        => RunAsync(async () =>
        {
            var selected = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(selected, slideId, CancellationToken.None);
            await _shell.ReviewPromptAsync(_document, slideId, cueId);
        }, withSnapshot: true, refresh: true, throwOnFailure: true);

    public async Task ShowPaneAsync(SlidesShellPane pane)
        => await RunAsync(async () =>
    {
        // The local panes handle the pane when ShowPane returns true; otherwise the shell is asked
        // to show it.
        if (!Panes.ShowPane(pane))
            await _shell.ShowPaneAsync(_document, pane);
    }, withSnapshot: true);

    [RelayCommand] private Task ViewPaneAsync(SlidesShellPane pane) => ShowPaneAsync(pane);
    [RelayCommand] private Task<bool> ShowDetailsAsync()
        => RunAsync(() => { Panes.ShowDetails(); return Task.CompletedTask; }, withSnapshot: true, refresh: true);
    [RelayCommand] private Task<bool> BackToSlidesAsync()
        => RunAsync(() => { Panes.BackToSlides(); return Task.CompletedTask; }, withSnapshot: true);
    public Task<bool> EscapePaneAsync()
        => RunAsync(() => { Panes.Escape(); return Task.CompletedTask; }, withSnapshot: true, refresh: true);
    private void OnPanesChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Both open flags are raised for every pane change, because their values come from Panes.
        OnPropertyChanged(nameof(IsDetailsOpen));
        OnPropertyChanged(nameof(IsFormatOpen));
        // Only a switch to the talk-and-slides view while the overview is stale asks for a
        // refresh.
        if (args.PropertyName != nameof(SlidesAuxiliaryPanesViewModel.ShowsTalkAndSlides)
            || !Panes.ShowsTalkAndSlides || !_overviewStale) return;
        _overviewRefreshRequested = true;
        bool idle;
        // The operation count is read under the lifetime lock; if operations are running, the
        // request flag stays set and no refresh starts here.
        lock (_lifetime) idle = _activeOperations == 0;
        if (idle) RunRequestedOverviewRefresh();
    }

    private void RunRequestedOverviewRefresh()
    {
        if (!_overviewRefreshRequested) return;
        // The flag is cleared before the checks so one request starts at most one refresh.
        _overviewRefreshRequested = false;
        if (!_overviewStale || !Panes.ShowsTalkAndSlides || _disposed || _document.IsDisposed) return;
        _ = RunAsync(
            async () => { if (_overviewStale && Panes.ShowsTalkAndSlides) await LoadSnapshotAsync(); },
            withSnapshot: false, throwOnFailure: false);
    }

    private Task<bool> ReplaceInspectorAssetAsync(string slideId, string elementId, bool media, bool poster)
    {
        if (poster) return Task.FromResult(false);
        return RunAsync(async () =>
        {
            // The slide is checked before opening the picker so no asset is picked for a slide
            // that is no longer current.
            var beforePick = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(beforePick, slideId, CancellationToken.None);
            var asset = await _picker.PickReplacementAssetAsync(media);
            // A cancelled picker returns null and ends the run without an edit.
            if (asset is null) return;
            // The picker awaited the person, so the slide and the primary selection are checked
            // again; a different primary element stops the replacement.
            var before = await ReadNativeSummaryAsync(CancellationToken.None);
            RequireCurrentSlide(before, slideId, CancellationToken.None);
            if (before.Selection.PrimaryId != elementId) throw ClipboardPreparationFailure();
            ShowBusyLabel(media ? "Replacing video or audio…" : "Replacing image…", false);
            // The asset is added first, and the id it returns is what the replace edit points at.
            var added = await _document.AssetAddAsync(asset);
            await _document.EditApplyAsync(new EditCommand
            { Op = "element.replace_asset", Id = elementId, AssetId = added.AssetId });
        }, withSnapshot: true, refresh: true, throwOnFailure: true, withDraft: true);
    }
    [RelayCommand] private Task<bool> ToggleDetailsAsync()
        => RunAsync(() => { Panes.ToggleDetails(); return Task.CompletedTask; }, withSnapshot: true, refresh: true);
    [RelayCommand] private Task ToggleFormatAsync()
        => ShowPaneAsync(SlidesShellPane.Format);

    [RelayCommand] private async Task UndoAsync()
        => await RunAsync(async () => { await _document.EditUndoAsync(); }, withSnapshot: true, refresh: true);

    [RelayCommand] private async Task RedoAsync()
        => await RunAsync(async () => { await _document.EditRedoAsync(); }, withSnapshot: true, refresh: true);

    /// <summary>
    /// Concurrent executions are allowed so repeated Save presses reach RequestSaveAsync, which
    /// merges them into the running pass.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task SaveAsync() => RequestSaveAsync();

    [RelayCommand] private async Task SaveAsAsync() => await SaveToFileAsync(choosePath: true);
    private Task RequestSaveAsync()
    {
        SavePass pass;
        lock (_saveGate)
        {
            // While a pass is active, later requests get the same Done task instead of starting a
            // second save.
            if (_savePass is { } active) return active.Done.Task;
            pass = _savePass = new SavePass();
        }
        return RunSavePassAsync(pass);
    }
    private async Task RunSavePassAsync(SavePass pass)
    {
        try { await SaveToFileAsync(false, pass); }
        finally { lock (_saveGate) if (ReferenceEquals(_savePass, pass)) _savePass = null; pass.Done.TrySetResult(); }
    }
    private async Task SaveToFileAsync(bool choosePath, SavePass? pass = null)
        => await RunAsync(async () =>
    {
        // Save As always asks for a path; plain Save asks only when the document has no file path
        // yet.
        var path = choosePath ? null : _document.FilePath;
        var pickedPath = path is null;
        path ??= await _picker.SaveAsync(Title);
        if (path is null) return;
        // The flush runs only after a picker was shown, and only then.
        if (pickedPath) await FlushAfterPickerAsync();
        if (pass is not null)
            lock (_saveGate)
                if (ReferenceEquals(_savePass, pass)) _savePass = null;
        await SaveFileAsync(path);
        if (_recents is not null) await _recents.RememberAsync(path);
    }, withSnapshot: true, refresh: true);

    private async Task SaveFileAsync(string path)
    {
        // Retries until success or a non-retryable failure. For example, with a two-entry delay
        // table, write failures on attempts 0 and 1 each wait and retry, and a failure on attempt
        // 2 is rewrapped as Io with SaveNotWrittenMessage.
        for (var attempt = 0; ; attempt++)
        {
            try { await _document.SaveAsync(path); return; }
            catch (SlidesException failure) when (MayBeTransient(failure, attempt))
            { await Task.Delay(SaveRetryDelaysMs[attempt]); }
            catch (SlidesException failure) when (IsWriteFailure(failure))
            { throw new SlidesException(SlidesErrorCode.Io, SaveNotWrittenMessage, "io", failure.Status, failure.Function, failure); }
        }
    }

    private static bool IsWriteFailure(SlidesException failure)
        => failure is not SlidesInternalException && failure.Code is SlidesErrorCode.Unknown or SlidesErrorCode.Io;

    private bool MayBeTransient(SlidesException failure, int attempt)
        => attempt < SaveRetryDelaysMs.Length && !_disposed && !_document.IsDisposed && IsWriteFailure(failure);

    [RelayCommand] private async Task OpenAsync()
    { if (!await _navigator.MayReplaceDeckAsync()) return; await RunAsync(async () => await _shell.OpenAsync(_document), withSnapshot: false); }

    private async Task RequireUnchangedOpenSourceAsync(long revision)
    {
        // Checked both before and after the summary read, because edits can begin during the
        // await.
        if (_disposed || HasPendingEditorEdits) throw OpenSourceChanged();
        var current = await ReadNativeSummaryAsync(CancellationToken.None);
        // The open is refused if either the native summary or the document revision no longer
        // matches the revision recorded when opening began.
        if (_disposed || HasPendingEditorEdits || current.Revision != revision || _document.Revision > revision)
            throw OpenSourceChanged();
    }

    private static SlidesException OpenSourceChanged() => new(SlidesErrorCode.Conflict,
        "Your deck changed while the file was opening, so the file was not opened. Save your changes, then open it again.");

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportPowerPointAsync() => ExportAsync(SlidesExportFormat.PowerPoint);
    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportPdfAsync() => ExportAsync(SlidesExportFormat.Pdf);
    private async Task ExportAsync(SlidesExportFormat format)
    {
        string? exportedTo = null;
        // exportedTo is set only after the export call completes, so a cancelled picker or a
        // failed export shows no result toast.
        if (await RunAsync(async () =>
        {
            var path = await _picker.ExportAsync(Title, format);
            if (path is null) return;
            await FlushAfterPickerAsync();
            ShowBusyLabel("Exporting…", true);
            if (format == SlidesExportFormat.PowerPoint) await _document.ExportPptxAsync(path);
            else await _pdf.ExportAsync(_document, path);
            exportedTo = path;
        }, withSnapshot: true, refresh: true) && exportedTo is not null && !_disposed)
            ShowExportResult(format, exportedTo);
    }
    private void ShowExportResult(SlidesExportFormat format, string path)
    {
        // ResultFiles is captured now so the toast's open and reveal actions use the launcher
        // present at export time.
        var files = ResultFiles;
        // The clock is created once, on the first export, and reused after that.
        _exportResultClock ??= new ResultToastClock(ResultToastTimeProvider,
            action => _shell.Dispatch(action), DismissExportResult, 6);
        var result = SlidesExportResult.For(format, path, [], () => files?.Open(path), () => files?.Reveal(path));
        ExportResult = result;
        // The toast hides itself only when the result allows it and results are not set to wait
        // for the person.
        _exportResultClock.Show(result.GoesByItself && !ResultsWaitForThePerson());
    }
    public void DismissExportResult()
    {
        // The timer is stopped before the result is cleared.
        _exportResultClock?.Hide();
        ExportResult = null;
    }
    public void HoldExportResult(bool holding)
        => _exportResultClock?.Hold(holding);
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ChooseLookAsync()
        => await RunAsync(() => _navigator.ShowLooksAsync(_document), withSnapshot: true);
    [RelayCommand(CanExecute = nameof(CanPresent))]
    private async Task RecordAsync() => await RunOutputAsync(() => _shell.RecordAsync(_document));
    [RelayCommand(CanExecute = nameof(CanPresent))]
    private async Task PresentAsync() => await RunOutputAsync(() => _shell.PresentAsync(_document));

    public async Task RehearseAsync() => await RunOutputAsync(() => _shell.RehearseAsync(_document));

    private List<RehearsalValue> _rehearsalResults = [];

    /// <summary>The last rehearsal's time on each slide, kept after the show ends for Details' pace.</summary>
    public IReadOnlyList<RehearsalValue> RehearsalResults => _rehearsalResults;

    /// <summary>
    /// Keeps a finished rehearsal's timings (a copy, since the presenter clears its own rows when
    /// the next rehearsal starts) and opens Details, which reads them back with the deck.
    /// </summary>
    public Task<bool> KeepRehearsalAsync(IEnumerable<RehearsalValue> results)
    {
        // The spread copies the rows, so later changes to the source sequence do not alter the
        // kept results.
        _rehearsalResults = [.. results];
        return ShowDetailsAsync();
    }

    public async Task PresentFromSlideAsync(int slideIndex)
    {
        // Starting from a missing or hidden slide is ignored.
        if (!CanPresentFromSlide(slideIndex)) return;
        await RunOutputAsync(() => _shell.PresentFromAsync(_document, slideIndex));
    }

    public bool CanPresentFromSlide(int slideIndex)
        => CanPresent && _summary.Slides.Any(s => s.Index == slideIndex && !s.Hidden);

    private async Task RunOutputAsync(Func<Task> start)
    {
        // A counter rather than a flag, so overlapping starts nest: two starts give 2, and the bar
        // stays locked until both finish. Each change re-evaluates the bar commands.
        _outputStarts++;
        NotifyBarCommands();
        // The finally decrements even when the start fails, so the bar cannot stay locked.
        try { await RunAsync(start, withSnapshot: true); }
        finally { _outputStarts--; NotifyBarCommands(); }
    }

    public SlidesTextEditRequest? TextEditRequest
    {
        get => _textEditRequest;
        private set => SetProperty(ref _textEditRequest, value);
    }

    public void ConsumeTextEditRequest(SlidesTextEditRequest request)
    { ArgumentNullException.ThrowIfNull(request); if (ReferenceEquals(_textEditRequest, request)) TextEditRequest = null; }

    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private async Task<bool> InsertTextAsync()
    {
        string? inserted = null;
        var ok = await RunAsync(async () =>
        {
            var result = await _document.EditApplyAsync(new EditCommand { Op = "element.insert_text" });
            // The new box is tracked only when the insert reports exactly one new element.
            if (result.NewElementIds.Count == 1) inserted = result.NewElementIds[0];
        }, withSnapshot: true, refresh: true);
        if (ok && inserted is not null)
        {
            // Typing is requested only after a successful insert, so the view starts editing the
            // new box.
            _insertedTextBoxes.Add(inserted);
            TextEditRequest = new SlidesTextEditRequest(inserted, StartTyping: true);
        }
        return ok;
    }

    public async Task InsertTextFromMenuAsync()
    {
        // Checking first keeps the panes unchanged when no slide is selected.
        if (!InsertTextCommand.CanExecute(null)) return;
        Panes.BackToSlides();
        await InsertTextCommand.ExecuteAsync(null);
    }

    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task InsertShapeAsync(string? preset)
        => preset is null ? Task.CompletedTask
            : ApplyEditAsync(new EditCommand { Op = "element.insert_shape", Preset = preset });
    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task<bool> InsertTableAsync()
        => ApplyEditAsync(new EditCommand { Op = "element.insert_table" });
    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task<bool> InsertChartAsync()
        => ApplyEditAsync(new EditCommand { Op = "element.insert_chart" });
    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task<bool> InsertEquationAsync()
        => ApplyEditAsync(new EditCommand { Op = "element.insert_equation" });
    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task InsertImageAsync() => InsertAssetAsync(media: false);
    [RelayCommand(CanExecute = nameof(HasSelectedSlide))]
    private Task InsertMediaAsync() => InsertAssetAsync(media: true);
}
