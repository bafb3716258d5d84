/*
 * A WinUI grid of slide tiles whose per-tile context menu, drag-to-reorder and keyboard menu key
 * all call the view model taken from DataContext. A lifetime token guards these calls. Loading the
 * view or changing its DataContext replaces the token, and unloading cancels it, so menus built
 * for an earlier view model do nothing. Tile width is recomputed from the grid width on load and
 * on resize. A drag stores the slide id under a private data-package key, and a drop passes that
 * id with the target tile's id to ReorderAsync.
 */
using RALVALIA.App.Slides.Home;
using RALVALIA.App.Slides.Editor;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

using Windows.ApplicationModel.DataTransfer;
using Windows.System;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace RALVALIA.App.Slides.AllSlides;

/// <summary>
/// Shows every slide of the presentation as a tile and keeps their order.
/// </summary>
public sealed partial class SlidesAllSlidesView : UserControl
{
    /// <summary>
    /// Key in the drag package's Properties; drag-over only accepts packages that carry it, so
    /// drags from other sources are not taken as moves.
    /// </summary>
    const string SlideFormat = "RALVALIA.Slides.Slide";

    /// <summary>
    /// Each context menu reads this token when it is populated; its items are disabled and ignore
    /// clicks once the token is cancelled or replaced.
    /// </summary>
    CancellationTokenSource? _viewLifetime;

    public SlidesAllSlidesView() => InitializeComponent();

