using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Library;
using RALVALIA.Core.Copy;
using RALVALIA.Core.Licensing;
using RALVALIA.Engine;

namespace RALVALIA.Presentation;

/// <summary>Library state and selected script command availability.</summary>
public sealed partial class LibraryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The known locale of the visible words — this one the shell names explicitly — so the
    /// per-row duration uses its own measure instead of Speak's current speed.
    /// </summary>
    public const string Locale = "en-US";
    private static readonly TimeSpan DurationDelay = TimeSpan.FromMilliseconds(600);
    private static readonly TimeSpan DeleteNoticeTime = TimeSpan.FromSeconds(2.5);

    /// <summary>How long the "Moved to Trash" offer stays before the quieter Deleted View behavior. A binding constant.</summary>
    public static readonly TimeSpan UndoTime = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan AskTime = TimeSpan.FromSeconds(4);
    private readonly IScriptLibrary _library;
    private readonly ITextServices _text;
    private readonly LibrarySearch _search;
    private readonly TimeProvider _clock;
    private readonly Action<Action> _post;
    readonly IProWorkGate _proWork;
    readonly Dictionary<Guid, ScriptRowViewModel> _rows = new();
    readonly HashSet<Guid> _visible = new();
    readonly HashSet<Guid> _durationDirty = new();
    readonly Dictionary<Guid, TrashedScript> _pendingPutBack = new();
    volatile bool _uiClosed;
    readonly ITimer _durationTimer;
    ITimer? _deleteNoticeTimer;
    ITimer? _askTimer;
    ITimer? _undoTimer;
    int _undoGeneration;
    Guid? _movingToTrash;
    string _structure = "";
    bool _loaded;
    bool _initialSelectionResolved;
    bool _scrollToSelection;
    int _deleteNoticeGeneration;

    /// <summary>Creates the Library model with injected file, text, clock, and UI posting services.</summary>
    public LibraryViewModel(
        IScriptLibrary library,
        ITextServices text,
        TimeProvider clock,
        Action<Action> post,
        ScriptTrash? trash = null,
        IProWorkGate?
        proWork = null)
    {
        _proWork = proWork ?? OpenProWorkGate.Instance;
        _library = library;
        _text = text;
        _clock = clock;
        _post = post;
        Trash = trash ?? new ScriptTrash(clock: clock);
        _search = new LibrarySearch(text);
        // The timer starts disarmed and is armed only by UpdateRow. Each tick hops to the UI
        // thread through _post before touching rows.
        _durationTimer = clock.CreateTimer(_ => _post(RunDurations), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        SearchText = "";
        DeleteLockedNotice = "";
        Groups = Array.Empty<ScriptGroupCollection>();
    }

    /// <summary>The deletion offer's own scratch lane.</summary>
    public ScriptTrash Trash { get; }

    /// <summary>The "Moved to Trash" offer showing right now, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsUndo))]
    TrashUndoOffer? _undoOffer;

    /// <summary>Whether the offer is showing: one exists and the surface is not Talk's Now Reading.</summary>
    public bool ShowsUndo => UndoOffer is not null && !IsTalkLive;

    /// <summary>Current date groups and their real ViewModel row collections.</summary>
    public IReadOnlyList<ScriptGroupCollection> Groups { get; private set; }

    /// <summary>Raised after stable date-group collections are replaced.</summary>
    public event EventHandler? GroupsChanged;

    /// <summary>Raised after the library list content changes.</summary>
    public event EventHandler? ScriptsChanged;

    /// <summary>Raised when createing, duplicating, or renaming opens title editing.</summary>
    public event EventHandler? TitleFocusRequested;

    /// <summary>Raised when the selected script should enter Talk's first lockdown step.</summary>
    public event EventHandler? PracticeRunRequested;

    /// <summary>Visible search text.</summary>
    [ObservableProperty] string _searchText = "";

    /// <summary>The no-command single-selection script id.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Selected))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    Guid? _selectedId;

    /// <summary>A short line above the list saying the moment asked for a script. Never persisted.</summary>
    [ObservableProperty] bool _askedForScript;

    /// <summary>
    /// Shortly after a delete command refuses, names why. Never persisted. Transient so
    /// it disappears on its own rather than becoming part of the model.
    /// </summary>
    [ObservableProperty] string _deleteLockedNotice = "";

    /// <summary>False only while Talk is actively reading aloud and therefore Talk is the Library's caller.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    [NotifyPropertyChangedFor(nameof(CanChangeScript))]
    [NotifyPropertyChangedFor(nameof(ChangeBlockedTip))]
    [NotifyPropertyChangedFor(nameof(ShowsUndo))]
    bool _isTalkLive;
    /// <summary>Answers whether Practice Run is unlocked for the current selection.</summary>
    [ObservableProperty]
    bool _practiceRunAvailable;

    /// <summary>Whether the currently selected script can move to Trash right now.</summary>
    public bool CanDelete => !IsTalkLive;
    /// <summary>Whether a row can be selected, new, renamed, duplicated, or moved to the trash.</summary>
    public bool CanChangeScript => !IsTalkLive;
    /// <summary>The short blocked-action reason while a row's right-click command is locked.</summary>
    public string? ChangeBlockedTip => IsTalkLive ? "Available when you stop reading." : null;

    /// <summary>Actual selected script record.</summary>
    public ScriptRecord? Selected => SelectedId is { } id ? Find(id) : null;
    /// <summary>Whether a script is selected.</summary>
    public bool HasSelection => Selected is not null;
    /// <summary>True once the launch-store load has finished.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLibraryEmpty))]
    bool _isLoaded;
    /// <summary>True only after its one launch-store load finds no script records.</summary>
    public bool IsLibraryEmpty => IsLoaded && _library.Scripts.Count == 0;
    /// <summary>True when search finds no shown title.</summary>
    public bool ShowsNoResults => SearchText.Length > 0 && _visible.Count == 0 && !IsLibraryEmpty;

    /// <summary>Returns and clears the one-shot scroll request after a selection choice.</summary>
    public bool TakeScrollToSelection()
    {
        // This is a one-shot request: the first call returns true and later calls return false
        // until a new selection sets it.
        bool requested = _scrollToSelection;
        _scrollToSelection = false;
        return requested;
    }

    /// <summary>Marks the window closed so title durations are no longer computed or applied.</summary>
    public void CloseUi() => _uiClosed = true;

    /// <summary>Stops deferred UI notifications after the Library window closes.</summary>
    public void Dispose()
    {
        // The flag is set first, so duration work already queued or running stops applying results
        // before the timers go away.
        _uiClosed = true;
        _durationTimer.Dispose();
        _deleteNoticeTimer?.Dispose();
        _askTimer?.Dispose();
        _undoTimer?.Dispose();
        _library.Changed -= OnLibraryChanged;
    }

    /// <summary>Loads the serialized library once, then refreshes visible rows from its store truth.</summary>
    public async Task LoadAsync()
    {
        if (_loaded)
        {
            return;
        }

        // The flag is set before the await, so a second call made while the first is still loading
        // returns at once instead of loading twice.
        _loaded = true;
        await _library.LoadAsync();
        // The handler is subscribed only after the store has loaded, so changes raised during the
        // load do not trigger refreshes. The explicit Refresh below covers the loaded state once.
        _library.Changed += OnLibraryChanged;
        IsLoaded = true;
        Refresh();
        RestoreInitialSelection();
    }

    /// <summary>Returns the primitive row contract for a visible script id.</summary>
    public ScriptRowViewModel? FindRow(Guid id) => _rows.GetValueOrDefault(id);

    /// <summary>Whether the script currently matches the search.</summary>
    public bool IsRowVisible(Guid id) => _visible.Contains(id);

    /// <summary>Creates a starter script in the empty draft state and selects it for editing.</summary>
    public void NewScript()
    {
        if (!CanChangeScript) return;
        // The lock check comes first, so a refused change while reading aloud never consults the
        // Pro gate.
        if (!_proWork.Admits(ProWorkDoor.CreateScript, ProWorkPlace.Home)) return;
        ScriptRecord created = _library.Create(
            LibraryTidy.NewTitle(_library.Scripts.Select(existing => existing.Title)),
            "");
        _library.NoteDraft(created.Id);
        Select(created.Id);
        TitleFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Creates an empty script with the Text Prep first-read sample.</summary>
    public void TrySample()
    {
        if (!CanChangeScript) return;
        if (!_proWork.Admits(ProWorkDoor.CreateScript, ProWorkPlace.Home)) return;
        var (title, content) = _text.FirstReadSample();
        Select(_library.Create(title, content).Id);
    }

    /// <summary>The Home calling the Import command's Permitted says: whether the command is unlocked.</summary>
    public bool AdmitsImport() => _proWork.Admits(ProWorkDoor.ImportFile, ProWorkPlace.Home);

    /// <summary>
    /// Opens each imported document as one of its own scripts and selects the last. The caller
    /// supplies the records — the read, fitting, and size check happen before a script lands in
    /// the Library.
    /// </summary>
    public void AddImported(IReadOnlyList<ImportedScript> imported)
    {
        Guid? lastOpened = null;
        foreach (ImportedScript document in imported)
        {
            // Each document becomes its own new script. An empty list creates nothing and leaves
            // the selection unchanged.
            lastOpened = _library.Create(document.Title, document.Content).Id;
        }

        if (lastOpened is { } id)
        {
            Select(id);
        }
    }

    /// <summary>Duplicates the script with a copy title.</summary>
    public void Duplicate(Guid id)
    {
        if (!CanChangeScript) return;
        if (!_proWork.Admits(ProWorkDoor.CreateScript, ProWorkPlace.Home)) return;
        if (Find(id) is not { } script)
        {
            return;
        }

        // A title that reads by its first words is copied as a blank title, so the copy also reads
        // by its words. A real title gets the copy wording.
        string title = LibraryOrder.CopyReadsByFirstWords(script.Title) ? "" : _text.CopyTitle(script.Title);
        Select(_library.Create(title, script.Content).Id);
    }

    /// <summary>Toggles the library-owned pin state.</summary>
    public void TogglePin(Guid id)
    {
        if (Find(id) is { } script)
        {
            _library.SetPinned(id, !script.IsPinned);
        }
    }

    /// <summary>Selects an existing script for title editing.</summary>
    public void Rename(Guid id)
    {
        if (!CanChangeScript) return;
        Select(id);
        TitleFocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The row's Practice Run command: select this script and start the first
    /// lockdown step.</summary>
    public void PracticeRun(Guid id)
    {
        if (!CanChangeScript) return;
        Select(id);
        PracticeRunRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Chooses one script as the selected single target.</summary>
    public void Select(Guid id)
    {
        if (!CanChangeScript)
        {
            // Selection is refused while reading aloud. Re-raising the property makes a bound list
            // snap back to the unchanged selection.
            OnPropertyChanged(nameof(SelectedId));
            return;
        }

        SelectedId = id;
    }

    /// <summary>Applies a native list selection, including clearing it.</summary>
    public void SelectFromList(Guid? id)
    {
        // While reading aloud, a call that keeps the current id still passes. Only an actual
        // change is refused.
        if (!CanChangeScript && id != SelectedId)
        {
            OnPropertyChanged(nameof(SelectedId));
            return;
        }

        SelectedId = id;
    }

    /// <summary>
    /// What removing a script is worth asking before it happens: the script's full title and its
    /// printed size. Null while reading aloud — the view says "Available when you stop reading"
    /// there instead of asking at all, since there is no confirm to offer.
    /// </summary>
    public DeletePrompt? PrepareDelete(Guid id)
    {
        if (IsTalkLive)
        {
            ShowDeleteLockedNotice();
            return null;
        }

        if (Find(id) is not { } script)
        {
            return null;
        }

        return new DeletePrompt(
            id,
            ScriptCopy.MoveToTrashTitle(RowTitleOf(script)),
            FullName(script) + "\nYou can undo this, or put it back from Recently Deleted within 30 days.");
    }

    /// <summary>
    /// Removes a script after View has confirmed it. Ignored while Talk is actively reading
    /// aloud — Home's rule — and unknown ids are ignored.
    /// </summary>
    public void Delete(Guid id)
    {
        // Unknown ids and any delete made while reading aloud are ignored without a notice. The
        // notice comes from PrepareDelete.
        if (IsTalkLive || Find(id) is not { } script)
        {
            return;
        }

        string title = RowTitleOf(script);
        try
        {
            // The Trash copy is written first. If it throws an IOException, the library delete
            // never runs and the script stays.
            Trash.Add(TrashedScript.From(script, title, _clock.GetUtcNow()));
        }
        catch (IOException)
        {
            // An unwritable or locked Trash: say so, take nothing away.
            ShowDeleteNotice("Could not move this script to Trash. Your script is still in the library.");
            return;
        }

        // The Trash write already succeeded, so any earlier half-finished put back of this id is
        // abandoned.
        _pendingPutBack.Remove(id);
        // While this is set, OnSelectedIdChanged skips LeaveScript for the script being deleted,
        // so the script is never saved or left as a draft on its way out.
        _movingToTrash = id;
        try
        {
            if (SelectedId == id)
            {
                // The next selection is chosen before the library delete, while the shown list
                // still contains the script, so its neighbour can be found. ById matches records
                // by Id alone.
                SelectedId = LibraryOrder.SelectionAfterDeleting(script, ShownScripts(), ById.Instance)?.Id;
            }

            _library.Delete(id);
        }
        finally
        {
            _movingToTrash = null;
        }

        // The offer is shown only after the library delete has returned. An IOException from the
        // Trash write returns earlier and never reaches this line.
        OfferUndo(id, title);
    }

    private sealed class ById : IEqualityComparer<ScriptRecord>
    {
        public static readonly ById Instance = new();

        public bool Equals(ScriptRecord? x, ScriptRecord? y) => x?.Id == y?.Id;

        public int GetHashCode(ScriptRecord obj) => obj.Id.GetHashCode();
    }

    /// <summary>Shows the named offer for <see cref="UndoTime"/>, replacing any earlier offer's lifetime.</summary>
    private void OfferUndo(Guid id, string name)
    {
        UndoOffer = new TrashUndoOffer(id, ScriptCopy.MovedToTrash(name));
        // Disposing the old timer may not stop a callback that was already posted. The generation
        // check lets only the newest offer clear itself.
        int generation = ++_undoGeneration;
        _undoTimer?.Dispose();
        _undoTimer = _clock.CreateTimer(
            _ => _post(() =>
            {
                // Only the newest offer's timer may clear it, so an older timer firing late leaves
                // a newer offer showing.
                if (generation == _undoGeneration)
                {
                    UndoOffer = null;
                }
            }),
            null,
            UndoTime,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>Puts back the shown offer's script via <see cref="PutBack"/>.</summary>
    public bool UndoMoveToTrash()
    {
        // Only the entry the Trash marks as undoable is put back. If there is none, the result is
        // false.
        return Trash.Undoable is { } id && PutBack(id);
    }

    /// <summary>Deletes every entry with no undo, offer included — the command's own named "Delete Forever".</summary>
    public void EmptyTrash()
    {
        Trash.Empty();
        // Pending put backs refer to entries that no longer exist, so they are dropped along with
        // the offer.
        _pendingPutBack.Clear();
        UndoOffer = null;
    }

    /// <summary>
    /// Puts the script back under its old id and name, selects it, and takes it out of the lane.
    /// False while Talk is actively reading aloud, or when that id is already live, or when the
    /// library cannot save: the entry is left in the lane so putting it back can be retried.
    /// </summary>
    public bool PutBack(Guid id)
    {
        if (IsTalkLive)
        {
            return false;
        }

        if (Trash.Entries.FirstOrDefault(entry => entry.Id == id) is not { } entry)
        {
            return false;
        }

        // The id is already live only when an earlier put back restored it but saving failed. That
        // retry finishes only for the same pending entry and once saves stop failing.
        if (Find(id) is not null)
        {
            if (!_pendingPutBack.TryGetValue(id, out TrashedScript? pending) ||
                pending != entry ||
                _library.SaveFailing)
            {
                return false;
            }
        }
        else
        {
            _pendingPutBack.Remove(id);
            try
            {
                if (_library.Restore(entry.ToRecord()) is null)
                {
                    return false;
                }

                // The record is back in the library but not saved. It is remembered as pending and
                // left in the Trash, so the next call takes the already-live branch above.
                if (_library.SaveFailing)
                {
                    _pendingPutBack[id] = entry;
                    return false;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return false;
            }
        }

        _pendingPutBack.Remove(id);
        // The entry leaves the Trash only after the record is both restored and saving. This keeps
        // the script recoverable from at least one place.
        Trash.Take(id);
        if (UndoOffer?.Id == id)
        {
            UndoOffer = null;
        }

        Select(id);
        return true;
    }

    /// <summary>
    /// Opens the quieter sibling of the deletion offer: a short line above the list that asks
    /// for a script and goes away on its own.
    /// </summary>
    public void AskForScript()
    {
        AskedForScript = true;
        // Each ask restarts the four-second lifetime rather than stacking timers.
        _askTimer?.Dispose();
        _askTimer = _clock.CreateTimer(
            _ => _post(() => AskedForScript = false),
            null,
            AskTime,
            Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Once, while nothing is selected: the last selected script when it is still there, else the
    /// first shown one, scrolled into view.
    /// </summary>
    private void RestoreInitialSelection()
    {
        if (!LibraryOrder.NeedsInitialSelection(SelectedId is not null, _initialSelectionResolved)
            || LibraryOrder.RestoredSelection(ShownScripts(), script => IdText(script.Id),
                _library.LastSelectedId is { } last ? IdText(last) : null) is not { } restored)
        {
            return;
        }

        _initialSelectionResolved = true;
        _scrollToSelection = true;
        SelectedId = restored.Id;
    }

    private void LeaveScript(Guid id)
    {
        _library.SaveWhenLeaving();
        _library.LeaveDraft(id);
    }

    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        Refresh();
        RestoreInitialSelection();
        // A change that removed the selected script clears the selection, so Selected never points
        // at a missing record.
        if (SelectedId is { } selected && Find(selected) is null)
        {
            SelectedId = null;
        }

        ScriptsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Refresh()
    {
        IReadOnlyList<ScriptRecord> sorted = LibraryOrder.Sorted(_library.Scripts);
        IReadOnlyList<ScriptRecord> filtered = SearchText.Length == 0 ? sorted : _search.Filter(sorted, SearchText);
        _visible.Clear();
        foreach (ScriptRecord script in filtered)
        {
            _visible.Add(script.Id);
        }

        // Rows are pruned against every script, not only the filtered ones. A row hidden by search
        // keeps its cached title, preview and duration for when it shows again.
        HashSet<Guid> live = sorted.Select(static script => script.Id).ToHashSet();
        foreach (Guid id in _rows.Keys.Where(id => !live.Contains(id)).ToList())
        {
            _rows.Remove(id);
        }

        foreach (ScriptRecord script in filtered)
        {
            UpdateRow(script);
        }

        // Groups are built from the filtered list only, every script of which was just given a row
        // by UpdateRow. That guarantees the _rows lookup below succeeds.
        IReadOnlyList<LibraryGroup> groups = LibraryOrder.Groups(filtered, _clock.GetUtcNow());
        string structure = string.Join("|", groups.Select(static group =>
            group.Id + ":" + group.Title + ":" + string.Join(",", group.Scripts.Select(script => script.Id))));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(ShowsNoResults));
        // The structure string lists group ids, titles and row ids in order. When it is unchanged,
        // the existing collections are kept, and only the row objects were updated in place.
        if (structure == _structure)
        {
            return;
        }

        _structure = structure;
        var next = new List<ScriptGroupCollection>();
        foreach (LibraryGroup groupInfo in groups)
        {
            var group = new ScriptGroupCollection(groupInfo.Id, groupInfo.Title);
            foreach (ScriptRecord script in groupInfo.Scripts)
            {
                group.Add(_rows[script.Id]);
            }

            next.Add(group);
        }

        Groups = next;
        GroupsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateRow(ScriptRecord script)
    {
        if (!_rows.TryGetValue(script.Id, out var row))
        {
            // The row's id is set exactly once, here, and never through the model.
            row = new ScriptRowViewModel(script.Id);
            _rows[script.Id] = row;
        }

        // Pin state and word count are cheap, so they are refreshed on every pass. Title, preview
        // and duration are refreshed only when the content revision or the title changed.
        row.IsPinned = script.IsPinned;
        row.WordCountText = LibraryCopy.WordCount(script.WordCount);
        if (row.Basis is { } basis && basis.Revision == script.ContentRevision && basis.Title == script.Title)
        {
            return;
        }

        row.Basis = (script.ContentRevision, script.Title);
        row.Title = RowTitleOf(script);
        row.Preview = RowPreviewOf(script);
        _durationDirty.Add(script.Id);
        // Each change pushes the single timer back, so durations run 600 ms after the last edit
        // rather than once per change.
        _durationTimer.Change(DurationDelay, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The honest title of a script's row: its own name once retitled, its first words while
    /// unnamed. When the text engine fails, the stored title, or the default name when it is blank.
    /// </summary>
    private string RowTitleOf(ScriptRecord script)
    {
        try
        {
            if (!LibraryTidy.IsNumberedDefault(script.Title))
            {
                return _text.RowTitle(script.Title, script.Content);
            }

            string named = _text.RowTitle("New Script", script.Content);
            // The engine is asked with the placeholder name. If it hands the placeholder back
            // unchanged, the content gave no words, so the numbered title itself is shown,
            // trimmed.
            return string.Equals(named, "New Script", StringComparison.Ordinal) ? script.Title.Trim() : named;
        }
        catch (Exception error) when (error is EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // If the engine cannot load or fails, the stored title is used. A blank title falls
            // back to "New Script".
            return script.Title.Length == 0 ? "New Script" : script.Title;
        }
    }

    /// <summary>The row's second quiet line: the first cleaned words, or for an empty script its time alone.</summary>
    private string RowPreviewOf(ScriptRecord script)
    {
        try
        {
            return _text.RowPreview(script.Content) ?? EmptyPreview(script);
        }
        catch (Exception error) when (error is EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // When the engine fails, a script with content shows no preview, while an empty script
            // still shows its creation time.
            return script.Content.Length == 0 ? EmptyPreview(script) : "";
        }
    }

    /// <summary>The time an empty script was made, with the date too when it is not today.</summary>
    private string EmptyPreview(ScriptRecord script)
    {
        TimeZoneInfo zone = _clock.LocalTimeZone;
        DateTimeOffset created = TimeZoneInfo.ConvertTime(script.CreatedAt, zone);
        // "Today" is judged in the clock's local zone for both times. For example, a script made
        // late last night shows date and time, while one made this morning shows time only.
        bool today = created.Date == TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), zone).Date;
        return ScriptCopy.EmptyScriptMadeAt(created.ToString(today ? "t" : "g", CultureInfo.CurrentCulture));
    }

    private void RunDurations()
    {
        // Find drops ids whose scripts were deleted after they were marked. The set is cleared
        // before the work starts, so edits made during it are marked afresh.
        List<ScriptRecord> work = _durationDirty.Select(Find).OfType<ScriptRecord>().ToList();
        _durationDirty.Clear();
        if (work.Count == 0 || _uiClosed)
        {
            return;
        }

        // Stats run off the UI thread. _uiClosed is volatile so this loop sees a close that
        // happened on the UI thread.
        _ = Task.Run(() =>
        {
            foreach (ScriptRecord script in work)
            {
                try
                {
                    // Durations are measured for the fixed Locale, not the current speaking speed.
                    // An engine failure skips only that script.
                    string? text = _text.Stats(script.Content, script.TitleForStage, Locale).Duration.Text;
                    if (_uiClosed)
                    {
                        return;
                    }

                    _post(() =>
                    {
                        if (!_uiClosed)
                        {
                            // ApplyDuration discards the result unless the row's content revision
                            // still matches the one measured, so a slow result never overwrites a
                            // newer edit.
                            ApplyDuration(script.Id, script.ContentRevision, text);
                        }
                    });
                }
                catch (Exception error) when (error is EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                }
            }
        });
    }

    private void ApplyDuration(Guid id, Guid revision, string? text)
    {
        // A row pruned since the work started, or re-based to a newer revision, ignores the
        // result.
        if (_rows.TryGetValue(id, out var row) && row.Basis is { } basis && basis.Revision == revision)
        {
            row.DurationText = text;
        }
    }

    private ScriptRecord? Find(Guid id) => _library.Scripts.FirstOrDefault(script => script.Id == id);

    private IReadOnlyList<ScriptRecord> ShownScripts()
    {
        IReadOnlyList<ScriptRecord> sorted = LibraryOrder.Sorted(_library.Scripts);
        return SearchText.Length == 0 ? sorted : _search.Filter(sorted, SearchText);
    }

    private Guid[] FilteredIds() => ShownScripts().Select(static script => script.Id).ToArray();

    private static string IdText(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>
    /// The full title readable on its own — only when the script was renamed. Untitled reads
    /// by its first words, like every other line in the window.
    /// </summary>
    private string FullName(ScriptRecord script)
    {
        string title = script.Title.Trim();
        return title.Length > 0 && !LibraryOrder.IsDefaultTitle(title) ? script.Title : RowTitleOf(script);
    }

    /// <summary>
    /// Changing or deleting a script cannot land while Talk is actively reading aloud — Home's
    /// rule. The notice names the *reason* on the surface the user is committing on.
    /// </summary>
    private void ShowDeleteLockedNotice() => ShowDeleteNotice("Available when you stop reading.");

    private void ShowDeleteNotice(string notice)
    {
        DeleteLockedNotice = notice;
        int generation = ++_deleteNoticeGeneration;
        _deleteNoticeTimer?.Dispose();
        _deleteNoticeTimer = _clock.CreateTimer(
            _ => _post(() =>
            {
                // The same generation rule applies here: a stale notice timer cannot blank a newer
                // notice.
                if (generation == _deleteNoticeGeneration)
                {
                    DeleteLockedNotice = "";
                }
            }),
            null,
            DeleteNoticeTime,
            Timeout.InfiniteTimeSpan);
    }

    partial void OnSearchTextChanged(string value)
    {
        // Before the launch load, search text only changes the stored value. The first Refresh in
        // LoadAsync applies it.
        if (IsLoaded)
        {
            Refresh();
        }
    }

    partial void OnSelectedIdChanged(Guid? value)
    {
        // Every selection change, including clearing it, is written through as the library's last
        // selection.
        _library.LastSelectedId = value;
        if (AskedForScript && value is not null)
        {
            AskedForScript = false;
        }

        // After a selection while searching, the search text may be rewritten, for example so the
        // chosen script stays visible. It is assigned only when it differs, to avoid a redundant
        // refresh.
        if (SearchText.Length > 0)
        {
            Guid[] filtered = FilteredIds();
            string next = LibraryOrder.SearchAfterSelecting(value, filtered, SearchText);
            if (next != SearchText)
            {
                SearchText = next;
            }
        }
    }

    partial void OnSelectedIdChanged(Guid? oldValue, Guid? newValue)
    {
        if (oldValue is { } leaving && leaving != _movingToTrash)
        {
            // Leaving is posted so the save and draft cleanup run after the selection change has
            // finished. The script being moved to Trash is never left.
            _post(() => LeaveScript(leaving));
        }
    }
}
