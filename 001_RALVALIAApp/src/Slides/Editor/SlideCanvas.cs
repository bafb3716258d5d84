/*
 * Moves and resizes slide elements by pointer drag, showing a local preview on the rendered
 * surface before the result is committed through the editor view model. A press calls StartDrag,
 * which captures the pointer and first ends any inline text editing. Once the pointer moves past a
 * small threshold, the code selects the target and opens a canvas gesture. Each later move
 * recomputes the preview frames, and release commits them or, for a plain click, sends a selection
 * edit. ApplyLocalCanvasPreview decides which preview the surface shows: a table resize, a drag,
 * the inline editor or a keyboard nudge.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Presentation.Slides;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using Windows.System;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas : UserControl
{
    /// <summary>
    /// The drag in progress, if any. Async continuations compare it by reference to find out
    /// whether their drag has been cancelled or replaced while they were waiting.
    /// </summary>
    private SlideCanvas.CanvasDrag? _drag;
    /// <summary>
    /// Set when BuildNudgeCanvasPreview has published a nudge preview, so the preview can be
    /// released once, after the nudge ends.
    /// </summary>
    private bool _hasNudgeCanvasPreview;

    private const string NativeTableClipboardFormat = "com.ralvalia.slides.table-cells";

    private SlidesTableSnapshot? _tableSnapshot;
    private SlidesTableAddress _tableAddress;
    private SlidesTableRange _tableRange;
    private bool _tableTextMode;
    private bool _tableStageRejected;
    private Button? _tableCancelButton;
    private Task<bool>? _finishingTable;
    private long _tableGeneration;
    private uint? _tableRangePointer;
    private Windows.Foundation.Point _tableRangeStart;
    private string? _tableChromeKey;
    private string? _tableModeKey;
    private SlidesTableRange? _tableRangeShown;
    private MenuFlyout? _tableMenu;
    private TableTrackResize? _tableResize;
    private Line? _tableResizeGuide;

    private RichEditBox? _inlineEditor;
    private SlidesCanvasTextSession? _inlineSession;
    private SlidesEditorViewModel? _inlineOrigin;
    private TextModel? _inlineModel;
    private bool _loadingInline;
    private bool _inlineNativeReady;
    private Task<bool>? _finishingInline;
    private long _inlineGeneration;
    private bool _inlineSelectAll;
    private bool _textEditStarting;

    private SlidesEditorViewModel? _viewModel;
    private DisplayList? _requestedList;
    private SlideRenderer? _requestedRenderer;
    private CancellationTokenSource? _surfacePreparation;
    private bool _listening;
    /// <summary>
    /// When this is null, drags and nudge cancellation use an already cancelled token, so no edits
    /// are sent.
    /// </summary>
    private CancellationTokenSource? _viewLifetime;

    private CancellationTokenSource? _marqueeLifetime;
    private Task<bool>? _marqueeReady;
    private uint? _marqueePointer;
    private Windows.Foundation.Point _marqueeStart;
    private Windows.Foundation.Point _marqueeEnd;
    private double _marqueeScale;
    private string? _marqueeSlideId;
    private bool _marqueeDragging;

    private const VirtualKey OpenBracket = (VirtualKey)219;
    private const VirtualKey CloseBracket = (VirtualKey)221;
    private bool _fitQueued;
    private int _fitAsks;

    private const VirtualKey OemPlus = (VirtualKey)187;
    private const VirtualKey OemMinus = (VirtualKey)189;
    private const double WheelBase = 1.0008;
    private const double TilePad = 0.2;
    private SlidesCanvasZoomLayout _layout;
    private bool _scrollOn;
    private (double Left, double Top, double Right, double Bottom)? _tile;
    private double _tileScale;
    private (double Horizontal, double Vertical)? _intendedOrigin;
    private bool _pillRaised;

    /// <summary>
    /// Starts a move drag on an element (id) or a resize drag (handle). The display list passed in
    /// is the one the drag previews against.
    /// </summary>
    private void StartDrag(
        PointerRoutedEventArgs args,
        DisplayList display,
        string? id,
        int? handle = null)
    {
        var viewModel = _viewModel;
        if (viewModel is null) return;
        // Any marquee or earlier drag is torn down first, so only one gesture at a time owns the
        // pointer.
        CancelMarquee();
        CancelDrag();
        var point = args.GetCurrentPoint(SurfaceRoot).Position;
        var drag = new CanvasDrag
        {
            Origin = viewModel,
            Display = display,
            PointerId = args.Pointer.PointerId,
            Lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                _viewLifetime?.Token ?? new CancellationToken(true)),
            Start = point,
            End = point,
            Scale = RenderedSurface.SlideScale,
            Handle = handle,
            TargetId = id,
            ExtendClick = handle is null && (Down(VirtualKey.Shift) || Down(VirtualKey.Control)),
            Shift = Down(VirtualKey.Shift),
            Alt = Down(VirtualKey.Menu)
        };
        // The drag is stored before capture is attempted, so CancelDrag can find it and clean it
        // up if capture fails.
        _drag = drag;
        args.Handled = true;
        if (!SurfaceRoot.CapturePointer(args.Pointer))
        {
            CancelDrag();
            return;
        }
        // Ready starts as the inline-text finish step. UpdateDragPreview may later swap it for the
        // gesture capture task.
        drag.Ready = PrepareDragAsync(drag);
    }

    private async Task PrepareDragAsync(CanvasDrag drag)
    {
        // If inline text cannot be finished, or the drag has been replaced, TextReady stays false.
        // Movement then never requests a gesture and no preview appears.
        if (!await FinishInlineTextAsync() || !ReferenceEquals(_drag, drag)) return;
        var id = drag.TargetId;
        if (id is not null) FocusCanvasObject(id);
        drag.TextReady = true;
    }

    private async Task CaptureDragGestureAsync(CanvasDrag drag)
    {
        // Set before any await so that repeated pointer moves do not start a second capture.
        drag.GestureRequested = true;
        var cancellation = drag.Lifetime.Token;
        var target = drag.TargetId;
        // An unselected target is selected first, because the gesture applies to the current
        // selection. A failed select ends the capture with no gesture.
        if (target is not null &&
            !drag.Origin.SelectedElementIds.Contains(target, StringComparer.Ordinal) &&
            !await drag.Origin.ApplyCanvasEditAsync(
                drag.Display.SlideId,
                new EditCommand
                {
                    Op = "element.select",
                    Ids = [target]
                },
                cancellation)) return;
        if (!ReferenceEquals(_drag, drag) || cancellation.IsCancellationRequested) return;
        drag.Gesture = await drag.Origin.BeginCanvasGestureAsync(
            drag.Display.SlideId,
            cancellation);
        // The fresher display list is adopted only if it matches the gesture's slide and revision.
        // Otherwise the drag keeps previewing against the list it started with.
        if (ReferenceEquals(_drag, drag) &&
            drag.Gesture is { } gesture &&
            drag.Origin.DisplayList is { } display &&
            display.SlideId == gesture.SlideId &&
            display.Revision == gesture.Revision)
        {
            drag.Display = display;
            UpdateDragPreview(drag);
        }
    }

    /// <summary>
    /// Resize handles are buttons whose Tag holds the handle index. Presses are ignored while an
    /// inline editor is open or when the left button is not down.
    /// </summary>
    private void OnResizePressed(object sender, PointerRoutedEventArgs args)
    {
        RunQueuedFit();
        if (_inlineEditor is not null ||
            sender is not Button button ||
            button.Tag is not int handle ||
            _viewModel?.DisplayList is not { } display ||
            !args.GetCurrentPoint(SurfaceRoot).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The button's own capture is released so that SurfaceRoot can capture the pointer in
        // StartDrag.
        button.ReleasePointerCapture(args.Pointer);
        StartDrag(args, display, null, handle);
    }

    /// <summary>
    /// Returns false for other pointers or after release, so the caller can route the event
    /// elsewhere.
    /// </summary>
    private bool UpdateDrag(PointerRoutedEventArgs args)
    {
        if (_drag is not { } drag ||
            drag.PointerId != args.Pointer.PointerId ||
            drag.Released) return false;
        drag.End = args.GetCurrentPoint(SurfaceRoot).Position;
        drag.Shift = Down(VirtualKey.Shift);
        drag.Alt = Down(VirtualKey.Menu);
        UpdateDragPreview(drag);
        args.Handled = true;
        return true;
    }

    private void UpdateDragPreview(CanvasDrag drag)
    {
        if (drag.Lifetime.IsCancellationRequested) return;
        var dx = drag.End.X - drag.Start.X;
        var dy = drag.End.Y - drag.Start.Y;
        // Body drags need 3 pixels of travel and handles need 1. For example, dx=2, dy=2 gives 8 <
        // 9, which is ignored for a move. Once a preview exists, every move is applied, even one
        // back under the threshold.
        var threshold = drag.Handle is null ? 3 : 1;
        if (dx * dx + dy * dy < threshold * threshold && drag.Preview is null) return;
        // With no gesture yet, the first qualifying move triggers capture, but only after the
        // inline-text step has finished. The preview appears when capture completes or on a later
        // move.
        if (drag.Gesture is not { } gesture)
        {
            if (drag.TextReady && !drag.GestureRequested)
                drag.Ready = CaptureDragGestureAsync(drag);
            return;
        }
        // Pointer deltas are in surface pixels and are divided by the slide scale. For example,
        // 200 pixels at scale 0.5 become 400 slide units. The clamp avoids dividing by zero.
        var scale = Math.Max(0.01d, drag.Scale);
        var frames = gesture.Frames;
        // The frames of slide elements outside the gesture, passed to the geometry helpers
        // alongside the frames being moved or resized.
        var authored = gesture.AuthoredFrames
            .Where(pair => !frames.ContainsKey(pair.Key))
            .Select(pair => pair.Value)
            .ToArray();
        drag.Preview = (drag.Handle is { } handle
            ? SlidesCanvasGeometry.ResizeFrames(
                frames,
                handle,
                (dx / scale, dy / scale),
                authored,
                drag.Display.Width,
                drag.Display.Height,
                scale,
                drag.Shift,
                drag.Alt)
            : SlidesCanvasGeometry.MoveFrames(
                frames,
                (dx / scale, dy / scale),
                authored,
                drag.Display.Width,
                drag.Display.Height,
                scale,
                drag.Shift,
                drag.Alt));
        ApplyLocalCanvasPreview();
    }

    private async Task<bool> FinishDragAsync(PointerRoutedEventArgs args)
    {
        if (_drag is not { } drag || drag.PointerId != args.Pointer.PointerId) return false;
        drag.End = args.GetCurrentPoint(SurfaceRoot).Position;
        drag.Shift = Down(VirtualKey.Shift);
        drag.Alt = Down(VirtualKey.Menu);
        args.Handled = true;
        // Marks the drag as released so that UpdateDrag ignores any further moves for this
        // pointer.
        drag.Released = true;
        if (drag.Ready is not null) await drag.Ready;
        if (!ReferenceEquals(_drag, drag)) return true;
        // The first await covers the inline-text step. This update may then start gesture capture
        // and replace Ready, so a second await and update are needed. Without them, a fast press,
        // move and release would end with no gesture or a stale preview.
        UpdateDragPreview(drag);
        if (drag.Ready is not null) await drag.Ready;
        if (!ReferenceEquals(_drag, drag)) return true;
        UpdateDragPreview(drag);
        SurfaceRoot.ReleasePointerCaptures();
        SnapGuides.Children.Clear();
        try
        {
            // Commits the previewed frames when a gesture and preview exist. If no gesture was
            // ever requested, the release is treated as a click that selects the target. If a
            // gesture was requested but produced no preview, nothing is sent.
            if (drag.Gesture is { } activeGesture &&
                drag.Preview is { } preview &&
                !drag.Lifetime.IsCancellationRequested)
            {
                await drag.Origin.CommitCanvasFramesAsync(
                    activeGesture,
                    preview.Frames,
                    drag.Lifetime.Token);
            }
            else if (!drag.GestureRequested &&
                drag.TargetId is { } id &&
                !drag.Lifetime.IsCancellationRequested)
            {
                await drag.Origin.ApplyCanvasEditAsync(
                    drag.Display.SlideId,
                    new EditCommand
                    {
                        Op = "element.select",
                        Ids = [id],
                        Extending = drag.ExtendClick
                    },
                    drag.Lifetime.Token);
            }
        }
        finally
        {
            // Cleanup runs even if the commit fails. The field is cleared only if no newer drag
            // has replaced this one.
            if (ReferenceEquals(_drag, drag)) _drag = null;
            _surfacePublication.ReleasePreview(drag);
            drag.Lifetime.Dispose();
            FitAndUpdateNow();
        }
        return true;
    }

    /// <summary>
    /// Cancels the drag's token and ends its preview. If Ready is still running, the token source
    /// is disposed only after that task finishes, so its pending awaits never use a disposed
    /// source.
    /// </summary>
    private void CancelDrag()
    {
        if (_drag is not { } drag) return;
        _drag = null;
        drag.Lifetime.Cancel();
        _surfacePublication.EndPreview(drag);
        if (drag.Ready is { IsCompleted: false } ready)
            _ = DisposeDragAsync(ready, drag.Lifetime);
        else
            drag.Lifetime.Dispose();
        SurfaceRoot.ReleasePointerCaptures();
        SnapGuides.Children.Clear();
        ApplyLocalCanvasPreview();
    }

    private static async Task DisposeDragAsync(Task ready, CancellationTokenSource lifetime)
    {
        try { await ready; }
        finally { lifetime.Dispose(); }
    }

    /// <summary>
    /// Chooses what the surface shows, in priority order: a table resize preview, a live drag
    /// preview, the inline editor view, a nudge preview, and otherwise the visible or prepared
    /// list.
    /// </summary>
    private void ApplyLocalCanvasPreview()
    {
        if (_surfacePublication.Prepared is not { } prepared) return;
        if (TryApplyTableResizePreview(prepared)) return;
        var display = _surfacePublication.Visible ?? prepared;
        // A drag preview is applied only while the requested list still has the gesture's slide
        // and revision.
        if (_drag is { Gesture: { } gesture, Preview: { } movePreview } active &&
            _requestedList?.SlideId == gesture.SlideId &&
            _requestedList.Revision == gesture.Revision)
        {
            var frames = gesture.Frames;
            // Scales each moved element within its original frame. For example, original X=100,
            // W=50 and next X=120, W=100 give sx=2, so an element at X=110 goes to 120+10×2=140
            // with its width doubled. A zero original size keeps a factor of 1.
            display = active.Display with
            {
                Elements = active.Display.Elements.Select(element =>
                {
                    if (!frames.TryGetValue(element.SourceId, out var original) ||
                        !movePreview.Frames.TryGetValue(element.SourceId, out var next))
                        return element;
                    var sx = original.Width == 0 ? 1 : next.Width / original.Width;
                    var sy = original.Height == 0 ? 1 : next.Height / original.Height;
                    return element with {
                        Frame = new RectValue
                        {
                            X = next.X + (element.Frame.X - original.X) * sx,
                            Y = next.Y + (element.Frame.Y - original.Y) * sy,
                            Width = element.Frame.Width * sx,
                            Height = element.Frame.Height * sy
                        }
                    };
                }).ToList()
            };
            _surfacePublication.Preview(active, display);
            UpdateSelectionChrome(movePreview.Bounds, active.Scale);
            SnapGuides.Children.Clear();
            foreach (var guide in movePreview.Guides)
            {
                var line = new Line { StrokeThickness = 1, StrokeDashArray = [4, 3] };
                if (Application.Current.Resources.TryGetValue(
                        "AccentFillColorDefaultBrush",
                        out var accent) &&
                    accent is Brush accentBrush)
                    line.Stroke = accentBrush;
                // Guide positions are in slide units and are scaled to pixels. A vertical guide at
                // 300 with scale 0.5 is drawn at X=150 across the full slide height.
                line.X1 = guide.Vertical ? guide.Position * active.Scale : 0;
                line.X2 = guide.Vertical ? line.X1 : active.Display.Width * active.Scale;
                line.Y1 = guide.Vertical ? 0 : guide.Position * active.Scale;
                line.Y2 = guide.Vertical ? active.Display.Height * active.Scale : line.Y1;
                SnapGuides.Children.Add(line);
            }
        }
        else if (_inlineEditor is { } inline &&
            _viewModel?.DisplayList is { } inlineBase &&
            inlineBase.Revision == prepared.Revision &&
            inlineBase.SlideId == prepared.SlideId)
        {
            // The text element being edited is dropped from the rendered list so that it does not
            // show under the editor. Table editing uses ApplyInlineTablePreview instead.
            display = _tableSnapshot is null
                ? prepared with
                {
                    Elements = prepared.Elements.Where(element =>
                        element.SourceId != _inlineModel.Id ||
                        element.Kind != "text").ToList()
                }
                : ApplyInlineTablePreview(prepared);
            _surfacePublication.Preview(inline, display);
        }
        else if (BuildNudgeCanvasPreview(prepared) is { } nudgePreview)
        {
            display = nudgePreview;
        }
        else
        {
            display = _surfacePublication.Visible ?? prepared;
        }
        RenderedSurface.DisplayList = display;
    }

    /// <summary>
    /// Returns a preview only while a nudge is pending for this slide and revision and no drag or
    /// inline edit is active. Nudges only translate frames. They never resize.
    /// </summary>
    private DisplayList? BuildNudgeCanvasPreview(DisplayList display)
    {
        var viewModel = _viewModel;
        if (viewModel is not null &&
            viewModel.HasPendingCanvasNudge &&
            viewModel.CanvasNudgeSlideId == display.SlideId &&
            viewModel.DisplayList?.Revision == display.Revision &&
            _drag is null &&
            _inlineEditor is null)
        {
            var before = viewModel.CanvasNudgeOriginalFrames;
            var after = viewModel.CanvasNudgeFrames;
            var preview = display with
            {
                Elements = display.Elements.Select(element =>
                {
                    if (!before.TryGetValue(element.SourceId, out var original) ||
                        !after.TryGetValue(element.SourceId, out var frame))
                    {
                        return element;
                    }

                    return element with
                    {
                        Frame = element.Frame with
                        {
                            X = element.Frame.X + frame.X - original.X,
                            Y = element.Frame.Y + frame.Y - original.Y
                        }
                    };
                }).ToList()
            };
            _surfacePublication.Preview(viewModel, preview);
            UpdateSelectionChrome(
                SlidesCanvasGeometry.Bounds(after.Values.ToList()),
                RenderedSurface.SlideScale);
            _hasNudgeCanvasPreview = true;
            return preview;
        }

        // After the nudge ends, the published preview is released once and null is returned, so
        // the caller falls back to the visible list.
        if (_hasNudgeCanvasPreview)
        {
            if (viewModel is not null) _surfacePublication.ReleasePreview(viewModel);
            _hasNudgeCanvasPreview = false;
        }
        return null;
    }

    /// <summary>
    /// Handles the cancel-nudge button by asking the view model to cancel the pending nudge.
    /// </summary>
    private async void OnCancelNudge(object sender, RoutedEventArgs args)
    {
        var viewModel = _viewModel;
        if (viewModel is null) return;
        await viewModel.CancelCanvasNudgeAsync(
            _viewLifetime?.Token ?? new CancellationToken(true));
    }

    private void ResetInlineFormattingBaseline()
    {
        _inlineFormattingBaseline.Clear();
    }

    /// <summary>
    /// Walks the range one character-format run at a time and records the native style of each run.
    /// An empty range records the style at the caret.
    /// </summary>
    private void RememberInlineFormatting(ITextRange range, EditTextRun run)
    {
        var editor = _inlineEditor;
        if (editor is null) return;
        try
        {
            var start = range.StartPosition;
            var end = range.EndPosition;
            if (start == end) RememberNativeStyle(run, ReadNativeStyle(range));
            while (start < end)
            {
                var segment = editor.Document.GetRange(start, start);
                segment.MoveEnd(TextRangeUnit.CharacterFormat, 1);
                var next = Math.Min(end, segment.EndPosition);
                // Stops the walk if the run did not advance, so it cannot loop forever.
                if (next <= start) break;
                segment.SetRange(start, next);
                RememberNativeStyle(run, ReadNativeStyle(segment));
                start = next;
            }
        }
        catch (COMException)
        {
        }
    }
}
