/*
 * Keeps a RichEditBox in step with one TalkBlockViewModel. On load or DataContext change the view
 * lets go of the previous block, registers ReadWords with the new one, subscribes to its
 * PropertyChanged and loads its text. Each keystroke marks the block dirty and restarts a 350 ms
 * one-shot timer; the timer tick, losing focus and unloading each call CommitTypingAsync. The
 * _updating flag silences the text and selection handlers while the view writes text itself, so
 * those writes are not taken as user edits. The chip, drag payloads and Ctrl shortcuts forward to
 * the block's commands.
 */
using System;
using System.ComponentModel;
using System.Linq;
using RALVALIA.App.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.UI.Core;
using TalkBlockViewModel = RALVALIA.Presentation.Slides.TalkBlockViewModel;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class TalkBlockView : UserControl
{
    public TalkBlockView()
    {
        InitializeComponent();
        // The one-shot timer debounces commits: OnTextChanging stops and restarts it, so a commit
        // fires 350 ms after the last keystroke rather than on each one.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(350);
        _timer.IsRepeating = false;
        _timer.Tick += (sender, args) => UiDispatch.Run(() => OnCommitTimer(sender, args));
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Attach();
    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => Attach();

    private void Attach()
    {
        // Loaded and DataContextChanged can both fire for the same block; returning here keeps
        // OnBlockChanged from being subscribed twice.
        if (ReferenceEquals(_block, DataContext)) return;
        if (_block is not null)
        {
            _block.DetachEditor(ReadWords);
            _block.PropertyChanged -= OnBlockChanged;
        }
        // A DataContext of any other type leaves _block null, and the handlers below then do
        // nothing.
        _block = DataContext as TalkBlockViewModel;
        if (_block is null) return;
        Bind(_block);
        SlideChip.IsChecked = _block.IsSelected;
        // initial: true prefers uncommitted PendingText over Text and bypasses the HasPendingWords
        // guard, so a recreated view shows words that were typed but not yet committed.
        LoadWords(initial: true);
        // A focus request raised before this view attached would otherwise go unseen, so it is
        // replayed through the normal handler.
        if (_block.FocusRequested)
            OnBlockChanged(_block, new PropertyChangedEventArgs("FocusRequested"));
    }

    private void Bind(TalkBlockViewModel block)
    {
        _block = block;
        block.AttachEditor(ReadWords);
        block.PropertyChanged += OnBlockChanged;
    }

    private string ReadWords()
    {
        // The story always ends in a final paragraph mark, so StoryLength 1 means empty. For "ab"
        // StoryLength is 3 and range 0..2 yields "ab"; paragraph breaks come back as '\r' and are
        // turned into '\n'.
        var document = WordsEditor.Document;
        var storyLength = document.GetRange(0, 0).StoryLength;
        if (storyLength <= 1) return "";
        document.GetRange(0, storyLength - 1).GetText(TextGetOptions.None, out var text);
        return text.Replace('\r', '\n');
    }

    private (int Start, int Length) VisibleSelection()
    {
        var selection = WordsEditor.Document.Selection;
        // Clamps to exclude the final mark: with StoryLength 3, end is 2, so a selection 1..3
        // becomes (1, 1).
        var end = Math.Max(0, selection.StoryLength - 1);
        var start = Math.Min(selection.StartPosition, end);
        var stop = Math.Min(selection.EndPosition, end);
        return (start, Math.Max(0, stop - start));
    }

    private void LoadWords(bool initial = false)
    {
        // Later reloads are skipped while the block holds uncommitted words, so an incoming Text
        // change cannot overwrite what is being typed.
        if (_block is null || (!initial && _block.HasPendingWords)) return;
        var text = initial ? _block.PendingText ?? _block.Text : _block.Text;
        // When the editor already shows this text, only the selection is synced; calling SetText
        // would move the caret.
        if (string.Equals(ReadWords(), text, StringComparison.Ordinal))
        {
            SynchronizeSelection();
            return;
        }

        // The finally block clears _updating even if SetText throws; otherwise every later edit
        // would be ignored.
        _updating = true;
        try
        {
            var caret = WordsEditor.Document.Selection.StartPosition;
            WordsEditor.Document.SetText(TextSetOptions.None, text);
            // The caret is clamped to the new text: caret 10 with new text "abc" lands at 3.
            var position = Math.Min(caret, text.Length);
            WordsEditor.Document.Selection.SetRange(position, position);
            _block.SetSelection(position, 0);
        }
        finally
        {
            _updating = false;
        }
    }

    private void OnBlockChanged(object? sender, PropertyChangedEventArgs args)
    {
        // An empty or null property name means every property changed.
        if (args.PropertyName is "Text" or "" or null) LoadWords();
        // Set here rather than bound: a ToggleButton's own click would drop a one-way IsChecked binding.
        if (args.PropertyName is "IsSelected" or "" or null) SlideChip.IsChecked = _block?.IsSelected == true;
        // The check inside the posted action skips duplicates queued by several notifications once
        // the first has called AcknowledgeFocus.
        if (_block?.FocusRequested ?? false)
        {
            UiDispatch.Post(DispatcherQueue, () =>
            {
                if (_block?.FocusRequested != true) return;
                WordsEditor.Focus(FocusState.Programmatic);
                WordsEditor.Document.Selection.SetRange(_block.Text.Length, _block.Text.Length);
                _block.AcknowledgeFocus();
            });
        }
    }

    private void OnTextChanging(RichEditBox sender, RichEditBoxTextChangingEventArgs args)
    {
        if (_updating) return;
        // TextChanging can arrive before Attach has run; binding here keeps that first edit from
        // being dropped.
        if (_block is null && DataContext is TalkBlockViewModel block) Bind(block);
        if (_block is null) return;
        _block.AttachEditor(ReadWords);
        _block.MarkDirty();
        EmptyHint.Visibility = Visibility.Collapsed;
        // Stop followed by Start restarts the full 350 ms interval.
        _timer.Stop();
        _timer.Start();
    }

    private async void OnCommitTimer(DispatcherQueueTimer sender, object args)
    {
        if (_block is not null) await _block.CommitTypingAsync();
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs args)
    {
        if (_updating || _block is null) return;
        SynchronizeSelection();
    }

    private void SynchronizeSelection()
    {
        if (_block is null) return;
        var (start, length) = VisibleSelection();
        _block.SetSelection(start, length);
    }

    private void OnGotFocus(object sender, RoutedEventArgs args) => _block?.SelectSlideCommand.Execute(null);

    private async void OnLostFocus(object sender, RoutedEventArgs args)
    {
        // The timer is stopped first so a pending tick does not commit a second time after this
        // immediate commit.
        _timer.Stop();
        if (_block is not null) await _block.CommitTypingAsync();
    }

    private async void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Unloaded can arrive after the control is already back in the tree; IsLoaded is then true
        // and teardown is skipped.
        if (IsLoaded) return;
        _timer.Stop();
        // The block is held in a local and the field is cleared before the await, so the commit
        // goes to the old block even if a new one attaches meanwhile.
        var block = _block;
        if (block is null) return;
        block.DetachEditor(ReadWords);
        block.PropertyChanged -= OnBlockChanged;
        _block = null;
        await block.CommitTypingAsync();
    }

    // The click's own toggle is undone; the chip shows IsSelected once the selection lands.
    private void OnChipClick(object sender, RoutedEventArgs args) => SlideChip.IsChecked = _block?.IsSelected == true;

    private void OnChipEntered(object sender, PointerRoutedEventArgs args) => _block?.SetHovered(true);
    private void OnChipExited(object sender, PointerRoutedEventArgs args) => _block?.SetHovered(false);

    private void OnChipDragStarting(UIElement sender, DragStartingEventArgs args) => AddWordsPayload(args, selectionOnly: false);
    private void OnWordsDragStarting(UIElement sender, DragStartingEventArgs args) => AddWordsPayload(args, selectionOnly: true);

    private void AddWordsPayload(DragStartingEventArgs args, bool selectionOnly)
    {
        // With no block the drag is cancelled. A chip drag carries only the slide id, while a
        // words drag also carries the visible selection's start and length.
        if (_block is null)
        {
            args.Cancel = true;
            return;
        }
        args.Data.Properties[WordsSlideFormat] = _block.SlideId;
        if (selectionOnly)
        {
            var (start, length) = VisibleSelection();
            args.Data.Properties[WordsStartFormat] = start;
            args.Data.Properties[WordsLengthFormat] = length;
        }
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }

    private static bool Down(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;

    private void OnWordsKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (Down(VirtualKey.Control) && args.Key is VirtualKey.End or VirtualKey.Home)
            args.Handled = true;
    }

    // The word shortcuts attach as PreviewKeyDown so they fire before the editor consumes the keystroke.
    private void OnWordsPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Every shortcut needs Ctrl (Menu is Alt): Ctrl+Enter makes a new slide from the caret,
        // Ctrl+Alt+Enter moves the rest, Ctrl+K adds a prompt, and Ctrl+Alt+1/2/3 add as title,
        // point or new slide.
        if (_block is null || !Down(VirtualKey.Control)) return;

        if (args.Key == VirtualKey.Enter)
        {
            args.Handled = true;
            if (Down(VirtualKey.Menu))
            {
                _block.MoveRestCommand.Execute(null);
                return;
            }
            _block.NewSlideFromCaretCommand.Execute(null);
            return;
        }

        if (args.Key == VirtualKey.K)
        {
            args.Handled = true;
            _block.AddPromptCommand.Execute(null);
            return;
        }

        if (Down(VirtualKey.Menu) && args.Key is VirtualKey.Number1 or VirtualKey.Number2 or VirtualKey.Number3)
        {
            args.Handled = true;
            IAsyncRelayCommand command = args.Key == VirtualKey.Number1 ? _block.AddAsTitleCommand
                : args.Key == VirtualKey.Number2 ? _block.AddAsPointCommand
                : _block.AddAsNewSlideCommand;
            // The async add commands run only when CanExecute allows; the key stays handled either
            // way.
            if (command.CanExecute(null)) command.Execute(null);
        }
    }
}
