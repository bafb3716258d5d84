/*
 * Drives the import review screen for one slide document through its stages: talk entry, matching,
 * a matched review with keep/reject decisions, and closing back to the deck. Every asynchronous
 * step bumps a shared generation counter and later checks it through IsCurrent, so answers from a
 * superseded, cancelled or disposed step are dropped instead of overwriting newer state. Matched
 * reviews keep three MatchResult references (shown, latest core answer, session start) plus
 * accumulated choices and undo/redo snapshot stacks, and these together decide whether decide,
 * undo, redo, confirm and fix are allowed. InitializeAsync must complete before IsReady, and so
 * every command, can become true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// One import review flow, from pasting the talk to returning to the deck.
/// It opens on the talk stage. A deck that already has speaker notes opens on the
/// notes stage instead. Keep/reject between runs stays a core operation either way.
/// </summary>
public sealed partial class ImportReviewViewModel : ObservableObject, IDisposable
{
    private readonly ISlidesDocument _document;
    private readonly ISlidesCore _core;
    private readonly ISlidesNavigator _navigator;
    private readonly ISlidesShellHost _shell;
    private readonly ImportReport _report;
    /// <summary>
    /// Cancellation sources for the in-flight matching and loading calls; each is owned and
    /// disposed by the method that created it, which clears the field only if it still points at
    /// its own source.
    /// </summary>
    private CancellationTokenSource? _matching;
    private CancellationTokenSource? _loading;
    /// <summary>
    /// Incremented by every operation that starts or invalidates async work; a captured value that
    /// no longer equals this marks the work as stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// One of "talk", "matching", "matched" or "notes"; the notes value only arrives from the
    /// document's ImportReview during initialization.
    /// </summary>
    private string _stage = "talk";
    private string _talk = "";
    private string _headline = "Add what you'll say.";
    private string? _subline;
    /// <summary>
    /// The match currently on screen, which after local undo or redo can differ from the core's
    /// latest answer.
    /// </summary>
    private MatchResult? _match;
    /// <summary>
    /// The latest answer from the core, set by a fresh match run or by each successful decide;
    /// decides are only allowed while it is the one on screen.
    /// </summary>
    private MatchResult? _coreMatch;
    // The core answer that opened the current staging session, before any decide.
    private MatchResult? _baseMatch;
    // The matchChoices the editor reports, grown from decide gestures.
    // Cleared back to none when a fresh core answer arrives.
    private IReadOnlyList<MatchChoice> _choices = [];
    /// <summary>
    /// Undo and redo stacks of whole snapshots; a new decide pushes onto undo and clears redo, and
    /// a fresh core answer clears both.
    /// </summary>
    private readonly Stack<ReviewSnapshot> _undone = [];
    private readonly Stack<ReviewSnapshot> _redone = [];
    private bool _isDeciding;
    private bool _isApplying;
    /// <summary>
    /// Starts true so IsReady stays false until InitializeAsync finishes.
    /// </summary>
    private bool _isLoading = true;
    private bool _initialized;
    /// <summary>
    /// Set once MatchApplyAsync succeeds, after which decide, undo, redo and a second apply are
    /// blocked.
    /// </summary>
    private bool _applied;
    private bool _disposed;

    // Whole matched states captured at decide time, for local undo and redo.
    private sealed record ReviewSnapshot(
        MatchResult Match,
        IReadOnlyList<MatchChoice> Choices,
        IReadOnlyList<ImportReviewRowViewModel> Rows);

    /// <summary>
    /// A match passed in puts the view straight into the matched stage; its rows are only built
    /// later by InitializeAsync.
    /// </summary>
    public ImportReviewViewModel(
        ISlidesDocument document,
        ISlidesCore core,
        ISlidesNavigator navigator,
        ISlidesShellHost shell,
        ImportReport report,
        MatchResult? match = null,
        string talk = "")
    {
        _document = document;
        _core = core;
        _navigator = navigator;
        _shell = shell;
        _report = report;
        _talk = talk;
        if (match != null) ShowMatched(match);
    }

    public IReadOnlyList<ImportReviewRowViewModel> Rows { get; private set; } = [];

    public string Headline => _headline;
    public string? Subline => _subline;

    /// <summary>The import's own line — what it read and what it cannot speak.</summary>
    public string? FidelityLine => _report.Line;
    public bool HasFidelityLine => !string.IsNullOrEmpty(FidelityLine);

    public string Talk
    {
        get => _talk;
        set
        {
            if (SetProperty(ref _talk, value)) MatchTalkCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsTalk => _stage == "talk";
    public bool IsMatching => _stage == "matching";
    public bool IsMatched => _stage == "matched";
    public bool ShowsRows => _stage is "notes" or "matched";
    public bool MeaningAvailable => _match?.Meaning ?? false;
    public bool IsApplying => _isApplying;
    public bool IsLoading => _isLoading;
    public bool IsDeciding => _isDeciding;
    /// <summary>
    /// Every command checks this, so nothing is enabled before initialization, while loading,
    /// applying or deciding, or after close or dispose.
    /// </summary>
    public bool IsReady => _initialized && !_isLoading && !_isApplying && !_isDeciding && !_disposed && !IsClosed;
    public bool IsClosed { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool HasError => ErrorMessage != null;

    /// <summary>
    /// After an undo or redo the shown match is a snapshot, not the core's answer, so a decide is
    /// refused until the view returns to the core's answer.
    /// </summary>
    public bool CanDecide => IsReady && IsMatched && !_applied && ReferenceEquals(_match, _coreMatch);
    public bool CanUndoLocally => IsReady && IsMatched && !_applied && _undone.Count > 0;
    public bool CanRedoLocally => IsReady && IsMatched && !_applied && _redone.Count > 0;
    /// <summary>Either the core matching is still current, the session's first core answer is
    /// shown again, or staged decides recorded matchChoices the core has not yet recomputed against.</summary>
    private bool CanApplyMatch => ReferenceEquals(_match, _coreMatch) || ReferenceEquals(_match, _baseMatch) || _choices.Count > 0;

    /// <summary>
    /// A captured generation is current only if nothing newer started and the view is neither
    /// disposed nor closed.
    /// </summary>
    private bool IsCurrent(int generation) => generation == _generation && !_disposed && !IsClosed;

    public async Task InitializeAsync()
    {
        // Runs at most once successfully; the matching and applying guards keep it from
        // overwriting a stage another operation owns.
        if (_disposed || IsClosed || _initialized || IsMatching || _isApplying) return;
        _loading?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _loading = cancellation;
        var generation = ++_generation;
        _isLoading = true;
        NotifyState();
        try
        {
            ImportReview? review = null;
            if (_match == null)
            {
                review = await _document.ImportReviewAsync(cancellation.Token);
                if (!IsCurrent(generation) || cancellation.IsCancellationRequested) return;
            }
            // With a constructor-supplied match the review call above is skipped and that match's
            // rows are used; otherwise review is non-null here.
            var rows = _match?.Rows ?? review!.Rows;
            var built = await BuildRowsAsync(rows, generation, cancellation.Token);
            if (built == null || !IsCurrent(generation) || cancellation.IsCancellationRequested) return;
            // Stage and headlines come from the document only when no match was supplied; a
            // supplied match already set them through ShowMatched.
            if (review != null)
            {
                _stage = review.Stage;
                _headline = review.Headline;
                _subline = review.Subline;
            }
            Rows = built;
            _initialized = true;
        }
        catch (OperationCanceledException) when (!IsCurrent(generation) || cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (exception is SlidesException or IOException ||
            (!IsCurrent(generation) && exception is ObjectDisposedException))
        {
            // Only domain and IO errors are shown, or ObjectDisposedException from work that is
            // already stale; other exceptions propagate to the caller.
            if (IsCurrent(generation)) SetError(exception.Message);
        }
        finally
        {
            // Only the current generation clears the loading flag, so a stale run cannot end a
            // newer load's busy state.
            if (ReferenceEquals(_loading, cancellation)) _loading = null;
            if (IsCurrent(generation))
            {
                _isLoading = false;
                NotifyState();
            }
        }
    }

    private bool CanMatch() => IsReady && IsTalk && !string.IsNullOrWhiteSpace(Talk);

    [RelayCommand(CanExecute = nameof(CanMatch))]
    private async Task MatchTalkAsync()
    {
        if (!CanMatch()) return;
        using var cancellation = new CancellationTokenSource();
        _matching = cancellation;
        // Capturing the text before any await keeps later edits to Talk from changing what this
        // run matches.
        var generation = ++_generation;
        var talk = Talk;
        _stage = "matching";
        ErrorMessage = null;
        NotifyState();

        try
        {
            var paragraphs = await _core.TalkParagraphsAsync(talk, cancellation.Token);
            if (!IsCurrent(generation) || cancellation.IsCancellationRequested) return;
            // Zero paragraphs means the talk held nothing matchable, so the view returns to talk
            // entry with an error instead of calling the document.
            if (paragraphs.Paragraphs.Count == 0)
            {
                _stage = "talk";
                SetError("Add the words you'll say. A cue such as [pause] cannot be matched on its own.");
                return;
            }
            var result = await _document.MatchRunAsync(new MatchRunRequest
            {
                Paragraphs = [.. paragraphs.Paragraphs.Select(p => p.Text)]
            }, cancellation.Token);
            if (!IsCurrent(generation) || cancellation.IsCancellationRequested) return;
            // Rows are built before ShowMatched so the stage and rows switch together in one
            // notification.
            var built = await BuildRowsAsync(result.Rows, generation, cancellation.Token);
            if (built == null || !IsCurrent(generation) || cancellation.IsCancellationRequested) return;
            Rows = built;
            ShowMatched(result);
        }
        catch (OperationCanceledException) when (!IsCurrent(generation) || cancellation.IsCancellationRequested) { }
        catch (Exception exception) when (exception is SlidesException or IOException ||
            (!IsCurrent(generation) && exception is ObjectDisposedException))
        {
            if (IsCurrent(generation))
            {
                _stage = "talk";
                SetError(exception.Message);
            }
        }
        finally
        {
            if (ReferenceEquals(_matching, cancellation)) _matching = null;
            if (IsCurrent(generation)) NotifyState();
        }
    }

    /// <summary>Enter matched state from a core answer. A fresh core answer starts a
    /// staging session at zero: no local matchChoices, no local undo or redo.</summary>
    private void ShowMatched(MatchResult result)
    {
        _choices = [];
        _undone.Clear();
        _redone.Clear();
        _coreMatch = result;
        _baseMatch = result;
        PublishMatch(result);
        NotifyState();
    }

    /// <summary>
    /// Shared by fresh answers, decides and undo/redo; it resets _applied and the headlines but
    /// leaves choices and stacks to the caller.
    /// </summary>
    private void PublishMatch(MatchResult result)
    {
        _match = result;
        _stage = "matched";
        _headline = result.Headline;
        _subline = result.Subline;
        _applied = false;
    }

    internal async Task DecideAsync(ImportReviewRowViewModel row, bool keep)
    {
        int paragraph;
        // Ignores rows from an older Rows list and rows without an open paragraph, since the
        // request needs both.
        if (!CanDecide || !Rows.Contains(row)) return;
        if (row.OpenParagraph is not { } open) return;
        paragraph = open;
        // Keep is allowed on any row needing a check; reject additionally needs the row to allow
        // it.
        if (!row.NeedsCheck || (!keep && !row.CanReject)) return;
        var generation = ++_generation;
        var previous = Snapshot();
        _isDeciding = true;
        ErrorMessage = null;
        NotifyState();
        try
        {
            // Row numbers are 1-based while the core expects a 0-based slide index, so row 3 sends
            // Slide 2.
            var request = new MatchChoiceRequest { Paragraph = paragraph, Slide = row.Number - 1 };
            var result = keep
                ? await _document.MatchKeepAsync(request)
                : await _document.MatchRejectAsync(request);
            // A result that is not Ok leaves rows, choices and stacks untouched; only the busy
            // flag is reset in finally.
            if (!IsCurrent(generation) || !result.Ok) return;
            var built = result.Match.Rows.Select(next =>
            {
                // Rebuilt rows reuse the previous row's display list when slide numbers line up,
                // avoiding another render per slide.
                var previousRow = Rows.FirstOrDefault(old => old.Number == next.SlideIndex + 1);
                return new ImportReviewRowViewModel(next, previousRow?.DisplayList, this);
            }).ToArray();
            // The snapshot is pushed only after the core succeeds, so a failed decide leaves
            // nothing to undo.
            _undone.Push(previous);
            _redone.Clear();
            // Choices accumulate in decide order, e.g. keep on paragraph 2 then reject on
            // paragraph 5 yields [keep 2, reject 5] for apply.
            _choices = [.. _choices, new MatchChoice { Paragraph = paragraph, Choice = keep ? "keep" : "reject" }];
            Rows = built;
            _coreMatch = result.Match;
            PublishMatch(result.Match);
        }
        catch (Exception exception) when (exception is SlidesException or IOException ||
            (!IsCurrent(generation) && exception is ObjectDisposedException))
        {
            if (IsCurrent(generation)) SetError(exception.Message);
        }
        finally
        {
            // Cleared even when stale so a later operation is never blocked by a leftover deciding
            // flag.
            _isDeciding = false;
            if (IsCurrent(generation)) NotifyState();
        }
    }

    /// <summary>
    /// Captures references, not copies; undo relies on Rows and the choice lists being replaced
    /// rather than mutated.
    /// </summary>
    private ReviewSnapshot Snapshot() => new(_match!, _choices, Rows);

    /// <summary>
    /// Undo and redo share this: the current state is saved to the opposite stack before the popped
    /// one is restored, so the pair round-trips.
    /// </summary>
    private void Step(Stack<ReviewSnapshot> source, Stack<ReviewSnapshot> destination)
    {
        if (!IsReady || !IsMatched || _applied) return;
        if (!source.TryPop(out var snapshot)) return;
        destination.Push(Snapshot());
        // Restore the snapshot's full matchChoices, so apply reports what is on screen.
        _choices = snapshot.Choices;
        Rows = snapshot.Rows;
        PublishMatch(snapshot.Match);
        NotifyState();
    }

    [RelayCommand(CanExecute = nameof(CanUndoLocally))]
    private void Undo() => Step(_undone, _redone);

    [RelayCommand(CanExecute = nameof(CanRedoLocally))]
    private void Redo() => Step(_redone, _undone);

    [RelayCommand]
    private void CancelMatch()
    {
        // Bumping the generation makes the abandoned run drop its result even if its awaited call
        // ignores the cancellation.
        if (_disposed || !IsMatching) return;
        _generation++;
        _matching?.Cancel();
        _stage = "talk";
        NotifyState();
    }

    /// <summary>Back to raw paste after a core answer exists.</summary>
    [RelayCommand]
    private void EditTalk()
    {
        // Keeps the core match, rows and choices; a new match run from talk entry replaces them
        // through ShowMatched.
        if (!IsReady || !IsMatched || _applied) return;
        _generation++;
        _stage = "talk";
        _headline = "Add what you'll say.";
        _subline = "This file has no speaker notes. Paste your talk, and RALVALIA puts each part on its slide.";
        NotifyState();
    }

    /// <summary>
    /// In the matched stage, confirm needs no unsure paragraphs; a null match compares null to 0
    /// and so disables it.
    /// </summary>
    private bool CanConfirm() =>
        IsReady && (_stage == "notes" || (IsMatched && CanApplyMatch && _match?.Unsure.Count == 0));

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsync() => FinishAsync(false);

    private bool CanFix() => IsReady && ShowsRows && (!IsMatched || CanApplyMatch);

    [RelayCommand(CanExecute = nameof(CanFix))]
    private Task FixMatchesAsync() => FinishAsync(true);

    /// <summary>
    /// Fix and confirm share this path; fix additionally opens the deck on the first unsure
    /// paragraph's slide.
    /// </summary>
    private async Task FinishAsync(bool fix)
    {
        if (!(fix ? CanFix() : CanConfirm())) return;
        var generation = ++_generation;
        _isApplying = true;
        NotifyState();
        try
        {
            // Apply is sent once; a retry after a later navigation failure skips it because
            // _applied is already true.
            if (IsMatched && !_applied)
            {
                await _document.MatchApplyAsync(new MatchApplyRequest { Choices = [.. _choices] });
                if (!IsCurrent(generation)) return;
                _applied = true;
            }
            // When fixing, select the slide linked to the first unsure paragraph so the
            // deck opens on it.
            var check = fix && _match is { Unsure.Count: > 0 }
                ? _match.Links.FirstOrDefault(l => l.Paragraph == _match.Unsure[0])
                : null;
            string? selected = null;
            if (check != null)
            {
                var summary = await _document.DeckSummaryAsync();
                if (!IsCurrent(generation)) return;
                // The link stores a slide index, so the deck summary maps it to the slide id the
                // navigator expects; no match leaves selection null.
                selected = summary.Slides.FirstOrDefault(s => s.Index == check.Slide)?.Id;
            }
            if (!IsCurrent(generation)) return;
            // Marked closed before navigating so no command runs meanwhile; a navigation error
            // reopens the view below.
            IsClosed = true;
            await _navigator.CloseReviewAsync(_document, selected);
        }
        catch (Exception exception) when (exception is SlidesException or IOException ||
            (_disposed && exception is ObjectDisposedException))
        {
            if (!_disposed && generation == _generation)
            {
                IsClosed = false;
                SetError(exception.Message);
            }
        }
        finally
        {
            _isApplying = false;
            if (!_disposed) NotifyState();
        }
    }

    [RelayCommand]
    private Task SkipAsync() => DismissAsync();

    public async Task DismissAsync()
    {
        // While matching, dismiss only cancels the match run and keeps the review open on the talk
        // stage.
        if (_disposed || IsClosed || _isApplying) return;
        if (IsMatching)
        {
            CancelMatch();
            return;
        }
        // Invalidates any pending load so its result cannot repopulate a view that is closing.
        _generation++;
        _loading?.Cancel();
        _isLoading = false;
        IsClosed = true;
        NotifyState();
        try
        {
            await _navigator.CloseReviewAsync(_document);
        }
        catch (Exception exception) when (exception is SlidesException or IOException ||
            (_disposed && exception is ObjectDisposedException))
        {
            // When closing fails the view reopens with the error, and a load cut short by the
            // dismiss is restarted so the view can become ready.
            if (_disposed) return;
            IsClosed = false;
            SetError(exception.Message);
            if (!_initialized) await InitializeAsync();
        }
        if (!_disposed) NotifyState();
    }

    [RelayCommand]
    private Task ShowDetailsAsync() =>
        !_disposed && !IsClosed && !IsLoading ? _shell.ShowImportReportAsync(_report) : Task.CompletedTask;

    /// <summary>
    /// Returns null whenever the generation goes stale or cancellation is requested, which callers
    /// treat as drop the result.
    /// </summary>
    private async Task<IReadOnlyList<ImportReviewRowViewModel>?> BuildRowsAsync(
        IEnumerable<ReviewRow> rows,
        int generation,
        CancellationToken cancellationToken)
    {
        if (!IsCurrent(generation) || cancellationToken.IsCancellationRequested) return null;
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        if (!IsCurrent(generation) || cancellationToken.IsCancellationRequested) return null;
        var result = new List<ImportReviewRowViewModel>();
        foreach (var row in rows)
        {
            if (!IsCurrent(generation) || cancellationToken.IsCancellationRequested) return null;
            // An empty slide id falls back to looking up the slide by index in the deck summary; a
            // missing slide yields a row with no display list.
            var id = row.SlideId.Length > 0
                ? row.SlideId
                : summary.Slides.FirstOrDefault(s => s.Index == row.SlideIndex)?.Id;
            // The scale is 104 divided by the deck width, floored at 1 to avoid division by zero,
            // so width 520 gives 0.2 and width 0 gives 104.
            var display = id == null
                ? null
                : await _document.SlideDisplayListAsync(
                    id,
                    104 / Math.Max(1.0, summary.Width),
                    cancellationToken: cancellationToken);
            if (!IsCurrent(generation) || cancellationToken.IsCancellationRequested) return null;
            result.Add(new ImportReviewRowViewModel(row, display, this));
        }
        return result;
    }

    private void SetError(string message)
    {
        ErrorMessage = message;
        NotifyState();
    }

    private void NotifyState()
    {
        // An empty property name tells bindings that every property changed, since most properties
        // are computed from shared fields.
        OnPropertyChanged(string.Empty);
        MatchTalkCommand.NotifyCanExecuteChanged();
        ConfirmCommand.NotifyCanExecuteChanged();
        FixMatchesCommand.NotifyCanExecuteChanged();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        foreach (var row in Rows) row.NotifyActionsChanged();
    }

    /// <summary>
    /// Bumping the generation makes every in-flight operation treat itself as stale; the sources
    /// are only cancelled here, since their owning methods dispose them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _generation++;
        _isLoading = false;
        _matching?.Cancel();
        _loading?.Cancel();
    }
}
