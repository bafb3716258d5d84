using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

// The New Deck entry surface: the user types their points and the
// `outline.append` edit turns them into slides. It reports back through the
// created callback.
public sealed partial class SlidesOutlineViewModel(SlidesEditorViewModel editor, Action? onCreated = null)
    : ObservableObject
{
    private readonly SlidesEditorViewModel _editor = editor;
    private readonly Action? _onCreated = onCreated;

    private string _outline = "";

    public string Outline
    {
        get => _outline;
        set
        {
            // Every change to the outline can flip CanCreate and ShowsPlaceholder, so the command
            // state is refreshed on each set.
            if (SetProperty(ref _outline, value))
                RefreshCommands();
        }
    }

    public bool ShowsPlaceholder => Outline.Length == 0;
    public bool CanEdit => !_editor.IsBusy;
    public bool CanCreate => !_editor.IsBusy && !string.IsNullOrWhiteSpace(Outline);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateSlidesAsync()
    {
        // Guards against a direct call or a stale command state while the editor became busy.
        if (!CanCreate)
            return;
        // The slide count before the edit tells whether the edit actually added slides; an applied
        // edit that added none leaves the outline and skips the callback.
        int before = _editor.Summary.Slides.Count;
        string submitted = Outline;
        bool applied = await _editor.ApplyEditAsync(new EditCommand
        {
            Op = "outline.append",
            Text = submitted,
        });
        if (!applied || _editor.Summary.Slides.Count <= before)
            return;

        // A line typed while the request was in flight must survive.
        if (string.Equals(Outline, submitted, StringComparison.Ordinal))
            Outline = "";
        _onCreated?.Invoke();
    }

    /// <summary>
    /// Call this when the editor's busy state changes, since CanEdit and CanCreate read it and
    /// nothing here observes it.
    /// </summary>
    public void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanCreate));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowsPlaceholder));
        CreateSlidesCommand.NotifyCanExecuteChanged();
    }
}
