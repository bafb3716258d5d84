using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

// The filmstrip and canvas agree on one current slide. Each adapter owns its
// transient drag/gesture details and submits through the editor — neither
// changes selection by assigning this view model.
public sealed partial class FilmstripViewModel : ObservableObject
{
    private readonly ISlidesDocument _document;
    private readonly ObservableCollection<SlideThumbnailViewModel> _slides = [];
    private readonly SlidesEditorViewModel _editor;
    // The slides concept's own multi-selection and range boundary. It does not
    // borrow the deck list or canvas selection; only this picked set participates
    // in filmstrip range-picking and batch slide actions. Always holds the current
    // slide once the first snapshot lands.
    public FilmstripSelection Selection { get; } = new();
    private SlideThumbnailViewModel? _selectedSlide;
    private bool _updating;
    private string? _shownId;
    private int _shownIndex = -1;

    public FilmstripViewModel(ISlidesDocument document, SlidesEditorViewModel editor)
    {
        _document = document;
        _editor = editor;
        Slides = new(_slides);
        // The canvas ⇄ filmstrip link (Contract item 2): the filmstrip always
        // shows only slides and order, never the element picked on the canvas,
        // but its picked set must follow a selection made there — Delete
        // dispatches on which surface owns the active element, and a stale
        // filmstrip pick would delete a slide instead.
        editor.PropertyChanged += OnEditorPropertyChanged;
    }

    private void OnEditorPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Acts only when the canvas gains a selected element while several slides are picked.
        if (args.PropertyName != nameof(SlidesEditorViewModel.SelectedElementIds)
            || !Selection.HasMultiple
            || _editor.SelectedElementIds.Count == 0
            || Selection.Current is not { } current)
        {
            return;
        }

