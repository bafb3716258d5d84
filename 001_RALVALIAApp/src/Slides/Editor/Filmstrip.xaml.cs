using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Slides.Home;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using UiSettings = Windows.UI.ViewManagement.UISettings;

namespace RALVALIA.App.Slides.Editor;

/// <summary>
/// The vertical filmstrip of the editor: thumbnail list, drag and drop, keyboard and
/// native clipboard integration.
/// </summary>
public sealed partial class Filmstrip : UserControl
{
    // The native slide drag format. Text slides arrive under their own plain format strings.
    private const string SlideFormat = "RALVALIA.Slides.Slide";

    // Scopes every thumbnail menu's actions. Unloading the view or swapping the view model
    // cancels it, invalidating an older open menu; each menu item checks it before acting.
    private CancellationTokenSource _viewLifetime;

    // The view model whose ShowRequested the strip subscribes to; swapped with the DataContext.
    private FilmstripViewModel _watched;

    // Reads the system animation preference so a jump eases when it should and jumps
    // when animations are off.
    private readonly UiSettings _uiSettings = new();

    // Nominal slide width and inter-slide gap, the fallback when the slide's own
    // measurements are not available yet.
    private const double ThumbnailWidth = 136;
    private const double ThumbnailGap = 8;

    // The thumbnail of the current modifier press, so its release is marked handled as well.
    // Null outside a modifier press.
    private string _modifierPress;

    public Filmstrip()
    {
        InitializeComponent();
    }

    private FilmstripViewModel ViewModel => DataContext as FilmstripViewModel;

    private void OnLoaded(object sender, RoutedEventArgs args) => RenewLifetime();

