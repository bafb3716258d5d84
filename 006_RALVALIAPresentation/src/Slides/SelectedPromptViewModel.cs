/*
 * Represents one audience prompt chip on the selected slide, holding the chip, the slide id and
 * the editor. Its commands preview, review or delete that cue through the editor, each enabled
 * only while the editor is not busy. The owning details view calls RefreshCommands, because
 * nothing here watches IsBusy.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed partial class SelectedPromptViewModel : ObservableObject
{
    private readonly CueChip chip;
    private readonly string slideId;
    private readonly SlidesEditorViewModel editor;

    public SelectedPromptViewModel(CueChip chip, string slideId, SlidesEditorViewModel editor) => (this.chip, this.slideId, this.editor) = (chip, slideId, editor);
    public string ChipLabel => chip.ChipLabel;
    /// <summary>
    /// The label is cut to 24 characters with an ellipsis, by the same rule as the details view.
    /// </summary>
    public string ShortLabel => DetailsViewModel.Shorten(chip.ChipLabel, 24);
    public string Help => chip.Help;
    private bool CanAct() => !editor.IsBusy;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task<bool> PreviewAsync() => editor.PreviewPromptAsync(slideId, chip.Cue.Id);

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task<bool> ReviewAsync() => editor.ReviewPromptAsync(slideId, chip.Cue.Id);

    /// <summary>
    /// The slide id goes both to the editor call and into the cue.delete edit itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task<bool> RemoveAsync() => editor.ApplyCanvasEditAsync(slideId, new EditCommand { Op = "cue.delete", SlideId = slideId, Id = chip.Cue.Id });

    internal void RefreshCommands()
    {
        PreviewCommand.NotifyCanExecuteChanged();
        ReviewCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
    }
}
