using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Slides.Home;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Looks;

/// <summary>
/// The core's designs for a deck that is already open, its own design marked. Choosing one
/// closes the dialog with that design's id; the workspace's design flow decides what changes.
/// </summary>
public sealed partial class DesignChooserDialog : ContentDialog, ISlidesPreviewOwner
{
    private SlideRenderer? _renderer;
    private string? _chosen;

    public DesignChooserDialog() => InitializeComponent();

    /// <summary>Draws the design previews; the editor's renderer.</summary>
    public SlideRenderer? Renderer
    {
        get => _renderer;
        set
        {
            _renderer = value;
            SlidesPreviewHost.UpdateRenderers(this, value);
        }
    }

    /// <summary>Shows the designs; the id of the one chosen, or null when the dialog closed without a choice.</summary>
    public async Task<string?> PickAsync()
    {
        _chosen = null;
        await ShowAsync();
        return _chosen;
    }

    /// <summary>Takes a design as the choice and closes the dialog.</summary>
    public void Choose(string designId)
    {
        _chosen = designId;
        Hide();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is SlidesHomeViewModel designs)
        {
            await designs.InitializeDesignsAsync();
        }
    }

    private async void OnDesignContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        SlidesContainerBindings.Apply(args, nameof(GalleryDesignItem.ChooseName));
        // Previews load only for containers that are being shown, not ones returning to the
        // recycle queue.
        if (!args.InRecycleQueue && args.Item is GalleryDesignItem design)
        {
            await design.LoadPreviewAsync();
        }
    }
}