        // A picked slide hands the gesture to the canvas; the filmstrip keeps
        // only its current (= shown) slide picked. The guard above keeps this
        // single-shot: it writes only while picked slides remain.
        Selection.Click(current);
        RefreshPicked();
    }

    public ReadOnlyObservableCollection<SlideThumbnailViewModel> Slides { get; }
    public event EventHandler<SlideThumbnailViewModel>? ShowRequested;
    public int PickedCount => Selection.Count;
    public bool HasMultiplePicked => Selection.HasMultiple;
    public string SelectionValue => Selection.HasMultiple ? $"{Selection.Count} slides selected" : "";

    public SlideThumbnailViewModel? SelectedSlide
    {
        get => _selectedSlide;
        set
        {
            // While a snapshot is applied the value comes from the deck, so it is stored and not
            // sent back as a new selection.
            if (_updating)
            {
                SetProperty(ref _selectedSlide, value);
                return;
            }

            // Null and the same slide are ignored; a changed slide goes through SelectSlideCommand
            // so the editor, not this setter, moves the current slide.
            if (value is not null && _selectedSlide != value)
            {
                SelectSlideCommand.Execute(value);
            }
        }
    }

    internal async Task ApplySnapshotAsync(DeckSummary summary)
    {
        SlideThumbnailViewModel? toShow = null;
        _updating = true;
        try
        {
            var ids = summary.Slides.Select(static s => s.Id).ToHashSet(StringComparer.Ordinal);
            // Walks backwards so RemoveAt never shifts an index still to be visited; removals
            // happen before Sync and the insert/move pass so positions there line up with the
            // summary.
            for (var index = _slides.Count - 1; index >= 0; index--)
            {
                if (!ids.Contains(_slides[index].Id))
                {
                    _slides.RemoveAt(index);
                }
            }

            // Selection is synced before any item is updated, so the IsPicked value passed to
            // Update below reflects the new deck and not a pick naming a removed slide.
            Selection.Sync(summary.Slides.Select(static s => s.Id).ToList(),
                summary.Slides.FirstOrDefault(s => s.Index == summary.Selection.SlideIndex)?.Id);

            for (var index = 0; index < summary.Slides.Count; index++)
            {
                var slide = summary.Slides[index];
                // Matches by id, not position, so a moved slide keeps its cached DisplayList and
                // only changes place in the collection.
                var item = _slides.FirstOrDefault(s => s.Id == slide.Id);
                if (item is null)
                {
                    item = new SlideThumbnailViewModel(slide.Id);
                    _slides.Insert(index, item);
                }
                else if (_slides.IndexOf(item) != index)
                {
                    // Items before index are already in summary order, so moving this one to index
                    // keeps the prefix sorted; e.g. [B, A] for summary [A, B] moves A from 1 to 0.
                    _slides.Move(_slides.IndexOf(item), index);
                }

                var display = item.DisplayList;
                // Rendering is skipped when the ThumbKey is unchanged; only a new or changed slide
                // costs an await here.
                if (display is null || item.ThumbKey != slide.ThumbKey)
                {
                    // A thumbnail is ~128px; render the content slide at that
                    // width rather than re-rasterizing the authoring size, so
                    // tall decks stay cheap to keep in step.
                    display = await _document.SlideDisplayListAsync(slide.Id, 128d / Math.Max(1d, summary.Width));
                }

                item.Update(slide, display, slide.Index == summary.Selection.SlideIndex,
                    slide.Id == _highlighted, Selection.IsPicked(slide.Id));
            }

            var selected = _slides.FirstOrDefault(s => s.Index == summary.Selection.SlideIndex);
            // Runs while _updating is true, so the setter only stores the value and raises change
            // without issuing a select edit back to the editor.
            SelectedSlide = selected;
            RefreshPicked();
            // Index is compared too, so a shown slide that moved is announced again even though
            // its id is the same.
            if (selected is not null && (selected.Id != _shownId || selected.Index != _shownIndex))
            {
                _shownId = selected.Id;
                _shownIndex = selected.Index;
                toShow = selected;
            }
        }
        finally
        {
            // Cleared in finally so a failed thumbnail render never leaves the setter stuck in
            // store-only mode.
            _updating = false;
        }

        // Raised after _updating is cleared, so a handler that sets SelectedSlide goes through the
        // normal select path.
        if (toShow is not null)
        {
            ShowRequested?.Invoke(this, toShow);
        }
    }

    public void SetHighlighted(string? slideId)
    {
        _highlighted = slideId;
        foreach (var slide in _slides)
        {
            slide.IsHighlighted = slide.Id == slideId;
        }
    }

    private string? _highlighted;

    // A Ctrl / Shift click has already folded into the picked set in PickAsync.
    // Remember the card so the selection change that click raises does not
    // fold it a second time. The remembered gesture lasts 500ms: long enough
    // to cancel the click's paired selection change, short enough that a later
    // request for the same slide still acts.
    private string? _gestureSlideId;
    private long _gestureTick;

    [RelayCommand]
    private async Task SelectSlideAsync(SlideThumbnailViewModel? slide)
    {
        // Within 500ms of a Ctrl / Shift pick on this slide, only re-raises SelectedSlide so the
        // bound list snaps back to the real value without a second fold or edit.
        if (slide is not null && slide.Id == _gestureSlideId
            && Environment.TickCount64 - _gestureTick < 500)
        {
            OnPropertyChanged(nameof(SelectedSlide));
            return;
        }

        // Ctrl / Shift clicks arrive already folded into the picked set by
        // PickAsync (their paired selection-changed is suppressed there). A
        // plain click collapses it. Either way the batch actions — delete,
        // duplicate, skip — read this picked set.
        if (slide is not null)
        {
            // A click on the current slide keeps the picked set as it is instead of collapsing it
            // to that slide.
            if (slide.Id != Selection.Current)
            {
                Selection.Click(slide.Id);
            }

            RefreshPicked();

            // A selection already in progress for this same slide is the
            // answer for this notification; a second edit would spend an
            // extra undo step.
            await SelectOnceAsync(slide);
        }

        // Raised even on null so a list that tried to clear its selection is reset to the stored
        // value.
        OnPropertyChanged(nameof(SelectedSlide));
    }

    private (string Id, int Index, Task Task)? _selecting;

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task<bool> AddSlideAsync() => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "slide.add",
        AfterIndex = SelectedSlide?.Index
    });

    public Task ReorderAsync(string slideId, int targetIndex) => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "slide.move",
        SlideId = slideId,
        To = targetIndex
    });

    public Task RelinkAsync(string sourceSlideId, int? start, int? length, string? targetSlideId)
        => _editor.ApplyEditAsync(new EditCommand
        {
            Op = "words.link",
            SlideId = sourceSlideId,
            Start = start,
            Length = length,
            TargetSlideId = targetSlideId
        });

    public Task MoveSelectionAsync(int index)
    {
        // Out-of-range indexes, including any index on an empty strip, are ignored instead of
        // reaching the editor.
        if (index < 0 || index >= _slides.Count)
        {
            return Task.CompletedTask;
        }

        return _editor.SelectSlideAsync(index);
    }

    // Ctrl / Shift clicks fold into the picked set here and remember the card,
    // so the selection change their click raises finds nothing left to fold;
    // a plain click collapses the set to that slide. Either way the outcome
    // lands in the surface's own current slide.
    public Task PickAsync(string slideId, FilmstripPick how)
    {
        // Plain picks are not remembered, so their paired selection change still reaches
        // SelectSlideAsync as a normal click.
        if (how != FilmstripPick.Plain)
        {
            _gestureSlideId = slideId;
            _gestureTick = Environment.TickCount64;
        }

        var current = how switch
        {
            FilmstripPick.Toggle => Selection.Toggle(slideId),
            FilmstripPick.Extend => Selection.ExtendThrough(slideId),
            _ => Selection.Click(slideId)
        };
        return ShowPickedAsync(current);
    }

    // Arrow navigation is a pick too: the picked set is the source of truth;
    // the shown slide is derived from it.
    public Task MoveAsync(FilmstripMove step, bool extending)
        => ShowPickedAsync(Selection.Move(step, extending));

    public void SelectAll()
    {
        if (Selection.SelectAll())
        {
            RefreshPicked();
        }
    }

    // Refreshes the picked marks, then shows the resulting current slide
    // unless it is already the selected one.
    private Task ShowPickedAsync(string? slideId)
    {
        RefreshPicked();
        var slide = slideId is null ? null : _slides.FirstOrDefault(s => s.Id == slideId);
        // A slide already current needs no select edit; a null or unknown id shows nothing.
        return slide is { IsSelected: false } ? SelectOnceAsync(slide) : Task.CompletedTask;
    }

    // Deduped by slide AND by the index being committed to: a second select
    // for the same target returns the in-flight edit, a select for a moved
    // slide supersedes it.
    private Task SelectOnceAsync(SlideThumbnailViewModel slide)
    {
        // The in-flight task is reused only while it runs; once completed, the same target starts
        // a new edit.
        if (_selecting is { } inFlight && inFlight.Id == slide.Id && inFlight.Index == slide.Index
            && !inFlight.Task.IsCompleted)
        {
            return inFlight.Task;
        }

        var task = _editor.SelectSlideAsync(slide.Index);
        // Replaces any earlier in-flight entry, so a select for another slide or index supersedes
        // it rather than queueing behind it.
        _selecting = (slide.Id, slide.Index, task);
        return task;
    }

    private void RefreshPicked()
    {
        foreach (var slide in _slides)
        {
            slide.SetPicked(Selection.IsPicked(slide.Id));
        }

        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(HasMultiplePicked));
        OnPropertyChanged(nameof(SelectionValue));
    }

    // The canvas owns Delete while an element is selected there — a picked
    // filmstrip set left over from before must not dispatch a second,
    // slide-targeted delete. A held Delete's repeats are refused, so key
    // repetition never erases slide after slide; a refused repeat still
    // reports itself handled so the key is not routed onward.
    public bool CanvasOwnsDelete => _editor.SelectedElementIds.Count > 0;

    public async Task<bool> DeleteFromKeyboardAsync(bool isRepeat, CancellationToken cancellationToken = default)
    {
        // False lets the key reach the canvas, which deletes its own selected elements.
        if (CanvasOwnsDelete)
        {
            // The canvas reads its own selection; nothing here acts on it.
            return false;
        }

        // A repeat deletes nothing but still returns true, so the held key is swallowed here.
        if (!isRepeat)
        {
            await DeletePickedAsync(cancellationToken);
        }

        return true;
    }

    public async Task<bool> DeletePickedAsync(CancellationToken cancellationToken = default)
    {
        var ids = Selection.PickedIds;
        if (ids.Count == 0)
        {
            return false;
        }

        // One slide deletes exactly; several go as a single batch edit. A picked
        // slide that is gone refuses the whole batch.
        if (ids.Count == 1)
        {
            return await _editor.ApplySlideContextAsync(ids[0], SlideContextAction.Delete, cancellationToken);
        }

        return await _editor.RunSlideBatchAsync(async () =>
        {
            await ReadPickedAsync(ids, cancellationToken);
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "slide.delete_many",
                Ids = ids.ToList()
            }, cancellationToken);
        }, cancellationToken);
    }

    // A single duplicate places its copy right after the source; several copies
    // keep their relative order after the last picked slide as one batch, ending
    // on the first copy.
    public async Task<bool> DuplicatePickedAsync(CancellationToken cancellationToken = default)
    {
        var ids = Selection.PickedIds;
        if (ids.Count == 0)
        {
            return false;
        }

        if (ids.Count == 1)
        {
            return await _editor.ApplySlideContextAsync(ids[0], SlideContextAction.Duplicate, cancellationToken);
        }

        return await _editor.RunSlideBatchAsync(async () =>
        {
            var summary = await ReadPickedAsync(ids, cancellationToken);
            // Sorted by deck index, not pick order, so copies follow the slides' order in the
            // deck.
            var picked = ids.Select(id => summary.Slides.First(s => s.Id == id))
                .OrderBy(static s => s.Index).ToList();
            // Each duplicate lands right after its source, which is at or before last, so copies
            // stay beyond last; moving one to last + 1 puts it in front of the copies already
            // placed.
            var last = picked[^1].Index;
            var copies = new List<string>();
            // Backwards from the last picked slide, each copy moved right after
            // it, so the copies end up together in the picked slides' order.
            for (var i = picked.Count - 1; i >= 0; i--)
            {
                var copyId = (await _document.EditApplyAsync(new EditCommand
                {
                    Op = "slide.duplicate",
                    SlideId = picked[i].Id
                }, cancellationToken)).NewSlideId
                    ?? throw new SlidesException(SlidesErrorCode.OutOfRange,
                        "The copy of the slide has no id.");

                // Inserted at the front because the loop runs backwards; copies[0] ends as the
                // copy of the earliest picked slide.
                copies.Insert(0, copyId);
                // The copy of the last picked slide already sits at last + 1 and needs no move.
                if (i < picked.Count - 1)
                {
                    await _document.EditApplyAsync(new EditCommand
                    {
                        Op = "slide.move",
                        SlideId = copyId,
                        To = last + 1
                    }, cancellationToken);
                }
            }

            // Read again because the duplicates and moves shifted indexes since the earlier
            // summary.
            var landed = (await _document.DeckSummaryAsync(cancellationToken)).Slides
                .First(s => s.Id == copies[0]);
            await _document.EditApplyAsync(new EditCommand
            {
                Op = "slide.select",
                Index = landed.Index
            }, cancellationToken);
            // The picked set becomes the copies, with the first copy current to match the
            // slide.select just sent.
            Selection.Set(copies, copies[0]);
        }, cancellationToken);
    }

    // The run takes one new state: if any picked slide still shows, all are
    // hidden; otherwise all show again. Re-selecting the current slide after
    // the toggles keeps it shown.
    public async Task<bool> ToggleSkipPickedAsync(CancellationToken cancellationToken = default)
    {
        var ids = Selection.PickedIds;
        if (ids.Count == 0)
        {
            return false;
        }

        if (ids.Count == 1)
        {
            return await _editor.ApplySlideContextAsync(ids[0], SlideContextAction.ToggleHidden, cancellationToken);
        }

        // Captured before the batch runs, so the re-select targets the slide current when the
        // action began.
        var current = Selection.Current;
        return await _editor.RunSlideBatchAsync(async () =>
        {
            var summary = await ReadPickedAsync(ids, cancellationToken);
            var picked = ids.Select(id => summary.Slides.First(s => s.Id == id)).OrderBy(static s => s.Index).ToList();
            // Any shown slide makes the whole run hide; only an all-hidden set shows again, e.g.
            // [shown, hidden] → both hidden.
            var skip = picked.Any(static s => !s.Hidden);
            // Slides already in the target state are skipped so no empty edit is spent on them.
            foreach (var slide in picked.Where(s => s.Hidden != skip))
            {
                await _document.EditApplyAsync(new EditCommand
                {
                    Op = "slide.hide",
                    SlideId = slide.Id,
                    Hidden = skip
                }, cancellationToken);
            }

            // Uses the summary read before the toggles; hiding changes no index, so shown.Index
            // still names the current slide.
            if (summary.Slides.FirstOrDefault(s => s.Id == current) is { } shown)
            {
                await _document.EditApplyAsync(new EditCommand
                {
                    Op = "slide.select",
                    Index = shown.Index
                }, cancellationToken);
            }
        }, cancellationToken);
    }

    // A right-click on a picked slide acts on what the menu's own entries say
    // — the whole picked set, or that slide alone.
    public Task<bool> ApplyPickedContextAsync(string slideId, SlideContextAction action, CancellationToken cancellationToken = default)
    {
        // Only these three have batch forms; other actions, or a right-click outside a multi-pick,
        // act on the one slide.
        if ((action is SlideContextAction.Duplicate or SlideContextAction.ToggleHidden or SlideContextAction.Delete)
            && Selection.HasMultiple && Selection.IsPicked(slideId))
        {
            return action switch
            {
                SlideContextAction.Duplicate => DuplicatePickedAsync(cancellationToken),
                SlideContextAction.ToggleHidden => ToggleSkipPickedAsync(cancellationToken),
                SlideContextAction.Delete => DeletePickedAsync(cancellationToken),
                _ => Task.FromResult(false)
            };
        }

        // The single-slide path collapses the picked set to that slide first, so a later batch
        // action does not reach stale picks.
        Selection.Click(slideId);
        RefreshPicked();
        return _editor.ApplySlideContextAsync(slideId, action, cancellationToken);
    }

    // The slides a menu action landed on: the whole picked set on a picked row,
    // otherwise just the one — the command renders against the same thing.
    public IReadOnlyList<SlideThumbnailViewModel> ContextTargets(string slideId) =>
        Selection.HasMultiple && Selection.IsPicked(slideId)
            ? [.. _slides.Where(s => Selection.IsPicked(s.Id))]
            : [.. _slides.Where(s => s.Id == slideId)];

    // A menu batch acts on the picked slides without selecting them — the
    // selection stays where the user left it. A picked slide gone since the
    // pick refuses the whole batch.
    private async Task<DeckSummary> ReadPickedAsync(IReadOnlyList<string> ids, CancellationToken cancellationToken)
    {
        var summary = await _document.DeckSummaryAsync(cancellationToken);
        // One missing id throws, so the batch edits nothing rather than acting on part of the set.
        if (ids.Any(id => summary.Slides.All(s => s.Id != id)))
        {
            throw new SlidesException(SlidesErrorCode.OutOfRange, "There is no such slide.");
        }

        return summary;
    }

    public Task<bool> ApplyContextAsync(string slideId, SlideContextAction action, CancellationToken cancellationToken = default) =>
        _editor.ApplySlideContextAsync(slideId, action, cancellationToken);

    // The filmstrip and the canvas keep Present and Present From in sync
    // from the deck summary — one rule, one engine answer.
    // An unknown slide is never presentable from, so both menu entries
    // hide together.
    public bool CanPresentFrom(string slideId) =>
        _slides.FirstOrDefault(s => s.Id == slideId) is { } slide
        && _editor.CanPresentFromSlide(slide.Index);

    // Present from the right-clicked slide — the same whole
    // gesture as the canvas command. False when the slide no longer
    // exists: the menu only names slides the last summary carried.
    public async Task<bool> PresentFromAsync(string slideId)
    {
        if (_slides.FirstOrDefault(s => s.Id == slideId) is not { } slide
            || !_editor.CanPresentFromSlide(slide.Index))
        {
            return false;
        }

        await _editor.PresentFromSlideAsync(slide.Index);
        return true;
    }

    // Native whole-slide copy/paste: duplicate through the same
    // editor transaction, never the element transform.
    public Task<bool> CopySlideAsync(string slideId, Func<ClipCopyResult, CancellationToken, Task<bool>> publish, CancellationToken cancellationToken = default) =>
        _editor.CopySlideAsync(slideId, publish, cancellationToken);

    public Task<bool> PasteSlideAsync(string slideId, Func<CancellationToken, Task<string>> read, CancellationToken cancellationToken = default) =>
        _editor.PasteNativeAsync(slideId, slideScope: true, read, cancellationToken);
}
