/*
 * Shows a DisplayList on a SlideCanvasControl, scaled so the slide fills the control's width. The
 * renderer in use is a private one built from a non-empty Assets list when there is one; otherwise
 * it is the renderer of the nearest ancestor ISlidesPreviewOwner, or one pushed in by
 * UpdateRenderers. Each presentation bumps _renderGeneration, cancels the previous preparation,
 * clears the canvas, prefetches assets, and shows the list only if nothing changed during the
 * await. The canvas gets a repaint-wrapped view of the renderer, so repaint requests from any
 * thread are moved onto the UI thread.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using RALVALIA.Infrastructure.Slides;

namespace RALVALIA.App.Slides.Home;

/// <summary>A slide preview surface.</summary>
public sealed class SlidesPreviewHost : UserControl
{
    /// <summary>
    /// A change re-presents at once; PresentAsync returns early while the control is not loaded.
    /// </summary>
    public static readonly DependencyProperty DisplayListProperty =
        DependencyProperty.Register(nameof(DisplayList), typeof(DisplayList), typeof(SlidesPreviewHost),
            new PropertyMetadata(null, OnDisplayListChanged));
    /// <summary>
    /// Registered as object, but the Assets getter reads it as IReadOnlyList&lt;AssetBytes&gt;, so
    /// any other value reads as null. A change only rebuilds the renderer when loaded; otherwise
    /// OnLoaded does it.
    /// </summary>
    public static readonly DependencyProperty AssetsProperty =
        DependencyProperty.Register(nameof(Assets), typeof(object), typeof(SlidesPreviewHost),
            new PropertyMetadata(null, OnAssetsChanged));
    readonly SlideCanvasControl _canvas = new();
    /// <summary>
    /// _renderer is the effective renderer, with the asset renderer winning over _ownerRenderer.
    /// _assetRenderer and _paintView are created here and disposed on replacement or unload.
    /// </summary>
    SlideRenderer? _renderer, _ownerRenderer, _assetRenderer, _paintView;
    /// <summary>
    /// Every present, asset refresh and unload bumps this, so an awaiting PresentAsync sees a
    /// mismatch and drops its result.
    /// </summary>
    long _renderGeneration;
    CancellationTokenSource? _preparation;
    /// <summary>
    /// The Raw accessibility view keeps both the host and the canvas out of the control and content
    /// views of the automation tree.
    /// </summary>
    public SlidesPreviewHost() { Content = _canvas; HorizontalContentAlignment = HorizontalAlignment.Left; VerticalContentAlignment = VerticalAlignment.Top; AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw); AutomationProperties.SetAccessibilityView(_canvas, AccessibilityView.Raw); Loaded += OnLoaded; Unloaded += OnUnloaded; SizeChanged += OnSizeChanged; }
    public DisplayList DisplayList { get => (DisplayList)GetValue(DisplayListProperty); set => SetValue(DisplayListProperty, value); }
    public IReadOnlyList<AssetBytes>? Assets { get => GetValue(AssetsProperty) as IReadOnlyList<AssetBytes>; set => SetValue(AssetsProperty, value); }
    static void OnAssetsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) { SlidesPreviewHost host = (SlidesPreviewHost)sender; if (host.IsLoaded) { host.RefreshAssetRenderer(); host.PresentAsync(); } }
    static void OnDisplayListChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((SlidesPreviewHost)sender).PresentAsync();
    void OnSizeChanged(object sender, SizeChangedEventArgs args) => Fit();
    /// <summary>
    /// The scale maps slide width to control width, so a list Width of 960 with ActualWidth 240
    /// gives SlideScale 0.25. A zero width on either side skips the division.
    /// </summary>
    void Fit() { var list = DisplayList; if (list is not null && list.Width > 0 && ActualWidth > 0) _canvas.SlideScale = ActualWidth / list.Width; }
    /// <summary>
    /// Takes the renderer of the nearest ISlidesPreviewOwner ancestor, or null if there is none.
    /// This must run before RefreshAssetRenderer because the asset renderer borrows the owner's
    /// fonts.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args) { _ownerRenderer = null; for (DependencyObject? walk = VisualTreeHelper.GetParent(this); walk is not null; walk = VisualTreeHelper.GetParent(walk)) if (walk is ISlidesPreviewOwner owner) { _ownerRenderer = owner.Renderer; break; } RefreshAssetRenderer(); await PresentAsync(); }
    /// <summary>
    /// The generation is bumped first so an in-flight present abandons its result. Only renderers
    /// created here are disposed, never the owner's.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs args) { _renderGeneration++; _preparation?.Cancel(); _canvas.DisplayList = null; _canvas.Renderer = null; _renderer = null; _assetRenderer?.Dispose(); _assetRenderer = null; _paintView?.Dispose(); _paintView = null; }
    async Task PresentAsync()
    {
        // The canvas is cleared before the prefetch so a stale slide is not left showing. The list
        // and renderer are captured here so they can be compared after the await.
        long generation = ++_renderGeneration; _preparation?.Cancel(); _canvas.DisplayList = null; var list = DisplayList; SlideRenderer? renderer = _renderer;
        if (!IsLoaded || list is null) return;
        using var cancellation = new CancellationTokenSource(); _preparation = cancellation;
        try
        {
            await PrepareAssetsAsync(renderer, list, cancellation.Token);
            // Any of these changes means a newer call or an unload has taken over, and showing
            // this list would be stale.
            if (cancellation.IsCancellationRequested || generation != _renderGeneration || !IsLoaded || !ReferenceEquals(DisplayList, list) || !ReferenceEquals(_renderer, renderer)) return;
            _canvas.DisplayList = list; Fit();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception) { }
        finally { if (ReferenceEquals(_preparation, cancellation)) _preparation = null; }
    }
    /// <summary>
    /// Prefetches only when the renderer's asset source is a SlidesAssetSource; a null renderer or
    /// any other source skips it. It throws OperationCanceledException if cancelled before or
    /// after.
    /// </summary>
    internal static async Task PrepareAssetsAsync(SlideRenderer? renderer, DisplayList list, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (renderer?.Assets is SlidesAssetSource assets) await assets.PrefetchAsync(list, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// The pushed renderer becomes the owner renderer, but a local asset renderer still takes
    /// precedence. The control re-presents only when the effective renderer actually changes.
    /// </summary>
    void SetRenderer(SlideRenderer renderer) { _ownerRenderer = renderer; SlideRenderer? wanted = _assetRenderer ?? renderer; if (ReferenceEquals(_renderer, wanted)) return; _renderer = wanted; _canvas.Renderer = PaintViewOf(wanted); PresentAsync(); }
    void RefreshAssetRenderer()
    {
        // In-flight work is invalidated before the old asset renderer it may be using is disposed.
        ++_renderGeneration; _preparation?.Cancel(); _canvas.DisplayList = null; _canvas.Renderer = null;
        _assetRenderer?.Dispose();
        // A private renderer exists only for a non-empty Assets list; a null or empty list falls
        // back to the owner's renderer.
        _assetRenderer = Assets is { Count: > 0 } assets
            ? new SlideRenderer(new TemplatePreviewAssets(assets), null, _ownerRenderer?.Fonts, null)
            : null;
        _renderer = _assetRenderer ?? _ownerRenderer; _canvas.Renderer = PaintViewOf(_renderer);
    }
    /// <summary>
    /// Only one paint view exists at a time; the previous one is disposed on each call, even when
    /// the new renderer is null.
    /// </summary>
    SlideRenderer? PaintViewOf(SlideRenderer? renderer) { _paintView?.Dispose(); _paintView = renderer?.WithRepaint(RepaintFromAnyThread); return _paintView; }
    /// <summary>
    /// TryEnqueue moves the invalidation onto the UI thread, and the IsLoaded check drops repaints
    /// that arrive after unload.
    /// </summary>
    void RepaintFromAnyThread() => DispatcherQueue.TryEnqueue(() => { if (IsLoaded) _canvas.Invalidate(); });
    /// <summary>
    /// Walks depth-first, giving the renderer to root itself and to every SlidesPreviewHost below
    /// it, including hosts nested inside other hosts.
    /// </summary>
    public static void UpdateRenderers(DependencyObject root, SlideRenderer renderer)
    {
        if (root is SlidesPreviewHost preview) preview.SetRenderer(renderer);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) UpdateRenderers(VisualTreeHelper.GetChild(root, i), renderer);
    }
}
