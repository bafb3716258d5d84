/*
 * Pointer, context-menu and selection-chrome handling for the slide canvas, with background asset
 * preparation before the surface is refit. A press on empty surface starts a marquee whose start
 * point, scale, pointer id and linked cancellation live in shared fields until release, cancel or
 * capture loss clears them. A press on an object starts a drag, or cell editing for tables.
 * Context-menu items and marquee releases capture the view model, slide id and lifetime token when
 * created, and do nothing if any of these has changed by the time they run. Menu opening and
 * closing bracket a compound edit on the panes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.App.Slides.Home;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using Microsoft.UI;
using Microsoft.UI.Input;
using SkiaSharp;
using SkiaSharp.Views.Windows;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// <summary>
    /// Loads assets for the display list and, when it contains images, warms pictures at the
    /// on-screen pixel scale, then refits only if this list, renderer and generation are still
    /// current. Exceptions are swallowed, so a failed or superseded preparation just leaves the
    /// surface as it was.
    /// </summary>
    async Task PrepareSurfaceAsync(DisplayList list, SlideRenderer? renderer, long generation, CancellationToken lifetime) {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        try {
            // Published so other code can reach the in-flight preparation through this field; the
            // finally block clears it only while it still refers to this source.
            _surfacePreparation = cancellation;
            await SlidesPreviewHost.PrepareAssetsAsync(renderer, list, cancellation.Token);
            if (renderer is not null && list.Elements.Any(element => element.Kind == "image")) {
                // Pixel scale is layout scale times rasterization scale, e.g. layout 0.5 on a 1.5
                // display gives 0.75.
                var warmScale = (float)(SlidesCanvasZoomLayout.Create(
                    CanvasScroller.ActualWidth,
                    CanvasScroller.ActualHeight,
                    list.Width,
                    list.Height,
                    _zoom).Scale * (XamlRoot?.RasterizationScale ?? 1d));
                if (warmScale > 0f && !renderer.PicturesReady(list, warmScale)) {
                    // Warming runs on the thread pool, so the checks below must be repeated after
                    // returning to the UI context.
                    await Task.Run(() => renderer.WarmPictures(list, warmScale), cancellation.Token);
                }
            }
            // Any change while awaiting (unload, new list, new renderer, or a later generation
            // already completed) drops this result instead of refitting with stale state.
            if (cancellation.IsCancellationRequested || !IsLoaded || !ReferenceEquals(_viewModel?.DisplayList, list) ||
                !ReferenceEquals(Renderer, renderer) || !_surfacePublication.Complete(list, generation)) { return; }
            FitAndUpdate();
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) { }
        finally { if (ReferenceEquals(_surfacePreparation, cancellation)) { _surfacePreparation = null; } }
    }

    /// <summary>
    /// Positions the selection border and resize handles in pixel space by multiplying slide-unit
    /// bounds by scale; null bounds hide them all.
    /// </summary>
    void UpdateSelectionChrome(RectValue? bounds, double scale) {
        var visible = bounds is not null;
        SelectionBoundsBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var handle in _resizeHandles) { handle.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
        if (bounds is null) { return; }
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(SelectionBoundsBorder, bounds.X * scale); Microsoft.UI.Xaml.Controls.Canvas.SetTop(SelectionBoundsBorder, bounds.Y * scale);
        SelectionBoundsBorder.Width = Math.Max(0, bounds.Width * scale); SelectionBoundsBorder.Height = Math.Max(0, bounds.Height * scale);
        // Each handle sits at a fractional point of the bounds, shifted 9 pixels left and up; e.g.
        // X 100, Width 200, fraction 1, scale 0.5 gives (100+200)*0.5-9 = 141. The per-handle
        // visibility set here overrides the blanket one above.
        for (var index = 0; index < _resizeHandles.Count; index++) {
            var position = SlidesCanvasGeometry.Handle(index);
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_resizeHandles[index], (bounds.X + bounds.Width * position.Item1) * scale - 9);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(_resizeHandles[index], (bounds.Y + bounds.Height * position.Item2) * scale - 9);
            _resizeHandles[index].Visibility = SlidesCanvasGeometry.HandleIsShown(index, bounds.Width * scale, bounds.Height * scale) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
    static string Description(DisplayElement element) => SlidesCanvasAccessibility.Description(element);

    /// <summary>
    /// Builds a new menu per request and records it, its edit item, origin view model, source id
    /// and slide id in fields for the opening and closing handlers.
    /// </summary>
    MenuFlyout MakeContextMenu(string sourceId) {
        var menu = new MenuFlyout();
        // Starts disabled; it is kept in _contextEditItem. Its click edits the first selected
        // element, falling back to the clicked one.
        var edit = new MenuFlyoutItem { Text = "Edit text", IsEnabled = false };
        edit.Click += async (_, _) => await BeginInlineTextAsync(_viewModel?.SelectedElementIds.FirstOrDefault() ?? sourceId);
        AutomationProperties.SetName(edit, edit.Text);
        menu.Items.Add(edit);

        // Shown when any element on the slide is a table, not only when the clicked one is.
        if (_viewModel?.DisplayList?.Elements.Any(element => element.Kind == "table") == true) {
            var editTable = new MenuFlyoutItem { Text = "Edit table", IsEnabled = true };
            AutomationProperties.SetName(editTable, editTable.Text);
            editTable.Click += OnEditTable;
            menu.Items.Add(editTable);
        }

        var origin = _viewModel;
        var slideId = origin?.DisplayList?.SlideId;
        // Without a view lifetime the token is already cancelled, so every item built here ignores
        // clicks.
        var lifetime = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        var copy = new MenuFlyoutItem { Text = "Copy" };
        AutomationProperties.SetName(copy, copy.Text);
        copy.Click += async (_, _) => {
            if (origin is null || slideId is null || lifetime.IsCancellationRequested ||
                !ReferenceEquals(origin, _viewModel)) { return; }
            await origin.ApplyContextEditAsync(sourceId, new EditCommand { Op = "element.copy" }, slideId, lifetime);
        };
        menu.Items.Add(copy);
        AddItem(menu, "Duplicate", new EditCommand { Op = "element.duplicate" }, sourceId);
        menu.Items.Add(new MenuFlyoutSeparator());
        AddItem(menu, "Group", new EditCommand { Op = "element.group" }, sourceId, CanGroup(sourceId));
        AddItem(menu, "Ungroup", new EditCommand { Op = "element.ungroup" }, sourceId, _viewModel?.DisplayList?.Elements.FirstOrDefault(element => element.SourceId == sourceId)?.GroupId is not null);
        AddItem(menu, "Bring to front", new EditCommand { Op = "element.order", Order = "front" }, sourceId);
        AddItem(menu, "Send to back", new EditCommand { Op = "element.order", Order = "back" }, sourceId);
        menu.Items.Add(new MenuFlyoutSeparator());
        AddItem(menu, "Align left", new EditCommand { Op = "element.align", Alignment = "left" }, sourceId);
        AddItem(menu, "Align center", new EditCommand { Op = "element.align", Alignment = "center" }, sourceId);
        AddItem(menu, "Align right", new EditCommand { Op = "element.align", Alignment = "right" }, sourceId);
        AddItem(menu, "Align top", new EditCommand { Op = "element.align", Alignment = "top" }, sourceId);
        AddItem(menu, "Align middle", new EditCommand { Op = "element.align", Alignment = "middle" }, sourceId);
        AddItem(menu, "Align bottom", new EditCommand { Op = "element.align", Alignment = "bottom" }, sourceId);
        menu.Items.Add(new MenuFlyoutSeparator());
        var distributable = CanDistribute(sourceId);
        AddItem(menu, "Distribute horizontally", new EditCommand { Op = "element.distribute", Axis = "horizontal" }, sourceId, distributable);
        AddItem(menu, "Distribute vertically", new EditCommand { Op = "element.distribute", Axis = "vertical" }, sourceId, distributable);
        menu.Items.Add(new MenuFlyoutSeparator());
        AddItem(menu, "Lock position", new EditCommand { Op = "element.set", Id = sourceId, Patch = new ElementPatch { Locked = true } }, sourceId);
        AddItem(menu, "Unlock position", new EditCommand { Op = "element.set", Id = sourceId, Patch = new ElementPatch { Locked = false } }, sourceId);
        menu.Items.Add(new MenuFlyoutSeparator());
        AddItem(menu, "Delete", new EditCommand { Op = "element.delete" }, sourceId, CanDelete(sourceId));
        foreach (var action in SlidesTemplateObjects.ContextActions(_viewModel?.DisplayList, sourceId)) { AddItem(menu, action.Title, action.Command, sourceId, action.Enabled); }
        _contextMenu = menu;
        _contextEditItem = edit;
        _contextOrigin = origin;
        _contextSourceId = sourceId;
        _contextSlideId = slideId;
        menu.Closed += OnContextMenuClosed;
        // Opening begins a compound edit (restored after 30 seconds) and closing ends it, so
        // commands from one menu session are grouped.
        menu.Closed += (_, _) => _viewModel?.Panes.EndCompoundEdit();
        menu.Opening += (_, _) => {
            _viewModel?.Panes.BeginCompoundEdit(ActivityPauseReason.UserInitiated, restoreAfter: TimeSpan.FromSeconds(30));
        };
        menu.Opening += OnContextMenuOpening;
        return menu;
    }

    /// <summary>
    /// Grouping needs at least two selected elements, and the clicked one must be among them.
    /// </summary>
    bool CanGroup(string sourceId) =>
        _viewModel is { } editor &&
        editor.SelectedElementIds.Count >= 2 &&
        editor.SelectedElementIds.Contains(sourceId, StringComparer.Ordinal);

    // Delete is offered if any affected element or group is free to remove:
    // the selection when the clicked element is part of it, otherwise the
    // clicked element and its group.
    bool CanDelete(string sourceId) {
        if (_viewModel is not { DisplayList: { } display } editor) { return false; }
        var target = display.Elements.FirstOrDefault(element => element.SourceId == sourceId);
        if (target is null) { return false; }
        var useSelection = editor.SelectedElementIds.Contains(sourceId, StringComparer.Ordinal);
        // Elements are keyed by GroupId, or by SourceId when ungrouped. A key counts as removable
        // when all its elements are unlocked or template objects; e.g. a selection holding a
        // locked grouped element and a free ungrouped one still enables Delete.
        return display.Elements
            .Where(element => useSelection
                ? editor.SelectedElementIds.Contains(element.SourceId, StringComparer.Ordinal)
                : element.SourceId == sourceId || (target.GroupId is not null && element.GroupId == target.GroupId))
            .GroupBy(element => element.GroupId ?? element.SourceId, StringComparer.Ordinal)
            .Any(group => group.All(element => !element.Locked || element.TemplateObject));
    }

    /// <summary>
    /// Distribution needs at least three selected elements including the clicked one.
    /// </summary>
    bool CanDistribute(string sourceId) =>
        _viewModel is { } editor &&
        editor.SelectedElementIds.Count >= 3 &&
        editor.SelectedElementIds.Contains(sourceId, StringComparer.Ordinal);

    /// <summary>
    /// Creates an item that, on click, applies the command through the view model captured now,
    /// passing ensureSelected along; clicks after the view model, slide or lifetime change are
    /// ignored.
    /// </summary>
    void AddItem(MenuFlyout menu, string name, EditCommand command, string? ensureSelected = null, bool enabled = true) {
        var item = new MenuFlyoutItem { Text = name, IsEnabled = enabled };
        AutomationProperties.SetName(item, item.Text);
        var origin = _viewModel;
        var token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        var slideId = origin?.DisplayList?.SlideId;
        item.Click += async (_, _) => {
            if (origin is null || slideId is null || token.IsCancellationRequested || !ReferenceEquals(origin, _viewModel)) { return; }
            await origin.ApplyContextEditAsync(ensureSelected, command, slideId, token);
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Handles clicks on the per-object buttons, whose Tag holds the element's source id.
    /// </summary>
    async void OnObjectClicked(object sender, RoutedEventArgs args) {
        var origin = _viewModel;
        if (origin is not { DisplayList: { } display } || sender is not Button { Tag: string id }) { return; }
        // Match the surface press path: cancel a gesture before the select commits.
        CancelMarquee();
        CancelDrag();
        // Selecting another object would strand an unsaved text edit; stop if
        // it cannot be finished.
        if (!await FinishInlineTextAsync()) { return; }
        // Shift or Control adds to the current selection instead of replacing it.
        await origin.ApplyCanvasEditAsync(display.SlideId, new EditCommand {
            Op = "element.select",
            Ids = [id],
            Extending = Down(VirtualKey.Shift) || Down(VirtualKey.Control)
        }, _viewLifetime?.Token ?? new CancellationToken(canceled: true));
    }
    /// <summary>
    /// Pointer-positioned requests hit-test the rendered surface; requests without a position are
    /// served only when raised from one of the registered object buttons.
    /// </summary>
    void OnSurfaceContextRequested(UIElement sender, ContextRequestedEventArgs args) {
        if (args.TryGetPosition(RenderedSurface, out var position)) {
            args.Handled = true;
            var origin = _viewModel;
            var slideId = origin?.DisplayList?.SlideId;
            var lifetime = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
            var sourceId = RenderedSurface.HitTest(position);
            // The request stays handled even when nothing was hit, so no menu appears for empty
            // surface.
            if (sourceId is null || origin is null || slideId is null || lifetime.IsCancellationRequested) { return; }
            CancelMarquee();

            FocusCanvasObject(sourceId);
            // The view model or slide can change meanwhile; the menu is dropped then.
            if (!ReferenceEquals(origin, _viewModel) || lifetime.IsCancellationRequested || origin.DisplayList?.SlideId != slideId) { return; }
            // Anchor the flyout at the hit point.
            MakeContextMenu(sourceId).ShowAt(RenderedSurface, new FlyoutShowOptions { Position = position });
        } else if (args.OriginalSource is Button { Tag: string id } button && _objects.TryGetValue(id, out var found) && ReferenceEquals(button, found)) {
            args.Handled = true;
            MakeContextMenu(id).ShowAt(found);
        }
    }
    /// <summary>
    /// Falls back to focusing the canvas itself when the object has no button or it refuses focus.
    /// </summary>
    void FocusCanvasObject(string id) {
        if (!_objects.TryGetValue(id, out var button) || !button.Focus(FocusState.Programmatic)) { Focus(FocusState.Programmatic); }
    }
    /// <summary>
    /// Presses are ignored unless they use the left button and the rendered list matches the view
    /// model's, except while an inline editor or nudge preview is showing.
    /// </summary>
    async void OnSurfacePressed(object sender, PointerRoutedEventArgs args) {
        RunQueuedFit();
        _viewModel?.Panes.NoteCanvasPress();
        var properties = args.GetCurrentPoint(SurfaceRoot).Properties;
        if (_viewModel?.DisplayList is not { } display ||
            (!ReferenceEquals(RenderedSurface.DisplayList, display) && _inlineEditor is null && !_hasNudgeCanvasPreview) || !properties.IsLeftButtonPressed) { return; }
        var token = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        var point = args.GetCurrentPoint(RenderedSurface).Position;
        var sourceId = RenderedSurface.HitTest(point);
        args.Handled = true;
        if (sourceId is not null) {
            // A press on a canvas table opens cell editing rather than starting
            // an object drag.
            var isTable = display.Elements.Any(element => element.SourceId == sourceId && element.Kind == "table");
            if (isTable && !Down(VirtualKey.Shift) && !Down(VirtualKey.Control)) {
                if (await TryBeginInlineTableAsync(sourceId, args.GetCurrentPoint(RenderedSurface).Position)) { return; }
            }
            StartDrag(args, display, sourceId);
            return;
        }
        CancelMarquee();
        // The marquee's own cancellation is linked to the view lifetime so either can abort a
        // pending release.
        _marqueeLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        _marqueeSlideId = display.SlideId;
        _marqueeStart = _marqueeEnd = args.GetCurrentPoint(SurfaceRoot).Position;
        // Start, end and scale are in SurfaceRoot pixels; scale converts them to slide units on
        // release.
        _marqueeScale = RenderedSurface.SlideScale; _marqueePointer = args.Pointer.PointerId; _marqueeDragging = false;
        // A failed capture would leave a non-dragging press with nothing to end
        // it: the next press then sees a stale _marqueePointer and the release
        // goes unprocessed. Drop the gesture instead.
        if (!SurfaceRoot.CapturePointer(args.Pointer)) { CancelMarquee(); return; }
        // Capture before the first await so move/release/cancel/capture-lost remain uncommitted for the complete active gesture.
        _marqueeReady = FinishInlineTextAsync();
        Focus(FocusState.Programmatic);
    }
    /// <summary>
    /// Drags take precedence over the marquee. The marquee only appears after moving at least 4
    /// pixels (squared distance 16); e.g. dx 3, dy 2 gives 13 and stays hidden. Once shown it stays
    /// shown, drawn from the top-left corner with absolute size.
    /// </summary>
    void OnSurfaceMoved(object sender, PointerRoutedEventArgs args) { if (UpdateDrag(args)) { return; } if (_marqueePointer != args.Pointer.PointerId) { return; } _marqueeEnd = args.GetCurrentPoint(SurfaceRoot).Position; var dx = _marqueeEnd.X - _marqueeStart.X; var dy = _marqueeEnd.Y - _marqueeStart.Y; if (!_marqueeDragging && dx * dx + dy * dy < 16) { return; } _marqueeDragging = true; Microsoft.UI.Xaml.Controls.Canvas.SetLeft(MarqueeBorder, Math.Min(_marqueeStart.X, _marqueeEnd.X)); Microsoft.UI.Xaml.Controls.Canvas.SetTop(MarqueeBorder, Math.Min(_marqueeStart.Y, _marqueeEnd.Y)); MarqueeBorder.Width = Math.Abs(dx); MarqueeBorder.Height = Math.Abs(dy); MarqueeBorder.Visibility = Visibility.Visible; args.Handled = true; }
    /// <summary>
    /// A release without prior visible movement still counts as a marquee if it lands 4 or more
    /// pixels away. The rectangle is divided by the scale, clamped to 0.01; e.g. start (40,20), end
    /// (240,120), scale 0.5 gives X 80, Y 40, Width 400, Height 200. Chrome is cleared before any
    /// await; then a failed text finish, a cancelled lifetime or a changed view model or slide
    /// aborts. A plain click selects an empty id list.
    /// </summary>
    async void OnSurfaceReleased(object sender, PointerRoutedEventArgs args) { if (await FinishDragAsync(args)) { return; } if (_marqueePointer != args.Pointer.PointerId || _viewModel is not { } origin || _marqueeSlideId is not { } slideId) { return; } var token = _marqueeLifetime?.Token ?? new CancellationToken(canceled: true); var ready = _marqueeReady; var extending = Down(VirtualKey.Shift) || Down(VirtualKey.Control); var end = args.GetCurrentPoint(SurfaceRoot).Position; var dx = end.X - _marqueeStart.X; var dy = end.Y - _marqueeStart.Y; var dragging = _marqueeDragging || dx * dx + dy * dy >= 16; var scale = Math.Max(0.01, _marqueeScale); var rectangle = new RectValue { X = Math.Min(_marqueeStart.X, end.X) / scale, Y = Math.Min(_marqueeStart.Y, end.Y) / scale, Width = Math.Abs(end.X - _marqueeStart.X) / scale, Height = Math.Abs(end.Y - _marqueeStart.Y) / scale }; EndMarqueeChrome(); args.Handled = true; if (ready is not null && !await ready) { return; } if (token.IsCancellationRequested || !ReferenceEquals(origin, _viewModel) || origin.DisplayList?.SlideId != slideId) { return; } if (dragging) { await origin.SelectMarqueeAsync(slideId, rectangle, extending, token); } else { await origin.ApplyCanvasEditAsync(slideId, new EditCommand { Op = "element.select", Ids = [] }, token); } }
    /// <summary>
    /// Each gesture is cancelled only when the cancelled pointer is the one it owns.
    /// </summary>
    void OnSurfaceCanceled(object sender, PointerRoutedEventArgs args) { if (_marqueePointer == args.Pointer.PointerId) { CancelMarquee(); } if (_drag?.PointerId == args.Pointer.PointerId) { CancelDrag(); } }
    /// <summary>
    /// A drag already marked released is left alone so its release can finish.
    /// </summary>
    void OnSurfaceCaptureLost(object sender, PointerRoutedEventArgs args) { if (!ReferenceEquals(args.OriginalSource, SurfaceRoot)) { return; } if (_marqueePointer == args.Pointer.PointerId) { CancelMarquee(); } if (_drag is { Released: false } && _drag.PointerId == args.Pointer.PointerId) { CancelDrag(); } }
    /// <summary>
    /// _marqueePointer is cleared before captures are released, so the capture-lost event this
    /// raises no longer matches and does not cancel the marquee.
    /// </summary>
    void EndMarqueeChrome() { _marqueePointer = null; _marqueeDragging = false; _marqueeReady = null; MarqueeBorder.Visibility = Visibility.Collapsed; SurfaceRoot.ReleasePointerCaptures(); }
    /// <summary>
    /// Cancelling the lifetime makes any release still awaiting the text finish give up.
    /// </summary>
    void CancelMarquee() { _marqueeLifetime?.Cancel(); _marqueeLifetime?.Dispose(); _marqueeLifetime = null; _marqueeSlideId = null; EndMarqueeChrome(); }
    /// <summary>
    /// Reads the current thread's key state and tests only the Down flag.
    /// </summary>
    static bool Down(VirtualKey key) => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down;
}
