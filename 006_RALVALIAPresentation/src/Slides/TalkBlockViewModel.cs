/*
 * View model for the editable talk text of one slide. Text typed in an attached editor control is
 * read only on demand, through a capture delegate: MarkDirty flags an edit, and CapturePending
 * copies the text into PendingText under a new version number until Acknowledge confirms that
 * version. Update refreshes the block from the editor's paragraph but leaves Text alone while
 * words are pending, so typing is not overwritten. The commands send EditCommand operations for
 * this slide, with the current selection or caret offset, to the owning SlidesEditorViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class TalkBlockViewModel : ObservableObject
{
    private readonly SlidesEditorViewModel _editor;
    /// <summary>
    /// Reads the current text from the attached editor control; null while no control is attached.
    /// </summary>
    private Func<string>? _capture;
    /// <summary>
    /// Set by MarkDirty when the user types and cleared once the text has been captured.
    /// </summary>
    private bool _dirty;
    private int _selectionStart;
    private int _selectionLength;
    private bool _hasEarlierVisibleSlide;
    private bool _empty;

    internal TalkBlockViewModel(SlidesEditorViewModel editor, string slideId)
    {
        _editor = editor;
        SlideId = slideId;
    }

    public string SlideId { get; }
    public string Text { get; private set; } = "";
    public int ChipNumber { get; private set; }
    public string ChipName { get; private set; } = "";
    public string WordsName => $"Words for slide {ChipNumber}";
    public bool IsSelected { get; private set; }
    /// <summary>
    /// False while words are pending, even if the last paragraph was empty, so the block does not
    /// look empty while the user is typing.
    /// </summary>
    public bool IsEmpty => _empty && !HasPendingWords;
    public bool HasSelection => _selectionLength > 0;
    public bool HasPendingWords => _dirty || PendingText is not null;
    public string? PendingText { get; private set; }
    internal long PendingVersion { get; private set; }
    public bool FocusRequested { get; private set; }
    public string Placeholder => IsSelected
        ? "Write what you’ll say here."
        : "No words yet";

    /// <summary>
    /// When a different control replaces the current one, edits still held by the old control are
    /// captured through the old delegate before it is swapped out.
    /// </summary>
    public void AttachEditor(Func<string> capture)
    {
        if (_capture != capture)
        {
            CapturePending();
        }

        _capture = capture;
    }

    /// <summary>
    /// Acts only if the given delegate is the one attached, so a stale control detaching late does
    /// not cut off its newer replacement.
    /// </summary>
    public void DetachEditor(Func<string> capture)
    {
        if (_capture == capture)
        {
            DetachEditor();
        }
    }

    public void DetachEditor()
    {
        CapturePending();
        _capture = null;
    }

    public void MarkDirty() => _dirty = true;

    /// <summary>
    /// Does nothing unless there is an unsaved edit and a control to read it from. Each capture
    /// raises the version, so an older acknowledgement cannot clear newer text.
    /// </summary>
    internal void CapturePending()
    {
        if (!_dirty || _capture is null)
        {
            return;
        }

        var text = _capture();
        PendingText = text;
        PendingVersion++;
        _dirty = false;
    }

    /// <summary>
    /// Clears PendingText only for the newest capture. For example, after captures 1 and 2,
    /// Acknowledge(1) keeps the text and Acknowledge(2) clears it.
    /// </summary>
    internal void Acknowledge(long version)
    {
        if (version == PendingVersion)
        {
            PendingText = null;
        }
    }

    internal void Update(TalkParagraph paragraph, bool selected, bool earlierVisible)
    {
        ChipNumber = paragraph.ChipNumber;
        ChipName = paragraph.ChipLabel;
        _empty = paragraph.Empty;
        IsSelected = selected;
        _hasEarlierVisibleSlide = earlierVisible;
        // Paragraph text is taken only when nothing is pending, so an edit that is not yet
        // acknowledged stays on screen.
        if (!HasPendingWords && Text != paragraph.Text)
        {
            Text = paragraph.Text;
            OnPropertyChanged(nameof(Text));
        }

        OnPropertyChanged(nameof(ChipNumber));
        OnPropertyChanged(nameof(ChipName));
        OnPropertyChanged(nameof(WordsName));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(Placeholder));
        // Both move commands depend on the earlier-slide flag and IsEmpty, which this update may
        // have changed.
        MoveFirstSentenceBackCommand.NotifyCanExecuteChanged();
        TakePreviousLastSentenceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Negative values are clamped to zero. Notifications are raised only when HasSelection flips,
    /// so a length change from 3 to 5 raises none.
    /// </summary>
    public void SetSelection(int start, int length)
    {
        var hadSelection = HasSelection;
        _selectionStart = Math.Max(0, start);
        _selectionLength = Math.Max(0, length);
        if (hadSelection != HasSelection)
        {
            OnPropertyChanged(nameof(HasSelection));
            AddAsTitleCommand.NotifyCanExecuteChanged();
            AddAsPointCommand.NotifyCanExecuteChanged();
            AddAsNewSlideCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Leaving the block clears the filmstrip highlight by passing null.
    /// </summary>
    public void SetHovered(bool inside) =>
        _editor.Filmstrip.SetHighlighted(inside ? SlideId : null);

    /// <summary>
    /// The view reacts to FocusRequested and is expected to call AcknowledgeFocus to reset it.
    /// </summary>
    public void RequestFocus()
    {
        FocusRequested = true;
        OnPropertyChanged(nameof(FocusRequested));
    }

    public void AcknowledgeFocus()
    {
        FocusRequested = false;
        OnPropertyChanged(nameof(FocusRequested));
    }

    public Task CommitTypingAsync() => _editor.CommitTypingAsync();

    [RelayCommand]
    private Task SelectSlideAsync() => _editor.SelectSlideByIdAsync(SlideId);

    /// <summary>
    /// Moving the first sentence back needs a visible slide before this one and some words to move;
    /// taking a sentence needs only the earlier slide.
    /// </summary>
    private bool CanMoveFirstSentence() => _hasEarlierVisibleSlide && !IsEmpty;
    private bool CanTakeSentence() => _hasEarlierVisibleSlide;

    [RelayCommand(CanExecute = nameof(CanMoveFirstSentence))]
    private Task<bool> MoveFirstSentenceBackAsync() => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "sentence.to_previous", SlideId = SlideId
    });

    [RelayCommand(CanExecute = nameof(CanTakeSentence))]
    private Task<bool> TakePreviousLastSentenceAsync() => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "sentence.from_previous", SlideId = SlideId
    });

    /// <summary>
    /// With no selection, the caret position is held in _selectionStart and serves as the split
    /// offset.
    /// </summary>
    [RelayCommand]
    private Task<bool> NewSlideFromCaretAsync() => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "slide.split", SlideId = SlideId, Offset = _selectionStart
    });

    [RelayCommand]
    private Task<bool> MoveRestAsync() => _editor.ApplyEditAsync(new EditCommand
    {
        Op = "turn.move_here", SlideId = SlideId, Offset = _selectionStart
    });

    [RelayCommand]
    private Task AddPromptAsync() => _editor.ShowPromptAsync(SlideId, _selectionStart);

    [RelayCommand]
    private Task UndoAsync() => _editor.UndoCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task RedoAsync() => _editor.RedoCommand.ExecuteAsync(null);

    /// <summary>
    /// Does nothing when no text is selected. The placement string tells the editor whether the
    /// selection becomes a title, a point or a new slide.
    /// </summary>
    public Task AddSelectionAsync(string placement)
    {
        if (!HasSelection)
        {
            return Task.CompletedTask;
        }

        return _editor.ApplyEditAsync(new EditCommand
        {
            Op = "select.add",
            SlideId = SlideId,
            Start = _selectionStart,
            Length = _selectionLength,
            As = placement
        });
    }

    /// <summary>
    /// HasSelection is re-evaluated for these commands in SetSelection whenever it flips.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task AddAsTitleAsync() => AddSelectionAsync("asTitle");

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task AddAsPointAsync() => AddSelectionAsync("asPoint");

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task AddAsNewSlideAsync() => AddSelectionAsync("asNewSlide");
}
