/*
 * Handles keyboard shortcuts and zoom for the slide canvas. OnPreviewKeyDown first lets a focused
 * table resize grip, the inline table handler and any open inline editor claim the key. It then
 * turns Ctrl chords and plain keys into view-model edits, clipboard transfers, slide navigation,
 * selection cycling or nudges. Zoom requests arrive from accelerators, pill buttons, the zoom
 * menu, Ctrl+wheel and pinch. Each builds the current layout, derives a target zoom state and goes
 * through CommitZoom, which cancels gestures in progress, relayouts and scrolls so an anchor point
 * stays put. WantedRegion picks the slide rectangle to render and reuses the cached _tile while it
 * still fits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using Windows.Foundation;
using Windows.System;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    /// Key belongs to a focused table resize grip: its Up/Down (rows) or
    /// Left/Right (columns) is the grip's own arrow handling (only resize
    /// grips carry those automation ids). The canvas preview key must not
    /// handle it too, or the resize would apply twice per press.
    private bool FocusedTableResizeOwnsKey(VirtualKey key)
    {
        // Climbs from the focused element through its visual parents. The first Thumb found
        // decides the answer, even when its automation id matches neither prefix.
        for (var node = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
             node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is not Thumb grip) continue;
            var id = AutomationProperties.GetAutomationId(grip);
            // For example, a row grip with Left returns false, so the canvas still moves the
            // selection; a row grip with Up returns true and the canvas leaves the key to the
            // grip.
            return (id.StartsWith(
                        "SlidesTableRowResize", StringComparison.Ordinal) &&
                    (key == VirtualKey.Up || key == VirtualKey.Down))
                   || (id.StartsWith(
                           "SlidesTableColumnResize", StringComparison.Ordinal) &&
                       (key == VirtualKey.Left || key == VirtualKey.Right));
        }
        // No focus, or no Thumb among the ancestors, means the canvas handles the key itself.
        return false;
    }

    private async void OnPreviewKeyDown(
        object sender, KeyRoutedEventArgs args)
    {
        if (FocusedTableResizeOwnsKey(args.Key))
            return;
        // The inline table handler gets the first chance only while no inline editor is open. A
        // true result means it consumed the key.
        if (_inlineEditor is null && await HandleInlineTableKeyAsync(args))
            return;
        // While an inline editor is open the canvas never acts on keys itself. Only keys the
        // editor owns reach HandleInlineKey; the rest fall through untouched.
        if (_inlineEditor is not null)
        {
            if (InlineEditorOwnsKey()) HandleInlineKey(args);
            return;
        }
        var list = _viewModel?.DisplayList;
        if (list is null) return;
        // Copying the view model into a local after the null check means the awaits below keep
        // working on the same instance, even if the field changes meanwhile.
        var viewModel = _viewModel!;
        // With no live view lifetime, an already-cancelled token is passed, so view-model work
        // started from here is cancelled at once.
        var lifetimeCancellation = _viewLifetime?.Token ?? new CancellationToken(true);
        var control = Down(VirtualKey.Control);
        var shift = Down(VirtualKey.Shift);
        EditCommand? command = null;
        if (control)
        {
            if (args.Key == VirtualKey.A)
            {
                // Handled is set before the await, because the async void handler returns to the
                // event source at its first incomplete await.
                args.Handled = true;
                await viewModel.ApplyCanvasEditAsync(
                    list.SlideId, new EditCommand
                    {
                        Op = "selection.select_all"
                    }, lifetimeCancellation);
                return;
            }
            // Ctrl+V pastes through the native clipboard reader. Ctrl+C and Ctrl+X both copy, with
            // the cut flag true only for X. The publish callback passes the exported data and
            // Renderer to the native clipboard.
            if (args.Key is VirtualKey.C or VirtualKey.V or VirtualKey.X)
            {
                args.Handled = true;
                if (args.Key == VirtualKey.V)
                    await viewModel.PasteExternalAsync(
                        list.SlideId,
                        SlidesNativeClipboard.ReadExternalAsync,
                        lifetimeCancellation);
                else await viewModel.CopyExternalAsync(
                        list.SlideId, null,
                        args.Key == VirtualKey.X, (exported,
                            token) => SlidesNativeClipboard.PublishExternalAsync(
                                exported, Renderer, token), lifetimeCancellation);
                return;
            }
            // Ctrl+G groups only when two or more elements are selected, while Ctrl+Shift+G
            // ungroups at any count. Ctrl+G with a single selection maps to null and stays
            // unhandled. The bracket keys reorder: Shift switches a one-step move to a move all
            // the way to the back or front.
            command = args.Key switch
            {
                VirtualKey.D => new()
                {
                    Op = "element.duplicate"
                },
                VirtualKey.G when shift || viewModel.SelectedElementIds.Count >= 2 =>
                    new()
                    {
                        Op = shift ? "element.ungroup" : "element.group"
                    },
                (VirtualKey)219 => new() // VK_OEM_4, "["
                {
                    Op = "element.order", Order = shift ? "back" : "backward"
                },
                (VirtualKey)221 => new() // VK_OEM_6, "]"
                {
                    Op = "element.order", Order = shift ? "front" : "forward"
                },
                _ => null
            };
        }
        else
        {
            // PageUp and PageDown always change slides. Up and Down change slides only with Alt
            // (VirtualKey.Menu) held or with nothing selected; otherwise the arrows fall through
            // to the nudge below. Up and PageUp give -1, and the last argument is true only for
            // Alt+arrow.
            var verticalArrow = args.Key is VirtualKey.Up or VirtualKey.Down;
            if (args.Key is VirtualKey.PageUp or VirtualKey.PageDown ||
                verticalArrow &&
                (Down(VirtualKey.Menu) ||
                 viewModel.SelectedElementIds.Count == 0))
            {
                args.Handled = true;
                await viewModel.NavigateCanvasAsync(
                    list.SlideId,
                    args.Key is VirtualKey.PageUp or VirtualKey.Up ? -1 : 1,
                    verticalArrow &&
                    Down(VirtualKey.Menu), lifetimeCancellation);
                return;
            }
            if (args.Key == VirtualKey.Enter)
            {
                // Enter is swallowed even with no primary selection. A selected table opens the
                // inline table editor with a NaN point, since there is no pointer position; any
                // other element starts inline text editing.
                args.Handled = true;
                var selected = viewModel.Summary.Selection.PrimaryId;
                if (selected is not null)
                {
                    if (list.Elements.Any(element => element.SourceId == selected &&
                                                     element.Kind == "table"))
                        await TryBeginInlineTableAsync(selected,
                            new Point(double.NaN, double.NaN));
                    else await BeginInlineTextAsync(selected, true);
                }
                return;
            }
            if (args.Key == VirtualKey.Tab)
            {
                args.Handled = true;
                // Shift cycles backwards. Afterwards, focus moves to the control of the new
                // primary object so keyboard focus follows the selection.
                await viewModel.CycleCanvasSelectionAsync(
                    list.SlideId, shift,
                    lifetimeCancellation);
                if (viewModel.Summary.Selection.PrimaryId is { } tabbed)
                    FocusCanvasObject(tabbed);
                return;
            }
            // TextKeyFor decides from the key code, Alt and Shift, whether an editor or table
            // snapshot is active, whether the key is repeating, and whether a text insert is
            // running, requested or starting. Any result other than NotHandled swallows the key,
            // but only InsertText runs the command, and only when CanExecute allows it.
            var textAction = SlidesCanvasShortcuts.TextKeyFor((int)args.Key,
                false, Down(VirtualKey.Menu), shift,
                _inlineEditor is not null || _tableSnapshot is not null,
                args.KeyStatus.WasKeyDown, viewModel.InsertTextCommand.IsRunning
                                            || viewModel.TextEditRequest is not null
                                            || _textEditStarting);
            if (textAction != CanvasTextKeyAction.NotHandled)
            {
                args.Handled = true;
                if (textAction == CanvasTextKeyAction.InsertText &&
                    viewModel.InsertTextCommand.CanExecute(null))
                    await viewModel.InsertTextCommand.ExecuteAsync(
                        null);
                return;
            }
            // Escape cancels the marquee and drag, then keeps going. The switch below also maps it
            // to an element.select with empty Ids, which clears the selection.
            if (args.Key == VirtualKey.Escape) { CancelMarquee(); CancelDrag(); }
            // A held Backspace or Delete with nothing selected is swallowed. This stops
            // auto-repeat after the last element is deleted from running on into slide.delete.
            if (args.Key is VirtualKey.Back or VirtualKey.Delete &&
                args.KeyStatus.WasKeyDown && viewModel
                .SelectedElementIds.Count == 0)
            {
                args.Handled = true;
                return;
            }
            // For example, Shift+Left gives dx = -10 and dy = 0, while a plain Down gives dx = 0
            // and dy = 1.
            var step = shift ? 10 : 1;
            if (viewModel.SelectedElementIds.Count > 0 &&
                args.Key is VirtualKey.Left or VirtualKey.Right or
                    VirtualKey.Up or VirtualKey.Down)
            {
                args.Handled = true;
                var dx = args.Key == VirtualKey.Left ?
                    -step :
                    args.Key == VirtualKey.Right ? step : 0;
                var dy = args.Key == VirtualKey.Up ?
                    -step :
                    args.Key == VirtualKey.Down ? step : 0;
                await viewModel.StageCanvasNudgeAsync(
                    list.SlideId, dx, dy, lifetimeCancellation);
                return;
            }
            // Backspace and Delete behave the same: element.delete when anything is selected,
            // otherwise slide.delete on the displayed slide.
            command = args.Key switch
            {
                VirtualKey.Back => new()
                {
                    Op = _viewModel!.SelectedElementIds.Count > 0 ?
                        "element.delete" : "slide.delete",
                    SlideId = _viewModel.DisplayList?.SlideId
                },
                VirtualKey.Delete => new()
                {
                    Op =
                        _viewModel!.SelectedElementIds.Count > 0 ?
                            "element.delete" :
                            "slide.delete",
                    SlideId = _viewModel.DisplayList?.SlideId
                },
                VirtualKey.Escape => new()
                {
                    Op = "element.select",
                    Ids = new()
                },
                _ => null
            };
        }
        // Unmapped keys stay unhandled, so they keep routing to other handlers.
        if (command is null) return;
        args.Handled = true;
        await viewModel.ApplyCanvasEditAsync(list.SlideId, command,
            lifetimeCancellation);
    }

    // ===== Zoom ========================================================

    private void InitializeZoom()
    {
        const VirtualKey oemPlus = (VirtualKey)187;
        const VirtualKey oemMinus = (VirtualKey)189;
        // Hidden placement keeps the accelerator key tips out of tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Both the plain and the Shift variant of the plus key stand down for a focused
        // RichEditBox; the numpad Add chord does not. Ctrl+0 and Numpad0 fit the slide, and Ctrl+9
        // and Numpad9 select actual size.
        AddZoomAccelerator(oemPlus, VirtualKeyModifiers.Control,
            SlidesCanvasZoomAction.In, yieldsToRichText: true);
        AddZoomAccelerator(oemPlus, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
            SlidesCanvasZoomAction.In, yieldsToRichText: true);
        AddZoomAccelerator(VirtualKey.Add, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.In);
        AddZoomAccelerator(oemMinus, VirtualKeyModifiers.Control,
            SlidesCanvasZoomAction.Out);
        AddZoomAccelerator(VirtualKey.Subtract, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.Out);
        AddZoomAccelerator(VirtualKey.Number0, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.Fit);
        AddZoomAccelerator(VirtualKey.NumberPad0, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.Fit);
        AddZoomAccelerator(VirtualKey.Number9, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.Actual);
        AddZoomAccelerator(VirtualKey.NumberPad9, VirtualKeyModifiers.Control, SlidesCanvasZoomAction.Actual);
    }

    // A KeyboardAccelerator fires from any focused element inside the page, so
    // ctrl+= in the body has to stand down there -- RichEditBox reserves that
    // chord for its own larger-text command. The guard lives inside the
    // callback.
    private void AddZoomAccelerator(VirtualKey key,
        VirtualKeyModifiers modifiers, SlidesCanvasZoomAction action,
        bool yieldsToRichText = false)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        // Focus is checked on each invocation. When the accelerator stands down, Handled stays
        // false, so the RichEditBox still receives the chord.
        accelerator.Invoked += (_, args) =>
        {
            if (yieldsToRichText && XamlRoot is { } root &&
                FocusManager.GetFocusedElement(root) is RichEditBox) return;
            args.Handled = true;
            Zoom(action);
        };
        KeyboardAccelerators.Add(accelerator);
    }

    /// Zooms on the viewport's centre; `Fit` snaps back to the fitted value.
    public void Zoom(SlidesCanvasZoomAction action)
    {
        // Without a display list of positive size, there is no layout to zoom, so the call does
        // nothing.
        if (_viewModel?.DisplayList is not { } list || list.Width <= 0 ||
            list.Height <= 0)
            return;
        var old = CurrentZoomLayout(list);
        // The target is derived from the action and the current fit scale. Anchoring on the
        // viewport centre keeps the slide point at the centre fixed.
        CommitZoom(_zoom.After(action, old.Fit), old.ViewportCenter, list, old);
    }

    /// <summary>
    /// The same inputs with a target state give the new layout in CommitZoom, so the old and new
    /// layouts compare like with like.
    /// </summary>
    private SlidesCanvasZoomLayout CurrentZoomLayout(DisplayList list) =>
        SlidesCanvasZoomLayout.Create(
            CanvasScroller.ActualWidth, CanvasScroller.ActualHeight,
            list.Width, list.Height, _zoom);

    /// A no-step zoom change is a no-op, not a relayout: a click on the pill
    /// button that already shows the same percentage must not cancel a drag
    /// or a resize in progress.
    private void CommitZoom(SlidesCanvasZoomState target,
        (double X, double Y) anchor, DisplayList list,
        SlidesCanvasZoomLayout old)
    {
        if (target == _zoom) return;
        // Track resize, marquee and drag are cancelled before the scale changes, so none of them
        // carries on across the relayout.
        CancelTableTrackResize();
        CancelMarquee();
        CancelDrag();
        // The scroll origin is computed from the target layout so that the anchor's slide point
        // lands at the same viewport position it had under the old layout and current offsets.
        var origin = SlidesCanvasZoomLayout.Create(
                CanvasScroller.ActualWidth, CanvasScroller.ActualHeight,
                list.Width, list.Height, target)
           .ScrollOriginKeeping(anchor, old,
                (CanvasScroller.HorizontalOffset, CanvasScroller.VerticalOffset));
        _zoom = target;
        // While set, _intendedOrigin lets WantedRegion use the target offsets during the relayout,
        // before the scroller has actually moved. It is cleared once ChangeView has been issued.
        _intendedOrigin = origin;
        FitAndUpdateNow();
        // Forcing layout gives the scroller its new extent before ChangeView. Otherwise the
        // offsets could be clamped to the old content size.
        CanvasScroller.UpdateLayout();
        CanvasScroller.ChangeView(origin.X, origin.Y, null,
            disableAnimation: true);
        _intendedOrigin = null;
    }

    /// <summary>
    /// Scrolling is enabled only away from the fitted view, and the scroller settings are touched
    /// only when that state flips. Returning to fit drops the cached tile so the next zoom renders
    /// afresh. The content area takes the layout's content size, while the surface and object hosts
    /// take the slide size.
    /// </summary>
    private void ApplyZoomLayout(SlidesCanvasZoomLayout layout)
    {
        _layout = layout;
        var zoomed = !layout.IsFit;
        if (zoomed != _scrollOn)
        {
            _scrollOn = zoomed;
            var bars = zoomed ?
                ScrollBarVisibility.Auto :
                ScrollBarVisibility.Disabled;
            var mode = zoomed ? ScrollMode.Auto : ScrollMode.Disabled;
            CanvasScroller.HorizontalScrollBarVisibility = bars;
            CanvasScroller.VerticalScrollBarVisibility = bars;
            CanvasScroller.HorizontalScrollMode = mode;
            CanvasScroller.VerticalScrollMode = mode;
        }
        if (!zoomed) _tile = null;
        RenderedSurface.SetView(layout.Scale, zoomed ? WantedRegion(layout) : null);
        CanvasArea.Width = layout.ContentWidth;
        CanvasArea.Height = layout.ContentHeight;
        SurfaceRoot.Width = layout.SlideWidth;
        SurfaceRoot.Height = layout.SlideHeight;
        ObjectControls.Width = layout.SlideWidth;
        ObjectControls.Height = layout.SlideHeight;
        UpdateZoomPill(layout);
    }

    /// Back to plain element layout while there is no presentation on hand.
    private void ResetZoomLayout()
    {
        // Clearing the explicit Width and Height lets the canvas area size itself again. Rendering
        // goes back to the surface's own SlideScale with no region.
        _layout = null;
        _tile = null;
        CanvasArea.ClearValue(FrameworkElement.WidthProperty);
        CanvasArea.ClearValue(FrameworkElement.HeightProperty);
        RenderedSurface.SetView(RenderedSurface.SlideScale, null);
    }

    /// Which slide rectangle to render: the visible part plus a fifth of the
    /// viewport of margin on each side, so a small pan stays inside the
    /// already-rendered bitmap and shows at once. The bitmap is kept while the
    /// view still fits it and is not grossly larger than it needs to be.
    private Rect WantedRegion(SlidesCanvasZoomLayout layout)
    {
        var origin = _intendedOrigin ??
            (CanvasScroller.HorizontalOffset, CanvasScroller.VerticalOffset);
        var (left, top) = layout.SlideOrigin;
        // Visible part in slide coordinates. For example, with offset 300, slide left 100,
        // viewport width 800 and slide width 2000, this gives x0 = 200 and x1 = 1000.
        var x0 = Math.Clamp(origin.Horizontal - left, 0, layout.SlideWidth);
        var y0 = Math.Clamp(origin.Vertical - top, 0, layout.SlideHeight);
        var x1 = Math.Clamp(
            origin.Horizontal - left + layout.ViewportWidth, 0, layout.SlideWidth);
        var y1 = Math.Clamp(
            origin.Vertical - top + layout.ViewportHeight, 0, layout.SlideHeight);
        // When less than one unit is visible on either axis, the cached tile is reused if there is
        // one. Otherwise a corner region of at most 1×1 is used, so the region is never empty.
        if (x1 - x0 < 1 || y1 - y0 < 1)
            return _tile is { } kept ?
                new(
                    kept.Left, kept.Top, kept.Right - kept.Left,
                    kept.Bottom - kept.Top) :
                new(
                    0, 0, Math.Min(layout.SlideWidth, 1),
                    Math.Min(layout.SlideHeight, 1));
        // The tile is kept when the scale is unchanged, it covers the view, and it is at most 1.8
        // times the view plus 1 on each axis. For an 800-wide view that allows a tile up to 1441
        // wide.
        if (_tile is { } tile && _tileScale == layout.Scale &&
            tile.Left <= x0 && tile.Top <= y0 && tile.Right >= x1 &&
            tile.Bottom >= y1 && tile.Right - tile.Left <= (x1 - x0) * 1.8 + 1 &&
            tile.Bottom - tile.Top <= (y1 - y0) * 1.8 + 1)
            return new(
                tile.Left, tile.Top, tile.Right - tile.Left,
                tile.Bottom - tile.Top);
        // Each side is padded by TilePad times the viewport size and clamped to the slide edges.
        // The result becomes the new cached tile.
        var padX = layout.ViewportWidth * TilePad;
        var padY = layout.ViewportHeight * TilePad;
        var region = (
            Math.Max(0, x0 - padX), Math.Max(0, y0 - padY),
            Math.Min(layout.SlideWidth, x1 + padX),
            Math.Min(layout.SlideHeight, y1 + padY));
        _tile = region;
        // The scale is remembered with the tile because a tile rendered at another scale is never
        // reused.
        _tileScale = layout.Scale;
        return new(
            region.Item1, region.Item2, region.Item3 - region.Item1,
            region.Item4 - region.Item2);
    }

    private void OnCanvasViewChanged(
        object sender, ScrollViewerViewChangedEventArgs args)
    {
        // An actual scroll makes any intended origin obsolete. Re-requesting the region only
        // re-renders when the view has left the kept tile.
        _intendedOrigin = null;
        if (_layout is { } layout && !layout.IsFit)
            RenderedSurface.SetView(layout.Scale, WantedRegion(layout));
    }

    private void UpdateZoomPill(SlidesCanvasZoomLayout layout)
    {
        // Percent text, spoken status and button limits all take the fit scale, since the fitted
        // zoom depends on the viewport.
        ZoomPercentText.Text = _zoom.PercentText(layout.Fit);
        AutomationProperties.SetItemStatus(
            ZoomPercentButton, _zoom.SpokenPercent(layout.Fit));
        ZoomOutButton.IsEnabled = _zoom.CanZoomOut(layout.Fit);
        ZoomInButton.IsEnabled = _zoom.CanZoomIn(layout.Fit);
        // The pill rises above the inline toolbar while the toolbar shows.
        var strip = InlineToolbar.Visibility == Visibility.Visible;
        // The margin changes only when toolbar visibility flips: bottom 72 while the toolbar
        // shows, 16 otherwise.
        if (strip == _pillRaised) return;
        _pillRaised = strip;
        ZoomPill.Margin = new(0, 0, 16, strip ? 72 : 16);
    }

    /// Ctrl + wheel zooms about the pointer.
    private void OnCanvasWheel(object sender, PointerRoutedEventArgs args)
    {
        // Without Ctrl the wheel is left alone, so the scroller pans normally.
        if ((args.KeyModifiers & VirtualKeyModifiers.Control) == 0) return;
        if (_viewModel?.DisplayList is not { } list || list.Width <= 0 ||
            list.Height <= 0)
            return;
        // Handled is set before the zero-delta check, so Ctrl+wheel never scrolls the canvas, even
        // with no delta.
        args.Handled = true;
        var point = args.GetCurrentPoint(CanvasScroller);
        var delta = point.Properties.MouseWheelDelta;
        if (delta == 0) return;
        var old = CurrentZoomLayout(list);
        // The factor is WheelBase raised to the delta, so opposite deltas of equal size give
        // reciprocal factors and cancel out. The pointer position relative to the scroller is the
        // anchor.
        CommitZoom(_zoom.Pinched(Math.Pow(WheelBase, delta), old.Fit),
            (point.Position.X, point.Position.Y), list, old);
    }

    /// Trackpad pinch. The manipulation is consumed here only when it is
    /// really a zoom.
    private void OnCanvasManipulationDelta(
        object sender, ManipulationDeltaRoutedEventArgs args)
    {
        var deltaScale = args.Delta.Scale;
        // Scale changes within 0.001 of 1 count as panning and stay unhandled, so the manipulation
        // continues elsewhere.
        if (Math.Abs(deltaScale - 1) <= 0.001 ||
            _viewModel?.DisplayList is not { } list || list.Width <= 0 ||
            list.Height <= 0)
            return;
        args.Handled = true;
        var old = CurrentZoomLayout(list);
        // The position is transformed from CanvasArea into scroller coordinates, giving the same
        // viewport-relative anchor the wheel path uses.
        var anchor = CanvasArea.TransformToVisual(CanvasScroller)
           .TransformPoint(args.Position);
        CommitZoom(_zoom.Pinched(deltaScale, old.Fit),
            (anchor.X, anchor.Y), list, old);
    }

    // ===== Zoom pill and menu handlers ==================================

    /// Zoom pill buttons -- the accelerators' own actions, pointer-reachable.
    private void OnZoomInClick(object sender, RoutedEventArgs args) =>
        Zoom(SlidesCanvasZoomAction.In);

    private void OnZoomOutClick(object sender, RoutedEventArgs args) =>
        Zoom(SlidesCanvasZoomAction.Out);

    private void OnZoomMenuClick(object sender, RoutedEventArgs args)
    {
        // Menu items carry their zoom in Tag. "fit" and "actual" map to the named actions, and any
        // other tag is parsed as an invariant-culture factor, so "1.5" gives At(1.5). Tags that do
        // not parse are ignored.
        if (sender is not MenuFlyoutItem { Tag: string tag }) return;
        if (tag == "fit") { Zoom(SlidesCanvasZoomAction.Fit); return; }
        if (tag == "actual") { Zoom(SlidesCanvasZoomAction.Actual); return; }
        if (!double.TryParse(
                tag, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var factor) ||
            _viewModel?.DisplayList is not { } list || list.Width <= 0 ||
            list.Height <= 0)
            return;
        var old = CurrentZoomLayout(list);
        CommitZoom(SlidesCanvasZoomState.At(factor), old.ViewportCenter,
            list, old);
    }
}
