/*
 * Manages the slide canvas's lifetime and its overlay of per-object buttons. It attaches to the
 * view model when the control loads or its data context changes. When the control unloads or the
 * model is replaced, it detaches, cancels gestures and surface preparation, and clears the
 * display. Every refresh goes through FitAndUpdate, which merges repeated requests into one
 * dispatcher-queued FitAndUpdateCore pass. That pass makes sure a rendered surface exists for the
 * current display list, applies the zoom layout and selection chrome, and syncs one transparent
 * button per clickable source id. The inline formatting bar handlers apply a style to the run list
 * and reload the editor text.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using Windows.Foundation;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace RALVALIA.App.Slides.Editor;

/// <summary>
/// Slidesのキャンバス。レンダラの描画面の上に、
/// スライドの各オブジェクトに対応する透明なボタンを重ねる。ボタンは見た目を持たず、選択枠だけを
/// 自前で描く。
/// </summary>
public sealed partial class SlideCanvas
{
    private readonly Dictionary<EditTextRun, List<InlineNativeFormat>> _inlineFormattingBaseline = new();
    private readonly List<(Border Element, SlidesTableCellGeometry Cell)> _tableCellChrome = [];
    /// <summary>
    /// Run list that inline formatting is applied to; ApplyInlineFormat walks it by cumulative text
    /// length to find the run under the selection start.
    /// </summary>
    private List<EditTextRun> _inlineRuns = [];
    /// <summary>
    /// Its length bounds the one-character range that ApplyInlineFormat reads the bold state from.
    /// </summary>
    private string _inlineWords = "";
    private double _inlineScale = 1;

    /// <summary>
    /// Kept as a field so the ColorValuesChanged handler added in OnLoaded can be removed again in
    /// OnUnloaded.
    /// </summary>
    private readonly Windows.UI.ViewManagement.UISettings _colorSettings = new();
    /// <summary>
    /// Overlay buttons keyed by element source id with ordinal comparison; _objectChrome holds the
    /// values last applied to each button so SyncObjectButtons only touches properties that
    /// changed.
    /// </summary>
    private readonly Dictionary<string, Button> _objects = new(StringComparer.Ordinal);
    private readonly List<Button> _resizeHandles = [];
    private readonly SlidesCanvasDisplayPublication _surfacePublication = new();
    private readonly Dictionary<string, ObjectChrome> _objectChrome = new(StringComparer.Ordinal);
    /// <summary>
    /// Reset to Fit whenever Attach switches to a different view model.
    /// </summary>
    private SlidesCanvasZoomState _zoom = SlidesCanvasZoomState.Fit;

    public SlideCanvas()
    {
        InitializeComponent();
        // Eight handles are built once; the loop index is stored in Tag and also selects the
        // automation name and the ResizeHandleIds entry.
        for (var i = 0; i < 8; i++)
        {
            var handle = new Button { Style = (Style)Resources["SlideResizeHandleStyle"], Tag = i, Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(handle, "Resize selection " + SlidesCanvasGeometry.HandleName(i));
            AutomationProperties.SetAutomationId(handle, "SlidesResize" + ResizeHandleIds[i]);
            // Passing true as handledEventsToo lets OnResizePressed run even after the Button has
            // marked the press as handled.
            handle.AddHandler(PointerPressedEvent, new PointerEventHandler(OnResizePressed), true);
            _resizeHandles.Add(handle);
            SelectionChrome.Children.Add(handle);
        }
        InitializeZoom();
    }

    public SlideRenderer? Renderer
    {
        get => RenderedSurface.Renderer;
        set
        {
            // The publication is only cleared when the renderer really changes, so setting the
            // same renderer again keeps the visible surface.
            if (RenderedSurface.Renderer != value)
            {
                _surfacePublication.Clear();
            }
            RenderedSurface.Renderer = value;
            // Dropping the requested list makes the next EnsureSurface issue a new request even
            // for the same display list.
            _requestedList = null;
            FitAndUpdate();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        // The flag stops a second Loaded from adding the theme and color handlers twice.
        if (!_listening)
        {
            _colorSettings.ColorValuesChanged += OnColorValuesChanged;
            ActualThemeChanged += OnThemeChanged;
            _listening = true;
        }
        // Runs on every load because OnUnloaded nulls the view model, so Attach sees a changed
        // DataContext and subscribes again.
        Attach();
    }

    // 表示中だけ監視する。
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Tears down everything tied to the current view, including its cancellation source, so
        // surface preparation started for it is cancelled.
        ShapeFlyout?.Hide();
        CancelTableTrackResize();
        _surfacePublication.Clear();
        _surfacePreparation?.Cancel();
        _requestedList = null;
        RenderedSurface.DisplayList = null;
        CancelMarquee();
        CancelDrag();
        DetachInlineEditor();
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnModelChanged;
        }
        _viewModel = null;
        _viewLifetime?.Cancel();
        _viewLifetime?.Dispose();
        _viewLifetime = null;
        if (_listening)
        {
            _colorSettings.ColorValuesChanged -= OnColorValuesChanged;
            ActualThemeChanged -= OnThemeChanged;
            _listening = false;
        }
    }

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => Attach();

    private void Attach()
    {
        // Work happens only when the DataContext differs from the attached model; otherwise Attach
        // just queues a refresh.
        if (_viewModel != DataContext)
        {
            CancelTableTrackResize();
            _surfacePublication.Clear();
            _surfacePreparation?.Cancel();
            _requestedList = null;
            RenderedSurface.DisplayList = null;
            CancelMarquee();
            CancelDrag();
            DetachInlineEditor();
            // Cancelling the old lifetime stops surface preparation that still carries the
            // previous model's token.
            _viewLifetime?.Cancel();
            _viewLifetime?.Dispose();
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnModelChanged;
            }
            _viewModel = DataContext as SlidesEditorViewModel;
            _zoom = SlidesCanvasZoomState.Fit;
            _layout = null;
            _tile = null;
            // A null model gets no lifetime, so EnsureSurface passes an already-cancelled token.
            _viewLifetime = _viewModel is null ? null : new CancellationTokenSource();
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += OnModelChanged;
            }
        }
        FitAndUpdate();
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SlidesEditorViewModel.TableSelection))
        {
            UpdateTableChrome();
        }
        if (args.PropertyName == nameof(SlidesEditorViewModel.TextEditRequest))
        {
            OpenRequestedTextEdit();
        }
        // A change of IsBusy to true is ignored; the refresh runs only when IsBusy turns back to
        // false.
        if (args.PropertyName == nameof(SlidesEditorViewModel.IsBusy) && _viewModel?.IsBusy == true) return;
        // An empty or null property name means all properties changed, so it triggers a refresh as
        // well.
        if (args.PropertyName is nameof(SlidesEditorViewModel.DisplayList) or nameof(SlidesEditorViewModel.SelectedElementIds)
            or nameof(SlidesEditorViewModel.MovableSelection) or nameof(SlidesEditorViewModel.HasRecoveryError)
            or nameof(SlidesEditorViewModel.Summary) or nameof(SlidesEditorViewModel.IsBusy)
            or nameof(SlidesEditorViewModel.CanvasNudgeFrames) or "" or null)
        {
            FitAndUpdate();
        }
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs args)
    {
        // Any table resize, marquee or drag in progress is cancelled before a relayout is queued
        // for the new size.
        CancelTableTrackResize();
        CancelMarquee();
        CancelDrag();
        FitAndUpdate();
    }

    private void OnThemeChanged(FrameworkElement sender, object args) =>
        RefreshCanvasAppearance();

    /// <summary>
    /// UISettings raises this event outside the UI thread, so the refresh is posted to the
    /// control's dispatcher queue.
    /// </summary>
    private void OnColorValuesChanged(Windows.UI.ViewManagement.UISettings sender, object args) =>
        UiDispatch.Post(DispatcherQueue, RefreshCanvasAppearance);

    private void RefreshCanvasAppearance()
    {
        RefreshInlineAppearance();
        FitAndUpdate();
    }

    /// <summary>
    /// Does nothing if the queued flag has already been cleared by a pass that ran before this
    /// callback.
    /// </summary>
    private void RunQueuedFit() { if (_fitQueued) FitAndUpdateNow(); }

    private void FitAndUpdateNow()
    {
        // The flag is cleared before the pass so that requests raised during the pass queue a
        // fresh one.
        _fitQueued = false;
        FitAndUpdateCore();
        _fitAsks = 0;
    }

    private void FitAndUpdate()
    {
        // Requests are merged: if three properties change in one dispatcher turn, the first posts
        // RunQueuedFit and the next two only raise _fitAsks, so FitAndUpdateCore runs once.
        _fitAsks++;
        if (_fitQueued)
        {
            return;
        }
        _fitQueued = true;
        // When UiDispatch.Post returns false, the pass runs immediately instead.
        if (!UiDispatch.Post(DispatcherQueue, RunQueuedFit))
        {
            FitAndUpdateNow();
        }
    }

    private void FitAndUpdateCore()
    {
        ReconcileInlineEditor();
        var model = _viewModel;
        NudgeRecovery.Visibility = model is { HasPendingCanvasNudge: true, HasRecoveryError: true }
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A drag or marquee started on another slide is cancelled once the displayed slide
        // changes.
        if (_drag is { } drag && _viewModel?.DisplayList?.SlideId != drag.Display.SlideId)
        {
            CancelDrag();
        }
        if (_marqueeSlideId is not null && _viewModel?.DisplayList?.SlideId != _marqueeSlideId)
        {
            CancelMarquee();
        }
        var list = _viewModel?.DisplayList;
        // The negated comparisons also reject NaN sizes, because NaN > 0 is false.
        if (list is null || !(list.Width > 0) || !(list.Height > 0))
        {
            _surfacePublication.Clear();
            _surfacePreparation?.Cancel();
            _requestedList = null;
            RenderedSurface.DisplayList = null;
            ClearObjectControls();
            UpdateSelectionChrome(null, 1);
            ResetZoomLayout();
            return;
        }
        // No surface yet, or the control is not loaded, so the overlay is cleared but the surface
        // request is kept.
        if (!EnsureSurface(list))
        {
            ClearObjectControls();
            UpdateSelectionChrome(null, 1);
            ResetZoomLayout();
            return;
        }
        // Scale comes from the scroller's viewport size, the slide size and the current zoom
        // state.
        var layout = SlidesCanvasZoomLayout.Create(CanvasScroller.ActualWidth, CanvasScroller.ActualHeight, list.Width, list.Height, _zoom);
        var scale = layout.Scale;
        ApplyZoomLayout(layout);
        RectValue? selection = null;
        // Selection chrome is hidden while the inline editor is open, and shown only when the
        // movable selection belongs to the displayed slide.
        if (_inlineEditor is null && _viewModel!.MovableSelection is { } movable && movable.SlideId == list.SlideId)
        {
            selection = movable.Bounds;
        }
        UpdateSelectionChrome(selection, scale);
        ApplyLocalCanvasPreview();
        SyncObjectButtons(list);
        PositionInlineEditor(scale);
        UpdateTableChrome();
    }

    private void ClearObjectControls()
    {
        ObjectControls.Children.Clear();
        _objects.Clear();
        _objectChrome.Clear();
    }

    private void SyncObjectButtons(DisplayList list)
    {
        // Elements that share a source id get one button. clickable keeps the first occurrence,
        // and layers keeps the last draw index. For example, id "a" at indices 2 and 5 gives one
        // button with ZIndex 5.
        var clickable = new List<DisplayElement>();
        var layers = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < list.Elements.Count; i++)
        {
            var element = list.Elements[i];
            // Elements with an empty source id get no button.
            if (SlidesTemplateObjects.IsClickable(element) && SlidesTemplateObjects.IsScreenReaderVisible(element) && element.SourceId.Length != 0)
            {
                if (!layers.ContainsKey(element.SourceId))
                {
                    clickable.Add(element);
                }
                layers[element.SourceId] = i;
            }
        }
        // ToArray takes a snapshot because the loop removes entries from _objects.
        foreach (var id in _objects.Keys.Where(id => !layers.ContainsKey(id)).ToArray())
        {
            ObjectControls.Children.Remove(_objects[id]);
            _objects.Remove(id);
            _objectChrome.Remove(id);
        }
        // Stays null when nothing is selected, so no button is marked.
        var selected = _viewModel is { SelectedElementIds: { Count: > 0 } ids }
            ? new HashSet<string>(ids, StringComparer.Ordinal)
            : null;
        var accent = Application.Current.Resources.TryGetValue("AccentFillColorDefaultBrush", out var resource)
            ? resource as Brush
            : null;
        foreach (var element in clickable)
        {
            if (!_objects.TryGetValue(element.SourceId, out var button))
            {
                button = new Button
                {
                    Tag = element.SourceId,
                    IsHitTestVisible = false,
                    IsTabStop = true,
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    Padding = new Thickness(0),
                };
                button.Click += OnObjectClicked;
                AutomationProperties.SetAutomationId(button, "SlidesElement-" + element.SourceId);
                _objects.Add(element.SourceId, button);
                _objectChrome[element.SourceId] = new ObjectChrome();
                ObjectControls.Children.Add(button);
            }
            // Each comparison against the cached chrome value skips the set when it is unchanged.
            var chrome = _objectChrome[element.SourceId];
            var name = Description(element);
            if (!string.Equals(chrome.Name, name, StringComparison.Ordinal))
            {
                AutomationProperties.SetName(button, name);
                chrome.Name = name;
            }
            var layer = layers[element.SourceId];
            if (chrome.Layer != layer)
            {
                Canvas.SetZIndex(button, layer);
                chrome.Layer = layer;
            }
            var isSelected = selected is not null && selected.Contains(element.SourceId);
            if (chrome.Selected != isSelected)
            {
                AutomationProperties.SetItemStatus(button, isSelected ? "Selected" : "");
                // Selection is drawn as a 2-pixel border in the accent brush.
                button.BorderThickness = new Thickness(isSelected ? 2 : 0);
                chrome.Selected = isSelected;
            }
            if (accent is not null && button.BorderBrush != accent)
            {
                button.BorderBrush = accent;
            }
            // A button whose element has no bounds keeps its earlier placement; width and height
            // are clamped to at least 1.
            if (RenderedSurface.GetElementBounds(element.SourceId) is { } bounds)
            {
                var width = Math.Max(1, bounds.Width);
                var height = Math.Max(1, bounds.Height);
                if (!chrome.Placed || chrome.Left != bounds.X || chrome.Top != bounds.Y || chrome.Width != width || chrome.Height != height)
                {
                    Canvas.SetLeft(button, bounds.X);
                    Canvas.SetTop(button, bounds.Y);
                    button.Width = width;
                    button.Height = height;
                    chrome.Left = bounds.X;
                    chrome.Top = bounds.Y;
                    chrome.Width = width;
                    chrome.Height = height;
                    chrome.Placed = true;
                }
            }
        }
    }

    private bool EnsureSurface(DisplayList list)
    {
        // An unloaded control never requests a surface.
        if (!IsLoaded)
        {
            return false;
        }
        var renderer = Renderer;
        // The same list and renderer by reference need no new request; the result just reports
        // whether a surface is visible.
        if (ReferenceEquals(_requestedList, list) && ReferenceEquals(_requestedRenderer, renderer))
        {
            return _surfacePublication.Visible is not null;
        }
        _surfacePreparation?.Cancel();
        _requestedList = list;
        _requestedRenderer = renderer;
        // The request returns a version for PrepareSurfaceAsync. Meanwhile the surface shows
        // whatever the publication currently marks as visible.
        var version = _surfacePublication.Request(list);
        RenderedSurface.DisplayList = _surfacePublication.Visible;
        var token = _viewLifetime?.Token ?? new CancellationToken(true);
        PrepareSurfaceAsync(list, renderer, version, token);
        return _surfacePublication.Visible is not null;
    }

    private void OnInlineBarKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Keys are handled only for an editable inline editor whose native text is ready.
        if (_inlineEditor is not { IsReadOnly: false } editor || !_inlineNativeReady)
        {
            return;
        }
        var control = Down(VirtualKey.Control);
        var menu = Down(VirtualKey.Menu);
        // Both leaving the bar and switching region return focus to the editor. Leaving also
        // refreshes typography and clears the field message.
        var leaves = SlidesCanvasShortcuts.LeavesInlineBar((int)args.Key, control, menu);
        if (!leaves && !SlidesCanvasShortcuts.SwitchesInlineRegion((int)args.Key, control, menu))
        {
            return;
        }
        args.Handled = true;
        if (leaves)
        {
            RefreshInlineTypography();
            InlineFieldMessage.Text = "";
            InlineFieldMessage.Visibility = Visibility.Collapsed;
        }
        editor.Focus(FocusState.Keyboard);
    }

    private void OnInlineFormatClick(object sender, RoutedEventArgs args)
    {
        if (sender is Button { Tag: string action })
        {
            ApplyInlineFormat(action);
        }
    }

    private void OnInlineFieldKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (sender is not TextBox { Tag: string action } || !SlidesCanvasShortcuts.AppliesInlineField((int)args.Key))
        {
            return;
        }
        args.Handled = true;
        ApplyInlineFormat(action);
    }

    private void ApplyInlineFormat(string action)
    {
        if (!_inlineNativeReady || _inlineEditor is not { IsReadOnly: false } editor)
        {
            return;
        }
        // Only the font, size and color actions read a field; the others validate with null text.
        var fieldText = action switch
        {
            "font" => InlineFont.Text,
            "size" => InlineSize.Text,
            "color" => InlineColorText.Text,
            _ => null,
        };
        var problem = SlidesInlineFields.Problem(action, fieldText, null);
        InlineFieldMessage.Text = problem ?? "";
        InlineFieldMessage.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        if (problem is not null)
        {
            AnnounceInlineFieldProblem();
            return;
        }
        SynchronizeInlineText();
        var start = editor.Document.Selection.StartPosition;
        var end = editor.Document.Selection.EndPosition;
        // A non-empty selection probes its start. A collapsed caret probes position 0, so the
        // first character decides. For example, selection 4..9 probes 4, while a caret at 7 probes
        // 0.
        var probe = end > start ? start : 0;
        var first = _inlineRuns.FirstOrDefault() ?? new EditTextRun();
        var offset = 0;
        // Runs "Hello" (5) and " world" (6) with probe 7: offset becomes 5 after the first run,
        // and 7 < 11 selects the second. A probe past all runs keeps the first run, or an empty
        // run if there are none.
        foreach (var run in _inlineRuns)
        {
            if (probe < offset + run.Text.Length)
            {
                first = run;
                break;
            }
            offset += run.Text.Length;
        }
        // Reads bold from a one-character range clamped to the text length.
        var bold = editor.Document.GetRange(probe, Math.Min(probe + 1, _inlineWords.Length)).CharacterFormat.Bold;
        // Uniform Off turns bold on and uniform On turns it off; any other state falls back to the
        // found run's Bold.
        var makeBold = bold switch
        {
            FormatEffect.Off => true,
            FormatEffect.On => false,
            _ => !first.Bold.GetValueOrDefault(),
        };
        Func<EditTextRun, EditTextRun>? style = null;
        switch (action)
        {
            case "bold":
                // Turning bold off also clears FontWeight; turning it on keeps it.
                style = run => run with { Bold = makeBold, FontWeight = makeBold ? run.FontWeight : null };
                break;
            case "italic":
                // Italic and underline toggle from the found run's value alone, regardless of the
                // editor's state.
                style = run => run with { Italic = !first.Italic.GetValueOrDefault() };
                break;
            case "underline":
                style = run => run with { Underline = !first.Underline.GetValueOrDefault() };
                break;
            // The when clauses leave style null for blank font, invalid size or invalid color, so
            // the method returns without changes.
            case "font" when !string.IsNullOrWhiteSpace(InlineFont.Text):
                style = run => run with { FontFamily = InlineFont.Text.Trim() };
                break;
            case "size" when SlidesInlineFields.TrySize(InlineSize.Text, CultureInfo.CurrentCulture, out var size):
                style = run => run with { FontSize = size };
                break;
            case "color" when TryInlineColor(InlineColorText.Text, out var color):
                style = run => run with { Color = color };
                break;
            case "link":
                // A blank link field removes the hyperlink.
                style = run => run with { Hyperlink = string.IsNullOrWhiteSpace(InlineLink.Text) ? null : InlineLink.Text.Trim() };
                break;
        }
        if (style is null)
        {
            return;
        }
        // The style covers the selected span. Reloading with the same start and end then restores
        // the selection.
        _inlineRuns = SlidesRichTextDraft.ApplyStyle(_inlineRuns, start, end - start, style);
        StageInlineText();
        LoadInlineText(start, end);
        editor.Focus(FocusState.Programmatic);
    }

    private void AnnounceInlineFieldProblem()
    {
        // The message is announced only when an automation client listens for live region changes;
        // it is posted at low priority.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }
        UiDispatch.Post(DispatcherQueue, DispatcherQueuePriority.Low, AnnounceInlineFieldMessage);
    }

    private static bool TryInlineColor(string text, out ColorValue color) =>
        SlidesInlineFields.TryColor(text, out color);

    internal Microsoft.UI.Xaml.Window? ToolbarOwner { get; private set; }

    public void SetOwnerWindow(Microsoft.UI.Xaml.Window owner) => ToolbarOwner = owner;

    private void OnShapeChosen(object sender, string preset)
    {
        ShapeFlyout.Hide();
        // The shape is inserted only when a model is attached and the command accepts the preset.
        if (_viewModel is { } model && model.InsertShapeCommand.CanExecute(preset))
        {
            model.InsertShapeCommand.Execute(preset);
        }
    }
}
