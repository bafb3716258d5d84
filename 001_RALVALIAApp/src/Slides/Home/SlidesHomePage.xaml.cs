/*
 * Code-behind for the slides home page: it starts the view model on each Loaded event, passes
 * renderer changes on to the preview host, keeps accessibility text on recycled list rows in step
 * with their items, and takes dropped files. Drag-over and drop use the same
 * SlidesHomeViewModel.AcceptsPath test. Drop opens only the first accepted file. Both handlers
 * hold a deferral across their awaits, so the drag waits for the async checks to finish.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Home;

public sealed partial class SlidesHomePage : UserControl, ISlidesPreviewOwner
{
    /// <summary>
    /// Setting this property from XAML reaches the preview host through OnRendererChanged.
    /// </summary>
    public static readonly DependencyProperty RendererProperty =
        DependencyProperty.Register(
            nameof(Renderer),
            typeof(SlideRenderer),
            typeof(SlidesHomePage),
            new PropertyMetadata(null, OnRendererChanged));

    public SlidesHomePage()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
    }

    public SlideRenderer? Renderer
    {
        get => (SlideRenderer?)GetValue(RendererProperty);
        set => SetValue(RendererProperty, value);
    }

    private static void OnRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // A null or non-SlideRenderer value passes null to the host.
        SlidesPreviewHost.UpdateRenderers(sender, args.NewValue as SlideRenderer);
    }

    private async void OnViewLoaded(object sender, RoutedEventArgs args)
    {
        // Without a SlidesHomeViewModel as DataContext, nothing is initialized.
        if (DataContext is SlidesHomeViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private void OnRecentContainerChanging(
        ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // These are literal property paths, so renaming those properties leaves the rows unnamed
        // without any error.
        SlidesContainerBindings.Apply(args, "OpenName", "DateLabel");
    }

    private async void OnDesignContainerChanging(
        ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        SlidesContainerBindings.Apply(args, nameof(GalleryDesignItem.OpenName), nameof(GalleryDesignItem.OpenHint));
        // Previews load only for containers being shown, not for those entering the recycle queue.
        if (!args.InRecycleQueue && args.Item is GalleryDesignItem design)
        {
            await design.LoadPreviewAsync();
        }
    }

    private async void OnDragOver(object sender, DragEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            // The operation starts as None, so any path that finds no accepted file refuses the
            // drop.
            args.AcceptedOperation = DataPackageOperation.None;
            if (args.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await args.DataView.GetStorageItemsAsync();
                // A single accepted file among many dropped items is enough to accept the whole
                // drag.
                if (items.OfType<StorageFile>().Any(
                    static file => SlidesHomeViewModel.AcceptsPath(file.Path)))
                {
                    args.AcceptedOperation = DataPackageOperation.Copy;
                    DropHint.Text = "Release to import";
                    DropHint.Visibility = Visibility.Visible;
                }
            }

            args.Handled = true;
        }
        catch (Exception)
        {
            // Any failure while reading storage items refuses the drop instead of escaping this
            // async void handler.
            args.AcceptedOperation = DataPackageOperation.None;
        }
        finally
        {
            // Completing the deferral in finally releases the drag on every path.
            deferral.Complete();
        }
    }

    private void OnDragLeave(object sender, DragEventArgs args)
    {
        DropHint.Visibility = Visibility.Collapsed;
    }

    private async void OnDrop(object sender, DragEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            DropHint.Visibility = Visibility.Collapsed;
            if (DataContext is SlidesHomeViewModel viewModel
                && args.DataView.Contains(StandardDataFormats.StorageItems))
            {
                // If several files are dropped, only the first accepted one opens and the rest are
                // ignored.
                var file = (await args.DataView.GetStorageItemsAsync())
                    .OfType<StorageFile>()
                    .FirstOrDefault(candidate => SlidesHomeViewModel.AcceptsPath(candidate.Path));
                if (file is not null)
                {
                    await viewModel.OpenPathAsync(file.Path);
                }
            }

            args.Handled = true;
        }
        catch (Exception)
        {
            // Opening maps every expected document failure to RALVALIA speech.
        }
        finally
        {
            deferral.Complete();
        }
    }
}
