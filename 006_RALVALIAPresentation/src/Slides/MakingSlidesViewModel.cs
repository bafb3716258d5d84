/*
 * Turns a talk into slide drafts one paragraph at a time while showing progress tiles, then builds
 * a new document from the drafts and opens it in the editor. StartAsync parses paragraphs and
 * drafts each with the core writer. It rewrites qualifying paragraphs with the smart service when
 * one is present, and renders a small preview per tile. Each run owns a CancellationTokenSource
 * and a version number. CancelAsync and Dispose bump the version and cancel, so the IsCurrent
 * checks after every await let a superseded run return without touching state. A failure in the
 * current run sets HasFailed, which enables TryAgainCommand.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>Drafts one visible slide at a time before handing the transaction to the editor.</summary>
public sealed class MakingSlidesViewModel : ObservableObject, IDisposable
{
    const int MaximumSlides = 2_000;
    readonly ISlidesCore _core;
    readonly ISlidesNavigator _navigator;
    /// <summary>
    /// Invoked only after the editor has been shown with the new document.
    /// </summary>
    readonly Action? _accepted;
    readonly SmartSlidesService? _smart;
    CancellationTokenSource? _run;
    /// <summary>
    /// _version identifies the live run; any increment makes every older run stale.
    /// </summary>
    int _version, _total;
    bool _isRunning, _hasFailed, _disposed;
    string? _failureReason;
    /// <summary>
    /// _made and _previews grow in step, one entry per finished paragraph, and tiles read both by
    /// index.
    /// </summary>
    readonly List<SlideDraft> _made = new();
    readonly List<DisplayList> _previews = new();
    public ObservableCollection<MakingSlideTile> VisibleTiles { get; } = new();
    public MakingSlidesViewModel(ISlidesCore core, ISlidesNavigator navigator, string talk, string look, Action? accepted = null, SmartSlidesService? smart = null)
    {
        _core = core; _navigator = navigator; Talk = talk; Look = look; _accepted = accepted; _smart = smart;
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => !_disposed);
        TryAgainCommand = new AsyncRelayCommand(StartAsync, () => !_disposed && HasFailed && !IsRunning && CanRetry);
    }
    public string Talk { get; }
    public string Look { get; }
    public IAsyncRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand TryAgainCommand { get; }
    public bool IsRunning { get => _isRunning; private set { SetProperty(ref _isRunning, value); TryAgainCommand.NotifyCanExecuteChanged(); } }
    public bool HasFailed { get => _hasFailed; private set { SetProperty(ref _hasFailed, value); TryAgainCommand.NotifyCanExecuteChanged(); } }
    public string FailureMessage => _failureReason ?? "Your talk is safe. Try again, or go back to your talk.";
    /// <summary>
    /// Retry is disabled once a talk exceeds the slide limit, since rerunning would stop at the
    /// same check.
    /// </summary>
    public bool CanRetry => Total <= MaximumSlides;
    public int Total { get => _total; private set { if (!SetProperty(ref _total, value)) return; OnPropertyChanged(nameof(CanRetry)); TryAgainCommand.NotifyCanExecuteChanged(); } }
    public int CompletedCount => _made.Count;
    /// <summary>
    /// At least 1, so the progress range is not zero while Total is 0.
    /// </summary>
    public int ProgressMaximum => Math.Max(Total, 1);
    public string ProgressLine => $"{CompletedCount} of {Total}";
    public async Task StartAsync()
    {
        if (_disposed || IsRunning) return;
        var cancellation = new CancellationTokenSource();
        int version;
        try
        {
        _run = cancellation;
        version = ++_version;
        ISlidesDocument? owned = null;
        // State is reset before the first await, so tiles and progress show an empty run at once.
        IsRunning = true; HasFailed = false; SetFailureReason(null); _made.Clear(); _previews.Clear(); Total = 0; UpdateTiles();
        _smart?.BeginDeck();
        // Cancellation of a superseded run returns quietly. Any other exception, including a
        // cancellation while still current, sets HasFailed only if this run is still current.
        try
        {
            var parse = await _core.TalkParagraphsAsync(Talk, cancellation.Token);
            if (!IsCurrent(version, cancellation)) return;
            Total = parse.Paragraphs.Count; UpdateTiles();
            // An empty talk returns to the composer instead of producing an empty deck.
            if (Total == 0) { await _navigator.ShowComposerAsync(Talk, Look); return; }
            if (Total > MaximumSlides)
            {
                SetFailureReason($"This talk has {Total:N0} ideas. A presentation can contain up to {MaximumSlides:N0} slides. Your talk is safe. Go back and divide it into shorter talks.");
                HasFailed = true;
                return;
            }
            foreach (var paragraph in parse.Paragraphs)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                var quick = (await _core.WriterDraftAsync(paragraph.Text, paragraph.Index, Look, cancellation.Token)).Draft;
                if (!IsCurrent(version, cancellation)) return;
                // The smart rewrite is tried only for "points" drafts of 40 to 2,500 characters
                // with at least 20 whitespace-separated words containing a letter or digit. A null
                // separator array makes Split break on whitespace.
                bool spendLocalBudget = quick.Layout == "points" && paragraph.Text.Length is >= 40 and <= 2500
                    && paragraph.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Count(word => word.Any(char.IsLetterOrDigit)) >= 20;
                var studied = _smart is not null && spendLocalBudget
                    ? await _smart.WriteAsync(paragraph.Text, quick, cancellation.Token)
                    : null;
                if (!IsCurrent(version, cancellation)) return;
                // A null rewrite falls back to the quick draft.
                var draft = studied ?? quick;
                if (!IsCurrent(version, cancellation)) return;
                var previewRequest = new DraftPreviewRequest { Draft = draft, Look = Look, Scale = 0.09375 };
                var previewJson = await _core.CallAsync("writer.draft_preview", JsonSerializer.Serialize(previewRequest, SlidesJsonContext.Default.DraftPreviewRequest), cancellation.Token);
                if (!IsCurrent(version, cancellation)) return;
                // A null result becomes a JsonException, which the catch below reports as a
                // failure.
                var preview = JsonSerializer.Deserialize<DisplayList>(previewJson, SlidesJsonContext.Default.DisplayList) ?? throw new JsonException("Missing draft preview.");
                _made.Add(draft); _previews.Add(preview); UpdateTiles();
            }
            cancellation.Token.ThrowIfCancellationRequested();
            // The document is held in owned, so the finally block disposes it if anything fails
            // before the editor takes it.
            owned = await _core.NewAsync(null, cancellation.Token);
            if (!IsCurrent(version, cancellation)) return;
            await owned.DeckFromDraftsAsync(new DeckFromDraftsRequest { Talk = Talk, Look = Look, Drafts = _made.ToList() }, cancellation.Token);
            if (!IsCurrent(version, cancellation)) return;
            await _navigator.ShowEditorAsync(owned, null);
            // Ownership passes to the editor; clearing owned keeps the finally block from
            // disposing it.
            owned = null;
            _accepted?.Invoke();
        }
        catch (OperationCanceledException) when (!IsCurrent(version, cancellation)) { return; }
        catch (Exception) { if (IsCurrent(version, cancellation)) HasFailed = true; }
        finally
        {
            owned?.Dispose();
            // A newer run may already have replaced _run, so only this attempt's own source is
            // cleared; the outer finally disposes it.
            if (ReferenceEquals(_run, cancellation)) _run = null;
            // IsRunning belongs to the newest run, so a stale run leaves it alone.
            if (version == _version) IsRunning = false;
        }
        }
        finally { cancellation.Dispose(); }
    }
    void UpdateTiles()
    {
        VisibleTiles.Clear();
        // Tiles show the page of eight that holds the slide being written. With Total 20 and 9
        // done, selected is 9, giving page 1 and tiles 8 to 15, with tile 8 complete and tile 9
        // current. Once all 20 are done, selected is capped at 19, which shows tiles 16 to 19.
        int selected = Math.Min(CompletedCount, Math.Max(Total - 1, 0));
        int page = selected / 8;
        int upper = Math.Min(Total, (page + 1) * 8);
        for (int index = page * 8; index < upper; index++)
        {
            bool complete = index < _made.Count, current = index == _made.Count;
            // Tiles past the current one are blank and have no preview.
            VisibleTiles.Add(new MakingSlideTile(complete ? $"Slide {index + 1}: {_made[index].Title}" : current ? "Writing the next slide" : "", current, index < _previews.Count ? _previews[index] : null));
        }
        OnPropertyChanged(nameof(CompletedCount)); OnPropertyChanged(nameof(ProgressMaximum)); OnPropertyChanged(nameof(ProgressLine));
    }
    /// <summary>
    /// Bumping _version before cancelling makes the running loop see itself as stale, so after this
    /// reset it neither sets HasFailed nor clears IsRunning.
    /// </summary>
    Task CancelAsync()
    { _version++; _run?.Cancel(); IsRunning = false; HasFailed = false; SetFailureReason(null); _made.Clear(); _previews.Clear(); Total = 0; UpdateTiles(); return _navigator.ShowComposerAsync(Talk, Look); }

    void SetFailureReason(string? reason)
    {
        _failureReason = reason;
        OnPropertyChanged(nameof(FailureMessage));
    }
    /// <summary>
    /// Invalidates the live run the same way as CancelAsync but without navigating; that run's
    /// finally blocks still release its document and token source.
    /// </summary>
    public void Dispose()
    { if (_disposed) return; _disposed = true; _version++; _run?.Cancel(); CancelCommand.NotifyCanExecuteChanged(); TryAgainCommand.NotifyCanExecuteChanged(); }
    /// <summary>
    /// A run is current only if the view model is not disposed, no later start, cancel or dispose
    /// has bumped the version, and its own token is not cancelled.
    /// </summary>
    bool IsCurrent(int version, CancellationTokenSource attempt) => !_disposed && version == _version
        && !attempt.IsCancellationRequested;
}