    // Cancels the menus' pending work and stops watching show requests as the view leaves.
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Order matters here. Cancel first so pending menu clicks see cancellation, then dispose
        // and drop the source so later builds get a canceled token.
        _viewLifetime?.Cancel();
        _viewLifetime?.Dispose();
        _viewLifetime = null;
        WatchShowRequests(null);
    }

    // A fresh view model gets a fresh token.
    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) =>
        RenewLifetime();

    private void RenewLifetime()
    {
        // The old token is canceled before it is replaced, so menus built under the previous view
        // model go inert.
        _viewLifetime?.Cancel();
        _viewLifetime?.Dispose();
        _viewLifetime = new CancellationTokenSource();
        WatchShowRequests(ViewModel);
    }

    // Show requests from the view model scroll the filmstrip to the shown slide.
    // Unsubscribed when the view or its view model leaves.
    private void WatchShowRequests(FilmstripViewModel viewModel)
    {
        // Both Loaded and DataContextChanged call in here. This guard keeps a view model from
        // being subscribed twice.
        if (ReferenceEquals(_watched, viewModel))
        {
            return;
        }

        if (_watched is not null)
        {
            _watched.ShowRequested -= OnShowRequested;
        }

        _watched = viewModel;
        if (viewModel is not null)
        {
            viewModel.ShowRequested += OnShowRequested;
        }
    }

    // ScrollIntoView only brings the slide to the nearest viewport edge. When the list's
    // scroller is measured, the offset comes from the shared scroll mapping instead, using
    // the nominal slide size until the container is laid out.
    private void OnShowRequested(object sender, SlideThumbnailViewModel slide)
    {
        try
        {
            // The slides above the selection may not be realized yet, so the extent would
            // understate the real scroll range.
            SlideList.UpdateLayout();

            FilmstripViewModel owner = ViewModel;
            ScrollViewer scroller = SlideList.Scroller;
            // A zero viewport width means the scroller has not been measured yet. In that case the
            // offset mapping is skipped in favour of ScrollIntoView.
            bool minimap = owner is not null && scroller is not null && scroller.ViewportWidth > 0;
            if (minimap)
            {
                int index = owner.Slides.IndexOf(slide);
                if (index >= 0)
                {
                    double width = ThumbnailWidth;
                    double gap = ThumbnailGap;
                    if (SlideList.ContainerFromItem(slide) is FrameworkElement container &&
                        container.ActualWidth > 0)
                    {
                        width = container.ActualWidth;
                        // The container's right margin serves as the gap between slides on the
                        // horizontal strip.
                        gap = container.Margin.Right;
                    }

                    // The shared offset mapping, on the strip's x-axis.
                    double offset = FilmstripScroll.Offset(
                        index,
                        owner.Slides.Count,
                        width,
                        gap,
                        scroller.ViewportWidth,
                        scroller.ExtentWidth);
                    // Animation follows the system setting: the view eases when animations are on
                    // and jumps when they are off.
                    scroller.ChangeView(offset, null, null, disableAnimation: !_uiSettings.AnimationsEnabled);
                    return;
                }
            }

            // This is the fallback when the scroller is unmeasured or the slide is no longer in
            // the list.
            SlideList.ScrollIntoView(slide);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // The slide may have been removed before the jump ran.
        }
    }

    // Thumbnails, and the names the SlideView bindings leave out, come from the shared
    // container binder.
    private void OnSlideContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Bindings are applied for every container change, recycled ones included, before any
        // early return.
        SlidesContainerBindings.Apply(args, "AutomationName", null, null);

        var container = args.ItemContainer;
        // The flyout is cleared before the recycle check. A container sent to the recycle queue
        // then never keeps the menu of the slide it used to show.
        container.ContextFlyout = null;

        if (args.InRecycleQueue) return;

        if (args.Item is SlideThumbnailViewModel thumbnail)
        {
            container.ContextFlyout = MakeContextMenu(thumbnail.Id);
        }
    }

    // Built per slide and rebuilt each time it opens.
    private MenuFlyout MakeContextMenu(string slideId)
    {
        var menu = new MenuFlyout();
        FilmstripViewModel owner = ViewModel;

        void Build(bool readClipboard)
        {
            menu.Items.Clear();

            // Validation is on the origin's view of the list; an action from a menu whose
            // view model has since been replaced is dropped silently.
            FilmstripViewModel origin = owner;
            // A missing lifetime yields an already-canceled token, so every item is built disabled
            // and no click can act.
            CancellationToken token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
            SlideThumbnailViewModel slide = origin?.Slides.FirstOrDefault(s => s.Id == slideId);
            bool active = origin is not null && ReferenceEquals(origin, ViewModel) &&
                          slide is not null && !token.IsCancellationRequested;

            // The headers count the slides the menu acts on; Copy and the moves stay single-slide.
            IReadOnlyList<SlideThumbnailViewModel> targets = origin?.ContextTargets(slideId) ?? [];
            // With no targets, the count is clamped to 1, so the headers still read as a
            // single-slide action.
            int count = Math.Max(1, targets.Count);
            // This is true when nothing is targeted or at least one target is not hidden. It
            // selects which wording the Skip item gets.
            bool nonePicked = targets.Count == 0 || targets.Any(t => !t.Hidden);

            void Item(string name, Func<Task<bool>> action, bool enabled = true)
            {
                var entry = new MenuFlyoutItem { Text = name, IsEnabled = active && enabled };
                AutomationProperties.SetName(entry, name);
                entry.Click += async (_, _) =>
                {
                    // The menu can outlive its view. A click is re-checked against the token and
                    // the current view model, because the enabled state was fixed when the menu
                    // was built.
                    if (token.IsCancellationRequested || !ReferenceEquals(origin, ViewModel))
                    {
                        return;
                    }

                    await action();
                };
                menu.Items.Add(entry);
            }

            Item(
                "Present from This Slide",
                () => origin.PresentFromAsync(slideId),
                origin?.CanPresentFrom(slideId) ?? false);

            menu.Items.Add(new MenuFlyoutSeparator());
            Item("New Slide", () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.New, token));
            Item(
                FilmstripMenuText.Duplicate(count),
                () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.Duplicate, token));
            // Publishes the slide to the native slide clipboard.
            Item(
                "Copy Slide",
                () => origin.CopySlideAsync(slideId, SlidesNativeClipboard.PublishAsync, token),
                count == 1);
            // The clipboard is only consulted once the menu actually opens.
            Item(
                "Paste Slide",
                () => origin.PasteSlideAsync(
                    slideId,
                    cancel => SlidesNativeClipboard.ReadAsync(true, cancel),
                    token),
                readClipboard && SlidesNativeClipboard.CanPasteSlide());
            menu.Items.Add(new MenuFlyoutSeparator());
            Item(FilmstripMenuText.Skip(nonePicked, count), () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.ToggleHidden, token));
            Item("Move Up", () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.MoveUp, token),
                count == 1 && slide is not null && slide.Index > 0);
            Item(
                "Move Down",
                () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.MoveDown, token),
                count == 1 && slide is not null && slide.Index + 1 < origin.Slides.Count);
            menu.Items.Add(new MenuFlyoutSeparator());
            Item(FilmstripMenuText.Delete(count), () => origin.ApplyPickedContextAsync(slideId, SlideContextAction.Delete, token));
        }

        Build(readClipboard: false);
        // The first build skips the clipboard. Only an opening menu reads it, so realizing or
        // recycling thumbnails never touches the clipboard. Each opening also picks up the current
        // targets, counts and token.
        menu.Opening += (_, _) => Build(readClipboard: true);
        return menu;
    }

    // Dragging a thumbnail starts a slide move; dropping onto another thumbnail
    // reorders. A text slide dropped onto a thumbnail relinks it.
    private void OnDragItemsStarting(object sender, DragItemsStartingEventArgs args)
    {
        // A drag whose first item is not a slide thumbnail is canceled outright.
        if (args.Items.FirstOrDefault() is not SlideThumbnailViewModel thumbnail)
        {
            args.Cancel = true;
            return;
        }

        // Only the slide id travels with the drag.
        args.Data.Properties[SlideFormat] = thumbnail.Id;
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }

    private void OnItemDragOver(object sender, DragEventArgs args)
    {
        DataPackagePropertySetView properties = args.DataView.Properties;
        if (properties.ContainsKey(SlideFormat) ||
            properties.ContainsKey("RALVALIA.Slides.Words.Slide"))
        {
            // The accepted operation has to be set here, or the item's Drop handler is not raised.
            args.AcceptedOperation = DataPackageOperation.Move;
            args.Handled = true;
        }
    }

    private async void OnItemDrop(object sender, DragEventArgs args)
    {
        if (ViewModel is not { } viewModel ||
            sender is not FrameworkElement { DataContext: SlideThumbnailViewModel target })
        {
            return;
        }

        DataPackagePropertySetView properties = args.DataView.Properties;
        if (properties.TryGetValue(SlideFormat, out object slideId) && slideId is string sourceId)
        {
            // Handled is set before the first await. After it, this async void handler has already
            // returned to the event system.
            args.Handled = true;
            await viewModel.ReorderAsync(sourceId, target.Index);
            return;
        }

        if (properties.TryGetValue(
                "RALVALIA.Slides.Words.Slide",
                out object wordsSlideId) && wordsSlideId is string wordsSlide)
        {
            args.Handled = true;
            // Start and length stay null when the property is missing or is not an int.
            int? start = properties.TryGetValue("RALVALIA.Slides.Words.Start", out object s) && s is int draggedStart
                ? draggedStart
                : null;
            int? length = properties.TryGetValue("RALVALIA.Slides.Words.Length", out object l) && l is int draggedLength
                ? draggedLength
                : null;
            await viewModel.RelinkAsync(wordsSlide, start, length, target.Id);
        }
    }

    private static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    // Ctrl+click toggles a slide in the pick set and Shift+click extends it. Outside the
    // two modifiers a plain click collapses a multi-slide selection back to one.
    private async void OnThumbnailPointerPressed(object sender, PointerRoutedEventArgs args)
    {
        if (ViewModel is not { } viewModel || sender is not FrameworkElement { DataContext: SlideThumbnailViewModel slide })
        {
            return;
        }

        // Right and middle presses must not collapse the selection: the context menu acts
        // on the selection the user right-clicked.
        if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Clears any press left from a release that never arrived on the same thumbnail.
        _modifierPress = null;

        // Reads the keys that are held down right now.
        bool shift = Down(VirtualKey.Shift);
        bool ctrl = Down(VirtualKey.Control);

        if (!shift && !ctrl)
        {
            // A plain click only collapses a multi-slide pick. A single pick is left to the list's
            // own selection handling.
            if (viewModel.HasMultiplePicked)
            {
                await viewModel.PickAsync(slide.Id, FilmstripPick.Replace);
            }

            return;
        }

        // Handled: the strip's own handler would collapse a pick set that is about to grow.
        args.Handled = true;
        _modifierPress = slide.Id;

        // Focus moves to the clicked container so keyboard navigation continues from it.
        if (SlideList.ContainerFromItem(slide) is Control container)
        {
            container.Focus(FocusState.Pointer);
        }

        // When Shift and Ctrl are both held, Shift wins and the pick extends.
        await viewModel.PickAsync(slide.Id, shift ? FilmstripPick.Extend : FilmstripPick.Toggle);
    }

    // The release of a modifier press is marked handled as well, so the list's own release
    // handling leaves the pick set alone.
    private void OnThumbnailPointerReleased(object sender, PointerRoutedEventArgs args)
    {
        // Only the release on the same thumbnail as the modifier press is swallowed.
        if (_modifierPress is not null &&
            sender is FrameworkElement { DataContext: SlideThumbnailViewModel slide } &&
            slide.Id == _modifierPress)
        {
            _modifierPress = null;
            args.Handled = true;
        }
    }

    // The menu key and Shift+F10 open a thumbnail's menu; Ctrl+A, Delete and Backspace,
    // Left/Right and Home/End act on the slides. Other keys are left to the list.
    private async void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        FilmstripViewModel viewModel = ViewModel;
        // An empty deck or a missing view model leaves every key to the list.
        if (viewModel is null || viewModel.Slides.Count == 0)
        {
            return;
        }

        if (args.Key == VirtualKey.Application || (args.Key == VirtualKey.F10 && Down(VirtualKey.Shift)))
        {
            // Walks up from the focused element to its list item. When focus is not inside an
            // item, the selected slide's container is used, or the first slide when none is
            // selected.
            DependencyObject current = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
            while (current is not null && current is not ListViewItem)
            {
                current = VisualTreeHelper.GetParent(current);
            }

            ListViewItem container = current as ListViewItem ??
                SlideList.ContainerFromIndex(viewModel.SelectedSlide?.Index ?? 0) as ListViewItem;
            if (container?.ContextFlyout is { } flyout)
            {
                args.Handled = true;
                flyout.ShowAt(container);
            }

            return;
        }

        bool ctrl = Down(VirtualKey.Control);

        // Ctrl+A inside the slide list picks every slide.
        if (ctrl && args.Key == VirtualKey.A &&
            args.OriginalSource is DependencyObject originalA && InSlideList(originalA))
        {
            args.Handled = true;
            viewModel.SelectAll();
            return;
        }

        // Deleting from the keyboard removes the picked slides, unless a selected canvas
        // object owns the key.
        if (!ctrl && args.Key is VirtualKey.Delete or VirtualKey.Back &&
            args.OriginalSource is DependencyObject originalDelete && InSlideList(originalDelete))
        {
            // Returns without Handled, so the key still reaches the canvas.
            if (viewModel.CanvasOwnsDelete)
            {
                return;
            }

            args.Handled = true;
            // WasKeyDown marks auto-repeat, letting the view model tell a held key from a fresh
            // press.
            await viewModel.DeleteFromKeyboardAsync(args.KeyStatus.WasKeyDown);
            // Deletion changes the containers, so focus is put back on the slide now selected.
            KeepKeyboardOnSlideOnShow(viewModel);
            return;
        }

        // Only these four keys are mapped. Up, Down and the rest fall through to the list
        // unhandled.
        FilmstripMove? move = args.Key switch
        {
            VirtualKey.Left => FilmstripMove.Previous,
            VirtualKey.Right => FilmstripMove.Next,
            VirtualKey.Home => FilmstripMove.First,
            VirtualKey.End => FilmstripMove.Last,
            _ => null
        };
        if (move is not { } direction)
        {
            return;
        }

        args.Handled = true;
        // Holding Shift extends the pick while moving.
        await viewModel.MoveAsync(direction, Down(VirtualKey.Shift));
    }

    // Lays the list out again and hands the selected slide's container keyboard focus.
    private void KeepKeyboardOnSlideOnShow(FilmstripViewModel viewModel)
    {
        SlideThumbnailViewModel slide = viewModel.SelectedSlide;
        if (slide is null)
        {
            return;
        }

        // The layout pass realizes the container for the newly selected slide before it is looked
        // up.
        SlideList.UpdateLayout();
        if (SlideList.ContainerFromItem(slide) is Control container)
        {
            container.Focus(FocusState.Keyboard);
        }
    }

    // True when the source sits inside the slide list.
    private bool InSlideList(object source)
    {
        DependencyObject parent = source as DependencyObject;
        // A null or non-visual source ends the walk at null, giving false.
        while (parent is not null && !ReferenceEquals(parent, SlideList))
        {
            parent = VisualTreeHelper.GetParent(parent);
        }

        return ReferenceEquals(parent, SlideList);
    }
}
