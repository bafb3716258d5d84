using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Slides.Home;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Looks;

/// <summary>
/// The open deck's looks, bound to a LookPickerViewModel: Done restyles every slide in the chosen
/// look, and "Choose Another Design…" closes the picker for the workspace's design flow.
/// </summary>
public sealed partial class LookPickerDialog : ContentDialog, ISlidesPreviewOwner
{
    private SlideRenderer? _renderer;

    public LookPickerDialog() => InitializeComponent();

    /// <summary>Draws the look previews; the editor's renderer.</summary>
    public SlideRenderer? Renderer
    {
        get => _renderer;
        set
        {
            _renderer = value;
            SlidesPreviewHost.UpdateRenderers(this, value);
        }
    }

    /// <summary>The picker closed through "Choose Another Design…".</summary>
    public bool ChoseAnotherDesign { get; private set; }

    private void OnDoneClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The dialog stays open while the look is applied; the view model closes it through the
        // workspace once the look is on every slide, and keeps it open to show an error.
        args.Cancel = true;
        if (DataContext is LookPickerViewModel looks && looks.DoneCommand.CanExecute(null)) looks.DoneCommand.Execute(null);
    }

    private void OnChooseAnotherDesignClick(ContentDialog sender, ContentDialogButtonClickEventArgs args) => ChoseAnotherDesign = true;
}
