using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Library;

namespace RALVALIA.Presentation;

/// <summary>
/// The script editor's store: the open script, its title field, the stats /
/// Tricky spots / hint debounces, and the library writes. Everything runs on
/// the UI thread: the editor posts its events here, and the debounced work
/// goes to a background task whose result is stale-checked against the
/// content version once back.
/// </summary>
public sealed partial class ScriptEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>Stats compute this long after a keystroke (spec § 11).</summary>
    public static readonly TimeSpan StatsDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>Tricky spots wait this long after <i>their</i> keystroke —
    /// scanned against the settled text, each keystroke restarting the
    /// countdown (spec § 11).</summary>
    public static readonly TimeSpan TrickySpotsDelay = TimeSpan.FromSeconds(1);

    /// <summary>The pasted-line-break hint stays visible this long (spec § 11).</summary>
    public static readonly TimeSpan HintDuration = TimeSpan.FromSeconds(3);

    private readonly IScriptLibrary _library;
    private readonly IProWorkGate _proWork;
    private readonly ITextServices _text;
    private readonly ILanguageIdentifier? _language;
    private readonly ISentenceSplitter? _sentences;
    private readonly Func<string, IReadOnlyList<string>, string>? _applySpeechForms;
    private readonly Action<Action> _post;
    private readonly System.Threading.ITimer _statsTimer;
    private readonly System.Threading.ITimer _trickyTimer;
    private readonly System.Threading.ITimer _hintTimer;
    private readonly System.Threading.ITimer _learnTimer;
    private ScriptRecord? _script;
    private string _content = "";
    private int _version;

    /// <summary>Words in the stage text — the too-long notice reads this
    /// count (spec § 14 e).</summary>
    private int? _stageWords;
    private bool _settingTitle;
    private bool _titleEditing;
    private ScriptRecord? _titleUndoBefore;
    private ScriptStats? _lastStats;

    /// <summary>Set once the owning window's UI is gone: posts queued behind
    /// that point never reach the store.</summary>
    private volatile bool _uiClosed;

    /// <summary>The engine reached through the service, or <c>null</c> when
    /// the service is not the in-process one.</summary>
    private static Func<string, IReadOnlyList<string>, string>? SpeechFormsApplierOf(ITextServices text)
        => text is TextServices inProcess ? inProcess.ApplySpeechForms : null;

    public ScriptEditorViewModel(IScriptLibrary library, ITextServices text, TimeProvider clock,
        Action<Action> post, ILanguageIdentifier? language = null,
        ISentenceSplitter? sentences = null, Func<string, IReadOnlyList<string>, string>? applySpeechForms = null,
        RALVALIA.Core.LearnWords.LearnWordsService? learnWords = null,
        RALVALIA.Core.LearnWords.TroubleWordHistory? troubleWords = null,
        IProWorkGate? proWork = null)
    {
        _proWork = proWork ?? OpenProWorkGate.Instance;
        _proWork.Changed += OnProWorkChanged;
        _library = library;
        _text = text;
        _language = language;
        _sentences = sentences;
        _applySpeechForms = applySpeechForms ?? SpeechFormsApplierOf(text);
        // The closed flag is checked twice: once before queuing, and again when the action runs,
        // so posts already queued when the window closes are dropped instead of touching the
        // store.
        _post = action => { if (!_uiClosed) post(() => { if (!_uiClosed) action(); }); };
        _statsTimer = clock.CreateTimer(_ => _post(StartMeasure), null,
            System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        _trickyTimer = clock.CreateTimer(_ => _post(StartTrickySpots), null,
            System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        _hintTimer = clock.CreateTimer(_ => _post(DismissHint), null,
            System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        _learnTimer = clock.CreateTimer(_ => _post(() => _ = RefreshLearnWordsAsync()), null,
            System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        if (learnWords is not null)
        {
            LearnWords = new RALVALIA.Presentation.LearnWords.LearnWordsViewModel(learnWords, troubleWords);
            LearnWords.PropertyChanged += OnLearnWordsChanged;
        }
        TitleText = "";
        WordsText = "";
        DurationText = "";
        AttentionText = "";
        TrickySpots = Array.Empty<TrickySpot>();
        DocumentTools = Array.Empty<DocumentToolRow>();
        Outline = Array.Empty<OutlineHeading>();
        SpeechLocale = "en-US";
        _library.Changed += OnLibraryChanged;
    }

    /// <summary>Raised once a script, or the empty state, is shown.</summary>
    public event EventHandler? ScriptShown;

    /// <summary>A committed title change: the undo action restores the state
    /// before the edit, the redo action the state after it.</summary>
    public event Action<Action, Action>? TitleUndoRequested;

    /// <summary>Co-owner override for restoring a title-undo state. Defaults
    /// to the library.</summary>
    public Action<ScriptRecord>? RestoreTitleState { get; set; }

    /// <summary>Asks the shell to select the first script a split created.</summary>
    public event Action<Guid>? SelectRequested;

    [ObservableProperty] public partial string TitleText { get; set; }

    /// <summary>The pasted-line-break hint row's visibility (spec § 11): shown
    /// when a paste into the title contains a break, auto-dismissed after a
    /// few seconds.</summary>
    [ObservableProperty] public partial bool HintVisible { get; set; }

    /// <summary>The script reads locked: every edit is refused and the bands
    /// say so. It follows <see cref="TalkLocked"/> or
    /// <see cref="LicenceLocked"/>; <see cref="CanEdit"/> folds it in for
    /// display.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(CanEdit), nameof(HasDocumentTools), nameof(HasAttention), nameof(ShowTrickySpotsItem))]
    public partial bool IsLocked { get; set; }

    /// <summary>Talk's lock: the box may hold the text, but every edit is
    /// refused.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsLicenceLockLine))]
    public partial bool TalkLocked { get; set; }

    /// <summary>The licence lock: set when a script opens while Pro work is
    /// locked, and returned to false on the UI queue once the gate opens.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsLicenceLockLine))]
    public partial bool LicenceLocked { get; set; }

    public bool ShowsLicenceLockLine => LicenceLocked && !TalkLocked;

    public string LicenceLockLine => "Editing needs RALVALIA Pro. You can still open and export your work.";

    public string LicenceLockAction => "See Plans…";

    public void ShowLicenceOptions()
        => _proWork.Admits(RALVALIA.Core.Licensing.ProWorkDoor.EditScript, ProWorkPlace.Home);

    private void OnProWorkChanged() => _post(() =>
    {
        if (LicenceLocked && !_proWork.IsLocked) LicenceLocked = false;
    });

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScript), nameof(CanEdit))]
    public partial Guid? ScriptId { get; set; }

    /// <summary>The body text the TextBox binds (spec § 4.6). This model only
    /// ever receives edits through <see cref="ContentEdited"/>.</summary>
    public string Content => _content;

    [ObservableProperty] public partial string WordsText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDuration))] public partial string DurationText { get; set; }

    /// <summary>The band's one tag (spec § 7): at most one fact at a time,
    /// too long ▸ other language ▸ Tricky spots.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasAttention), nameof(ShowTooLong), nameof(ShowOtherLanguage),
         nameof(ShowTrickySpotsItem))]
    public partial EditorAttentionKind Attention { get; set; }

    [ObservableProperty] public partial string AttentionText { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDocumentTools))]
    public partial IReadOnlyList<DocumentToolRow> DocumentTools { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTrickySpotsItem))]
    public partial IReadOnlyList<TrickySpot> TrickySpots { get; set; }
    [ObservableProperty] public partial bool SaveFailing { get; set; }
    [ObservableProperty] public partial IReadOnlyList<OutlineHeading> Outline { get; set; }

    /// <summary>The app's speech locale, fed in by the view (the client owns
    /// settings).</summary>
    public string SpeechLocale { get; set; }

    /// <summary>
    /// Stage-text phrase pre-fill candidates from the last completed
    /// <c>ScriptStats</c>; empty until the stats have computed.
    /// </summary>
    public IReadOnlyList<SpeechFormSuggestion> SpeechForms => _lastStats?.SpeechForms ?? Array.Empty<SpeechFormSuggestion>();

    public bool HasScript => ScriptId is not null;

    public bool CanEdit => HasScript && !IsLocked;
    public bool HasDuration => DurationText.Length > 0;

    public bool HasAttention => Attention != EditorAttentionKind.None;
    public bool ShowTooLong => Attention == EditorAttentionKind.TooLong;
    public bool ShowOtherLanguage => Attention == EditorAttentionKind.OtherLanguage;
    public bool ShowTrickySpotsItem => Attention == EditorAttentionKind.TrickySpots && !IsLocked;
    public bool HasDocumentTools => !IsLocked && DocumentTools.Count > 0;

    public string TrickySpotsText => EditorMeta.TrickySpotsText(TrickySpots.Count);

    /// <summary>The open script, or null — the view reads <c>IsTypedTitle</c>
    /// to style the title line.</summary>
    public ScriptRecord? Current => _script;

    public RALVALIA.Presentation.LearnWords.LearnWordsViewModel? LearnWords { get; }

    public bool LearnWordsReady => CanEdit && (LearnWords?.Ready ?? false);
    public bool LearnWordsBannerVisible => CanEdit && (LearnWords?.BannerVisible ?? false);
    public string LearnWordsBannerTitle => LearnWords?.BannerTitle ?? "";

    public Task RefreshLearnWordsAsync()
    {
        if (LearnWords is null || _script is null || IsLocked)
            return Task.CompletedTask;
        var id = _script.Id;
        var version = _version;
        var typedTitle = _library.Scripts.FirstOrDefault(s => s.Id == id)?.TitleForStage;
        return LearnWords.RefreshAsync(_content, typedTitle,
            () => !IsLocked && _version == version && _script?.Id == id);
    }

    private void OnLearnWordsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(LearnWordsReady));
        OnPropertyChanged(nameof(LearnWordsBannerVisible));
        OnPropertyChanged(nameof(LearnWordsBannerTitle));
    }

    // --- opening a script -----------------------------------------------

    /// <summary>
    /// Show the named script, or the ready state when <paramref name="id"/> is
    /// null or names a script no longer in the library (spec § 4.1).
    /// </summary>
    public void ShowScript(Guid? id)
    {
        // Re-showing the open script is a no-op, so its pending title edit, debounces and notices
        // survive a repeated selection. A null id always falls through and resets to the ready
        // state.
        if (id == _script?.Id && id is not null) return;
        // This must run while _script still names the old script, or the pending title would be
        // committed against the newly selected one.
        CommitTitle(); // the old script's pending title — before _script moves
        _titleEditing = false;
        // Every background answer captured the version when it started, and it applies only while
        // the version still matches. Bumping it here drops answers that were computed for the
        // previous script.
        _version++; // every queued measure / Tricky spot answer is stale now
        _stageWords = null;
        _lastStats = null;
        _script = id is null ? null : _library.Scripts.FirstOrDefault(s => s.Id == id);
        // The licence lock is taken only at open time. The ready state never locks, and a later
        // gate change only ever clears this flag (see OnProWorkChanged).
        LicenceLocked = _script is not null && _proWork.IsLocked;
        ScriptId = _script?.Id;
        _content = _script?.Content ?? "";
        LearnWords?.Reset();
        // SetTitleText suppresses OnTitleTextChanged, so loading the title is not treated as a
        // keystroke and writes nothing to the library.
        SetTitleText(_script?.Title ?? "");
        HintVisible = false;
        TrickySpots = Array.Empty<TrickySpot>();
        Outline = Array.Empty<OutlineHeading>();
        DocumentTools = Array.Empty<DocumentToolRow>();
        Attention = EditorAttentionKind.None;
        AttentionText = "";
        DurationText = "";
        // Until the first stats run completes, the words figure shows the library record's count,
        // so the band is not blank while the measure is pending.
        WordsText = _script is null ? "" : EditorMeta.WordsText(_script.WordCount, System.Globalization.CultureInfo.CurrentCulture);
        SaveFailing = _library.SaveFailing;
        ScriptShown?.Invoke(this, EventArgs.Empty);
        if (_script is not null)
        {
            // A zero due time measures right away on open, while the Tricky spots scan still waits
            // its full delay.
            _statsTimer.Change(TimeSpan.Zero, System.Threading.Timeout.InfiniteTimeSpan);
            _trickyTimer.Change(TrickySpotsDelay, System.Threading.Timeout.InfiniteTimeSpan);
            _learnTimer.Change(TimeSpan.FromMilliseconds(600), System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    // --- the body --------------------------------------------------------

    /// <summary>A body edit from the TextBox: store it, arm the debounces.</summary>
    public void ContentEdited(string content)
    {
        // An ordinal-equal echo from the TextBox is ignored, so it neither bumps the version nor
        // writes to the library.
        if (_script is null || IsLocked || string.Equals(content, _content, StringComparison.Ordinal)) return;
        _content = content;
        LearnWords?.Reset();
        // Raising the version here discards any stats or Tricky spots run that is still in flight
        // for the previous text.
        _version++;
        _stageWords = null;
        _library.UpdateContent(_script.Id, content);
        // Each Change call restarts its countdown, so with steady typing a measure runs only after
        // StatsDelay of quiet.
        _statsTimer.Change(StatsDelay, System.Threading.Timeout.InfiniteTimeSpan);
        _trickyTimer.Change(TrickySpotsDelay, System.Threading.Timeout.InfiniteTimeSpan);
        _learnTimer.Change(TimeSpan.FromMilliseconds(600), System.Threading.Timeout.InfiniteTimeSpan);
    }

    // --- title edits -----------------------------------------------------

    /// <summary>
    /// Commit a pending title edit (spec § 4.3): the text is folded by the
    /// engine, the typed-title marker follows whether the text is a typed
    /// title, and only a change re-arms the measure. A changed title raises
    /// <see cref="TitleUndoRequested"/>; <see cref="ShowScript"/> commits a
    /// pending edit before selection moves away.
    /// </summary>
    public void CommitTitle()
    {
        // With no title edit pending this is a no-op, so ShowScript can call it unconditionally.
        if (!_titleEditing || _script is null) return;
        _titleEditing = false;
        var before = _titleUndoBefore;
        _titleUndoBefore = null;
        var current = _library.Scripts.FirstOrDefault(s => s.Id == _script.Id);
        if (current is null) return;
        // A null result from the engine means the title is kept as typed.
        var folded = _text.TitleCommitted(current.Title) ?? current.Title;
        var typed = EditorMeta.IsTypedTitle(folded);
        // The library is written only when the folded text or the typed-title marker actually
        // changes. A commit that changes nothing leaves the version and the measures alone.
        if (!string.Equals(current.Title, folded, StringComparison.Ordinal)
            || !string.Equals(current.TypedTitle, typed ? folded : null, StringComparison.Ordinal))
        {
            _library.CommitTitle(current.Id, folded, typed);
            SetTitleText(folded);
            _version++;
            _stageWords = null;
            _statsTimer.Change(TimeSpan.Zero, System.Threading.Timeout.InfiniteTimeSpan);
            LearnWords?.Reset();
            _learnTimer.Change(TimeSpan.FromMilliseconds(600), System.Threading.Timeout.InfiniteTimeSpan);
        }
        var after = _library.Scripts.FirstOrDefault(s => s.Id == current.Id);
        // An undo step is raised only when the title differs from the snapshot taken at the first
        // keystroke. Typing that returns to the starting title registers nothing.
        if (before is not null && after is not null && !string.Equals(before.Title, after.Title, StringComparison.Ordinal))
            TitleUndoRequested?.Invoke(() => ApplyTitleUndo(before), () => ApplyTitleUndo(after));
    }

    private void ApplyTitleUndo(ScriptRecord state)
    {
        // An undo or redo that arrives after the editor has locked, moved to another script, or
        // lost the script from the library is ignored.
        if (IsLocked || _script?.Id != state.Id || !_library.Scripts.Any(script => script.Id == state.Id)) return;
        var restore = RestoreTitleState;
        if (restore is not null) restore(state);
        else _library.CommitTitle(state.Id, state.Title, string.Equals(state.Title, state.TypedTitle, StringComparison.Ordinal));
        _titleEditing = false;
        _titleUndoBefore = null;
        SetTitleText(state.Title);
        _version++;
        _stageWords = null;
        _statsTimer.Change(TimeSpan.Zero, System.Threading.Timeout.InfiniteTimeSpan);
        LearnWords?.Reset();
        _learnTimer.Change(TimeSpan.FromMilliseconds(600), System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void SetTitleText(string value)
    {
        _settingTitle = true;
        // The flag is cleared in finally, so an exception thrown by a change handler cannot leave
        // later user keystrokes suppressed.
        try { TitleText = value; } finally { _settingTitle = false; }
    }

    partial void OnTitleTextChanged(string oldValue, string newValue)
    {
        if (_settingTitle || _script is null || IsLocked) return;
        // If the record has left the library, the comparison falls back to the title held in the
        // open snapshot.
        var committed = _library.Scripts.FirstOrDefault(s => s.Id == _script.Id)?.Title ?? _script.Title;
        if (string.Equals(newValue, committed, StringComparison.Ordinal)) return;
        // Restoring the old text here re-enters this handler, but _settingTitle makes that pass a
        // no-op before the commit runs.
        if (EditorMeta.IsLineBreak(oldValue, newValue))
        {
            // A line break arrived: the committed title is the old
            // single-line string.
            SetTitleText(oldValue);
            CommitTitle();
            return;
        }
        // A non-null answer means the engine replaced the typed text, so the raw value is never
        // written to the library.
        if (_text.TitleEdited(oldValue, newValue, committed) is { } edited)
        {
            // The engine rewrote the field — show the hint for a non-empty result.
            SetTitleText(edited);
            // An empty rewrite shows no hint.
            if (edited.Length > 0) ShowHint();
            return;
        }
        DismissHint();
        // The undo snapshot is captured only on the first keystroke of an edit session, so it
        // holds the state from before the whole edit.
        if (!_titleEditing) _titleUndoBefore = _library.Scripts.FirstOrDefault(s => s.Id == _script.Id) ?? _script;
        _titleEditing = true;
        // Per keystroke; CommitTitle runs only on a commit trigger or when
        // selection leaves the script.
        _library.CommitTitle(_script.Id, newValue, false);
    }

    partial void OnIsLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(LearnWordsReady));
        OnPropertyChanged(nameof(LearnWordsBannerVisible));
        // While locked, the learn-words refresh is stopped. Unlocking re-arms it along with the
        // Tricky spots scan.
        if (value) _learnTimer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        else _learnTimer.Change(TimeSpan.FromMilliseconds(600), System.Threading.Timeout.InfiniteTimeSpan);
        // The document tool rows are rebuilt from the last stats, because the rows depend on the
        // lock state.
        if (_lastStats is not null) DocumentTools = EditorMeta.DocumentToolRows(_lastStats, value);
        if (!value)
        {
            _trickyTimer.Change(TrickySpotsDelay, System.Threading.Timeout.InfiniteTimeSpan);
            return;
        }
        // Locking clears the Tricky spots list, and the change handler then drops that tag from
        // the attention band.
        TrickySpots = Array.Empty<TrickySpot>();
        DismissHint();
    }

    /// <summary>
    /// IsLocked is the OR of both locks, so clearing one lock leaves the editor locked while the
    /// other still holds.
    /// </summary>
    partial void OnTalkLockedChanged(bool value) => IsLocked = value || LicenceLocked;

    partial void OnLicenceLockedChanged(bool value) => IsLocked = value || TalkLocked;

    partial void OnTrickySpotsChanged(IReadOnlyList<TrickySpot> value)
    {
        OnPropertyChanged(nameof(TrickySpotsText));
        UpdateAttention(_lastStats);
    }

    // --- the debounced measures ------------------------------------------

    private void ShowHint()
    {
        HintVisible = true;
        _hintTimer.Change(HintDuration, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private void DismissHint()
    {
        _hintTimer.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        HintVisible = false;
    }

    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        SaveFailing = _library.SaveFailing;
        // Until the stats have computed, the words figure follows the
        // library's record.
        if (_script is not null && _lastStats is null)
        {
            var record = _library.Scripts.FirstOrDefault(s => s.Id == _script.Id);
            if (record is not null)
            {
                WordsText = EditorMeta.WordsText(record.WordCount, System.Globalization.CultureInfo.CurrentCulture);
            }
        }
    }

    private void StartMeasure()
    {
        // The script, version, text, title and locale are captured on the UI thread, because the
        // background task must not read mutable fields.
        var script = _script;
        if (script is null) return;
        var version = _version;
        var content = _content;
        var typedTitle = _library.Scripts.FirstOrDefault(s => s.Id == script.Id)?.TitleForStage;
        var locale = SpeechLocale;
        Task.Run(() =>
        {
            ScriptStats stats;
            int? stageWords = null;
            try
            {
                // The engine calls run in the background; a failure keeps
                // the band's last valid values until a later debounced run
                // (spec § 14 c).
                stats = _text.Stats(content, typedTitle, locale);
                if (_language is not null && _sentences is not null)
                {
                    try
                    {
                        var notice = LanguageNotice.EditorNotice(
                            _text.StageText(content, typedTitle), locale, _language, _sentences);
                        stats = stats with { OtherLanguage = notice?.Locale, OtherLanguageName = notice?.LanguageName };
                    }
                    // Advisory only — a failed identifier keeps the stats as measured.
                    catch (Exception ex) when (ex is Engine.TextServiceException or Engine.EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                    {
                    }
                }
                // The stage-text word count is read here, off the UI thread.
                if (EditorMeta.MeasuresStageWords(stats.Words))
                    stageWords = _text.StageWords(content, typedTitle);
            }
            catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException
                or EntryPointNotFoundException or ArgumentException)
            {
                // An engine failure posts nothing, so the band keeps its last valid values.
                return; // keep last valid values until a later run
            }
            _post(() =>
            {
                // Stale work is dropped.
                if (version == _version && _script?.Id == script.Id) ApplyStats(stats, stageWords);
            });
        });
    }

    private void ApplyStats(ScriptStats stats, int? stageWords)
    {
        _lastStats = stats;
        _stageWords = stageWords;
        WordsText = EditorMeta.WordsText(stats.Words, System.Globalization.CultureInfo.CurrentCulture);
        DurationText = stats.Duration.Text.Length == 0 ? "" : "· " + RALVALIA.Core.Copy.ScriptCopy.EstimatedDuration(stats.Duration.Text);
        Outline = stats.Outline;
        DocumentTools = EditorMeta.DocumentToolRows(stats, IsLocked);
        UpdateAttention(stats);
    }

    private void UpdateAttention(ScriptStats? stats)
    {
        // The too-long notice needs a measured stage count above 15000. A null count, meaning not
        // yet measured, never triggers it.
        var tooLong = _stageWords is { } words && words > 15000;
        var attention = EditorMeta.PickAttention(tooLong, stats?.OtherLanguageName is not null,
            IsLocked ? 0 : TrickySpots.Count);
        AttentionText = attention switch
        {
            EditorAttentionKind.TooLong => EditorMeta.TooLongText(15000, System.Globalization.CultureInfo.CurrentCulture),
            EditorAttentionKind.OtherLanguage => EditorMeta.OtherLanguageText(stats?.OtherLanguageName ?? ""),
            EditorAttentionKind.TrickySpots => EditorMeta.TrickySpotsText(TrickySpots.Count),
            _ => "",
        };
        Attention = attention;
    }

    private void StartTrickySpots()
    {
        var script = _script;
        if (script is null || IsLocked) return;
        var version = _version;
        var content = _content;
        var locale = SpeechLocale;
        Task.Run(() =>
        {
            IReadOnlyList<TrickySpot> marks;
            try
            {
                marks = _text.TrickySpots(content, locale);
            }
            catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException
                or EntryPointNotFoundException or ArgumentException)
            {
                return;
            }
            _post(() =>
            {
                // IsLocked is checked again on return, because a lock may have landed while the
                // scan was running.
                if (version == _version && _script?.Id == script.Id && !IsLocked) TrickySpots = marks;
            });
        });
    }

    /// <summary>
    /// Replace the stage text with the computed Speech forms named by
    /// <paramref name="ids"/> (spec § 11). The surface feeds the result
    /// through <c>ContentEdited</c>. Null when nothing can be applied.
    /// </summary>
    public string? ApplySpeechForms(IReadOnlyList<string> ids)
    {
        // Null means nothing was applied: no script is open, the editor is locked, no ids were
        // given, or there is no engine to apply them.
        if (_script is null || IsLocked || ids.Count == 0 || _applySpeechForms is not { } apply) return null;
        try { return apply(_content, ids); }
        // An engine failure — the surface alerts, the text stays exactly as it was.
        catch (Exception ex) when (ex is Engine.TextServiceException or Engine.EngineException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
    }

    /// <summary>
    /// Plan a body split (spec § 11): the planner runs off the UI thread over
    /// the script's title and current body. Empty when no script is open.
    /// </summary>
    public Task<IReadOnlyList<(string Title, string Content)>> PlanSplitAsync()
    {
        var script = _script;
        if (script is null)
            return Task.FromResult<IReadOnlyList<(string, string)>>(Array.Empty<(string, string)>());
        // A numbered default title is replaced with "New Script" as the basis for the part titles.
        var title = RALVALIA.Core.Library.LibraryTidy.IsNumberedDefault(script.Title) ? "New Script" : script.Title;
        var content = _content;
        var typed = script.TitleForStage;
        return Task.Run(() => _text.SplitParts(title, content, typed));
    }

    /// <summary>
    /// Create the confirmed split parts — plan order — and ask for the first
    /// one to be selected (spec § 11).
    /// </summary>
    public void ApplySplit(IReadOnlyList<(string Title, string Content)> parts)
    {
        // The licence gate is consulted only when there is something to create. An empty plan
        // creates nothing and asks no question.
        if (parts.Count > 0
            && !_proWork.Admits(RALVALIA.Core.Licensing.ProWorkDoor.CreateScript, ProWorkPlace.Home)) return;
        Guid? first = null;
        foreach (var (title, content) in parts)
        {
            var record = _library.Create(title, content);
            // Only the first created id is kept, and parts are created in plan order.
            first ??= record.Id;
        }
        if (first is { } selected) SelectRequested?.Invoke(selected);
    }

    /// <summary>The body after the engine's markdown clean-up pass
    /// (spec § 9).</summary>
    public string CleanedContent() => _text.CleanMarkdown(_content);

    /// <summary>The shell stops routing UI posts once this window is gone —
    /// queued posts then drain silently instead of touching the torn-down
    /// view.</summary>
    public void CloseUi() => _uiClosed = true;

    // --- lifecycle --------------------------------------------------------

    public void Dispose()
    {
        // The closed flag is set first, so a timer callback that races with disposal posts
        // nothing.
        _uiClosed = true;
        _library.Changed -= OnLibraryChanged;
        _proWork.Changed -= OnProWorkChanged;
        _statsTimer.Dispose();
        _trickyTimer.Dispose();
        _hintTimer.Dispose();
        _learnTimer.Dispose();
        if (LearnWords is not null) LearnWords.PropertyChanged -= OnLearnWordsChanged;
    }
}