    SlidesAllSlidesViewModel? ViewModel => DataContext as SlidesAllSlidesViewModel;

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        RenewLifetime();
        ResizeTiles();
    }

    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        this._viewLifetime?.Cancel();
        this._viewLifetime?.Dispose();
        this._viewLifetime = null;
    }

    void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => RenewLifetime();

    void RenewLifetime()
    {
        // The old token is cancelled before a new one is made, so menu items captured under the
        // previous view model become inert.
        this._viewLifetime?.Cancel();
        this._viewLifetime?.Dispose();
        this._viewLifetime = new();
    }

    void OnGridSizeChanged(object sender, SizeChangedEventArgs args) => ResizeTiles();

    void ResizeTiles()
    {
        // ItemsPanelRoot is null until the panel is realized, so an early call simply skips
        // resizing.
        if (this.SlideGrid.ItemsPanelRoot is not ItemsWrapGrid grid)
        {
            return;
        }

        // Example: ActualWidth 700 gives available 672, columns floor(672/220) = 3, and ItemWidth
        // min(310, 224) = 224; any width below 248 is clamped to 220, which gives one column.
        double available = Math.Max(220, this.SlideGrid.ActualWidth - 28);
        double columns = Math.Max(1, Math.Floor(available / 220));
        grid.ItemWidth = Math.Min(310, available / columns);
    }

    void OnSlideContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        SlidesContainerBindings.Apply(args, "AutomationName");
        // Containers are recycled, so the old menu is cleared first; otherwise a recycled
        // container would keep the menu of the slide it showed before.
        args.ItemContainer.ContextFlyout = null;
        if (!args.InRecycleQueue && args.Item is AllSlidesTileViewModel slide)
        {
            args.ItemContainer.ContextFlyout = MakeContextMenu(slide.Id);
        }
    }

    MenuFlyout MakeContextMenu(string slideId)
    {
        MenuFlyout menu = new();
        // Captured once, so the menu stays tied to this view model and disables itself after
        // DataContext points elsewhere.
        SlidesAllSlidesViewModel? owner = this.ViewModel;

        // Rebuilds every item from scratch. The first build skips the clipboard check, so Paste
        // starts disabled; each Opening rebuilds the menu with the clipboard check and the current
        // slide state.
        void Populate(bool readClipboard)
        {
            menu.Items.Clear();
            // With no live lifetime, an already-cancelled token is used, which makes active false
            // and every item disabled.
            CancellationToken token = this._viewLifetime?.Token ?? new(canceled: true);
            AllSlidesTileViewModel? slide = owner?.Slides.FirstOrDefault(slide => slide.Id == slideId);
            bool active = owner is not null && ReferenceEquals(owner, this.ViewModel)
                && slide is not null && !token.IsCancellationRequested && owner.CanInteract;

            void Add(string name, Func<Task<bool>> action, bool enabled = true)
            {
                MenuFlyoutItem item = new()
                {
                    Text = name,
                    IsEnabled = active && enabled
                };
                AutomationProperties.SetName(item, name);
                item.Click += async (_, _) =>
                {
                    // Checked again at click time because the view may have unloaded, or its view
                    // model changed, after the menu was populated.
                    if (token.IsCancellationRequested || !ReferenceEquals(owner, this.ViewModel))
                    {
                        return;
                    }

                    _ = await action();
                };
                menu.Items.Add(item);
            }

            Add("Present from This Slide", () => owner!.PresentFromAsync(slideId), owner?.CanPresentFrom(slideId) ?? false);
            menu.Items.Add(new MenuFlyoutSeparator());
            Add("New Slide", () => owner!.ApplyContextAsync(slideId, SlideContextAction.NewAfter, token));
            Add("Duplicate Slide", () => owner!.ApplyContextAsync(slideId, SlideContextAction.Duplicate, token));
            Add("Copy Slide", () => owner!.CopySlideAsync(slideId, SlidesNativeClipboard.PublishAsync, token));
            Add("Paste Slide", () => owner!.PasteSlideAsync(slideId, cancellation => SlidesNativeClipboard.ReadAsync(true, cancellation), token), readClipboard && SlidesNativeClipboard.CanPasteSlide());
            menu.Items.Add(new MenuFlyoutSeparator());
            // The label is chosen from the slide's current Hidden flag each time the menu opens;
            // both labels trigger the same toggle.
            Add(slide?.Hidden == true ? "Show in Presentation" : "Hide in Presentation", () => owner!.ApplyContextAsync(slideId, SlideContextAction.ToggleHidden, token));
            Add("Move Up", () => owner!.ApplyContextAsync(slideId, SlideContextAction.MoveUp, token), slide is not null && slide.Index > 0);
            // Example: with 5 slides, the tile at Index 4 gets Move Down disabled, since 5 < 5 is
            // false.
            Add("Move Down", () => owner!.ApplyContextAsync(slideId, SlideContextAction.MoveDown, token), slide is not null && slide.Index + 1 < owner!.Slides.Count);
            menu.Items.Add(new MenuFlyoutSeparator());
            Add("Delete Slide", () => owner!.ApplyContextAsync(slideId, SlideContextAction.Delete, token));
        }

        Populate(readClipboard: false);
        menu.Opening += (_, _) => Populate(readClipboard: true);
        return menu;
    }

    void OnDragItemsStarting(object sender, DragItemsStartingEventArgs args)
    {
        // Only the first dragged item is carried. The drag is cancelled when interaction is not
        // allowed or that item is not a slide tile.
        if (this.ViewModel?.CanInteract != true
            || args.Items.FirstOrDefault() is not AllSlidesTileViewModel slide)
        {
            args.Cancel = true;
            return;
        }

        args.Data.Properties[SlideFormat] = slide.Id;
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }

    void OnItemDragOver(object sender, DragEventArgs args)
    {
        if (this.ViewModel?.CanInteract != true
            || !args.DataView.Properties.ContainsKey(SlideFormat))
        {
            return;
        }

        args.AcceptedOperation = DataPackageOperation.Move;
        args.Handled = true;
    }

    async void OnItemDrop(object sender, DragEventArgs args)
    {
        // The destination is the slide bound to the element that received the drop, not the slide
        // under the pointer's index.
        if (this.ViewModel is null
            || sender is not FrameworkElement element
            || element.DataContext is not AllSlidesTileViewModel destination
            || !args.DataView.Properties.TryGetValue(SlideFormat, out object? value)
            || value is not string sourceId)
        {
            return;
        }

        args.Handled = true;
        _ = await this.ViewModel.ReorderAsync(sourceId, destination.Id);
    }

    void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Because && binds tighter than ||, the Shift check applies only to F10; the Application
        // key alone also opens the menu.
        bool applicationMenu = args.Key == VirtualKey.Application
            || args.Key == VirtualKey.F10
                && (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        if (!applicationMenu)
        {
            return;
        }

        DependencyObject? focused = FocusManager.GetFocusedElement(this.XamlRoot) as DependencyObject;
        // Walks up the visual tree from the focused element to the tile container that encloses
        // it.
        while (focused is not null
            && focused is not GridViewItem)
        {
            focused = VisualTreeHelper.GetParent(focused);
        }

        // Falls back to the selected slide's container when focus is not inside a tile;
        // ContainerFromItem gives null for an item that is not realized, and then nothing is
        // shown.
        GridViewItem? item = focused as GridViewItem
            ?? (this.ViewModel?.SelectedSlide is { } selected
                ? this.SlideGrid.ContainerFromItem(selected) as GridViewItem
                : null);
        FlyoutBase? flyout = item?.ContextFlyout;
        if (flyout is null)
        {
            return;
        }

        args.Handled = true;
        flyout.ShowAt(item);
    }
}
