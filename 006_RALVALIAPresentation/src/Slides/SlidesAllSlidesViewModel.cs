/*
 * Mirrors the editor's deck summary as an ordered tile collection and forwards selection, reorder,
 * context, present, copy and paste actions to the editor. ApplySnapshotAsync first gathers a
 * display list for each slide, then, with _updating set, removes, inserts and moves tiles in place
 * so the collection matches the snapshot order and selection. While _updating is set, assigning
 * SelectedSlide only stores it; at other times it runs SelectSlideCommand, which asks the editor
 * to select and then re-raises SelectedSlide. RefreshCommands re-raises CanInteract and the
 * command's availability, both of which depend on editor.IsBusy.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SlidesAllSlidesViewModel(ISlidesDocument document, SlidesEditorViewModel editor)
    : ObservableObject
{
    private readonly ObservableCollection<AllSlidesTileViewModel> _slides = new();
    /// <summary>
    /// Created on first access, the read-only wrapper shows the live _slides collection without
    /// letting consumers change it.
    /// </summary>
    private ReadOnlyObservableCollection<AllSlidesTileViewModel>? _readOnlySlides;
    /// <summary>
    /// Set only while ApplySnapshotAsync rewrites the collection.
    /// </summary>
    private bool _updating;

    public ReadOnlyObservableCollection<AllSlidesTileViewModel> Slides => _readOnlySlides
        ??= new(_slides);

    public bool CanInteract => !editor.IsBusy;

    public AllSlidesTileViewModel? SelectedSlide
    {
        get;
        set
        {
            // During a snapshot the value is only recorded, with no round trip to the editor.
            if (_updating)
            {
                SetProperty(ref field, value);
            }
            else if (value is not null && !ReferenceEquals(field, value) && CanInteract)
            {
                // The field is not set here; it changes only when a later snapshot assigns it
                // under _updating.
                SelectSlideCommand.Execute(value);
            }
        }
    }

    public async Task ApplySnapshotAsync(DeckSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Every display list is awaited before the collection is touched, so no await falls
        // between tile mutations.
        var displays = new List<(SlideSummary Slide, DisplayList Display)>();
        foreach (var slide in summary.Slides)
        {
            var tile = _slides.FirstOrDefault(item => item.Id == slide.Id);
            var display = tile?.DisplayList;
            // A new display list is fetched for unknown slides and for slides whose thumb key
            // changed; otherwise the tile's list is reused.
            if (display is null || tile?.ThumbKey != slide.ThumbKey)
            {
                // The scale is 290 divided by the deck width (at least 1); a 1920-wide deck gives
                // about 0.151.
                display = await document.SlideDisplayListAsync(
                    slide.Id,
                    290d / Math.Max(1d, summary.Width));
            }

            displays.Add((slide, display));
        }

        _updating = true;
        try
        {
            var ids = summary.Slides.Select(static slide => slide.Id).ToHashSet(StringComparer.Ordinal);
            // Removal walks backwards so RemoveAt does not shift indices that are still to be
            // checked.
            for (var index = _slides.Count - 1; index >= 0; index--)
            {
                if (!ids.Contains(_slides[index].Id))
                {
                    _slides.RemoveAt(index);
                }
            }

            // After each step, positions 0 through index hold the snapshot's slides in order,
            // either by inserting a new tile or by moving an existing one.
            for (var index = 0; index < displays.Count; index++)
            {
                var (slide, display) = displays[index];
                var tile = _slides.FirstOrDefault(tile => tile.Id == slide.Id);
                if (tile is null)
                {
                    tile = new(slide.Id);
                    _slides.Insert(index, tile);
                }
                else if (_slides.IndexOf(tile) != index)
                {
                    _slides.Move(_slides.IndexOf(tile), index);
                }

                // Selection is matched by slide Index, not by id.
                tile.Update(slide, display, slide.Index == summary.Selection.SlideIndex);
            }

            // This is null when the selection index matches no tile.
            SelectedSlide = _slides.FirstOrDefault(tile => tile.Index == summary.Selection.SlideIndex);
        }
        finally
        {
            // The flag is cleared even if an update throws, so later selections reach the editor
            // again.
            _updating = false;
        }
    }

    private bool CanSelect(AllSlidesTileViewModel? tile)
        => tile is not null && CanInteract;

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private async Task SelectSlideAsync(AllSlidesTileViewModel? tile)
    {
        // The check runs again because the busy state can change between CanExecute and execution.
        if (tile is not null && CanInteract)
        {
            await editor.SelectSlideByIdAsync(tile.Id);
        }

        // Raised in every case so the view re-reads the stored value, which a later snapshot will
        // update.
        OnPropertyChanged(nameof(SelectedSlide));
    }

    public Task<bool> ReorderAsync(string sourceId, string targetId)
    {
        var source = editor.Summary.Slides.FirstOrDefault(slide => slide.Id == sourceId);
        var target = editor.Summary.Slides.FirstOrDefault(slide => slide.Id == targetId);
        // Moves the source to the target's Index; returns false when busy, when either id is
        // unknown, or when both ids are the same.
        return CanInteract && source is not null && target is not null && source.Id != target.Id
            ? editor.ApplyEditAsync(new() { Op = "slide.move", SlideId = source.Id, To = target.Index })
            : Task.FromResult(false);
    }

    public Task<bool> ApplyContextAsync(
        string slideId,
        SlideContextAction action,
        CancellationToken cancellationToken = default)
        => editor.ApplySlideContextAsync(slideId, action, cancellationToken);

    public bool CanPresentFrom(string slideId)
    {
        var tile = Slides.FirstOrDefault(s => s.Id == slideId);
        return tile is not null && editor.CanPresentFromSlide(tile.Index);
    }

    public async Task<bool> PresentFromAsync(string slideId)
    {
        var tile = Slides.FirstOrDefault(s => s.Id == slideId);
        if (tile is null || !editor.CanPresentFromSlide(tile.Index)) return false;
        await editor.PresentFromSlideAsync(tile.Index);
        return true;
    }

    public Task<bool> CopySlideAsync(
        string slideId,
        Func<ClipCopyResult, CancellationToken, Task<bool>> publish,
        CancellationToken cancellationToken = default)
        => editor.CopySlideAsync(slideId, publish, cancellationToken);

    public Task<bool> PasteSlideAsync(
        string slideId,
        Func<CancellationToken, Task<string?>> read,
        CancellationToken cancellationToken = default)
        => editor.PasteNativeAsync(slideId, slideScope: true, read, cancellationToken);

    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanInteract));
        SelectSlideCommand.NotifyCanExecuteChanged();
    }
}
