/*
 * Drives the element context menu on the slide canvas. When the menu opens, it takes the view
 * model, element source id and slide id recorded for it and waits for any pending canvas nudge to
 * finish. It then enables Group, Delete, Distribute and Edit text according to what the view model
 * reports. A generation counter that changes on every open and close makes a stale result drop out
 * after each await. So do checks that the view model and the view lifetime are unchanged. The
 * copy, edit and table-cell handlers act on the same recorded source id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlideCanvas
{
    // The element menu last built and what it was opened on.
    private MenuFlyout _contextMenu = new();
    private MenuFlyoutItem _contextEditItem = new();
    private SlidesEditorViewModel? _contextOrigin;
    private string _contextSourceId = "";
    private string? _contextSlideId;
    private bool _menuOpen;
    /// <summary>
    /// Incremented on each opening and each closing, so an awaited opening can tell that a later
    /// open or close happened meanwhile. For example, an opening captures 5, a close makes it 6,
    /// and the resumed opening returns.
    /// </summary>
    private long _menuOpeningGeneration;
    private async void OnContextMenuOpening(object? sender, object ignored)
    {
        var origin = _contextOrigin;
        var sourceId = _contextSourceId;
        var slideId = _contextSlideId;
        // With no live view lifetime a pre-cancelled token is used, so every later check treats
        // the view as gone.
        var lifetime = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        _menuOpen = true;
        var openingGeneration = ++_menuOpeningGeneration;
        // A pending nudge is finished first, so the availability checks below see the element's
        // settled state.
        if (origin is not null && origin.HasPendingCanvasNudge && !lifetime.IsCancellationRequested &&
            origin == _viewModel)
            await origin.FinishCanvasNudgeAsync(lifetime);
        // Checked again after the await, because the menu may have closed or reopened, or the view
        // model may have been replaced.
        if (!_menuOpen || openingGeneration != _menuOpeningGeneration || lifetime.IsCancellationRequested ||
            origin != _viewModel) return;
        // First throws if no item has exactly this text, so these labels must match the built
        // menu's item texts.
        _contextMenu.Items.OfType<MenuFlyoutItem>().First(item => item.Text == "Group").IsEnabled = origin == _viewModel && !lifetime.IsCancellationRequested && CanGroup(sourceId);
        _contextMenu.Items.OfType<MenuFlyoutItem>().First(item => item.Text == "Delete").IsEnabled = origin == _viewModel && !lifetime.IsCancellationRequested && CanDelete(sourceId);
        var canDistribute = origin == _viewModel && !lifetime.IsCancellationRequested && CanDistribute(sourceId);
        foreach (var item in _contextMenu.Items.OfType<MenuFlyoutItem>().Where(item => item.Text is "Distribute horizontally" or "Distribute vertically"))
            item.IsEnabled = canDistribute;
        // Text availability is asked for only while the displayed slide is still the one the menu
        // was opened on. Otherwise Edit text keeps its previous enabled state.
        if (origin is null || slideId is null || origin.DisplayList?.SlideId != slideId) return;
        // The revision is captured so that a document change during the await discards the answer.
        var revision = origin.Summary.Revision;
        var hasText = await origin.ReadCanvasTextAvailabilityAsync(slideId, sourceId, lifetime);
        if (!_menuOpen || openingGeneration != _menuOpeningGeneration || lifetime.IsCancellationRequested ||
            origin != _viewModel || origin.DisplayList?.SlideId != slideId || origin.Summary.Revision != revision) return;
        _contextEditItem.IsEnabled = hasText;
    }
    private void OnContextMenuClosed(object? sender, object ignored)
    {
        _menuOpen = false;
        ++_menuOpeningGeneration;
    }
    private async void OnContextMenuEditText(object? sender, RoutedEventArgs ignored)
        => await BeginInlineTextAsync(_contextSourceId, false, false);
    private async void OnEditTable(object? sender, RoutedEventArgs ignored)
        => await TryBeginInlineTableAsync(_contextSourceId, new Windows.Foundation.Point(double.NaN, double.NaN), null);
    private bool IsContextTable(DisplayElement element) => element.SourceId == _contextSourceId && element.Kind == "table";
    private bool IsContextElement(DisplayElement element) => element.SourceId == _contextSourceId;
    private async void OnContextMenuCopy(object? sender, RoutedEventArgs ignored)
    {
        var origin = _contextOrigin;
        var sourceId = _contextSourceId;
        var slideId = _contextSlideId;
        var lifetime = _viewLifetime?.Token ?? new CancellationToken(canceled: true);
        if (origin is null || slideId is null ||
            lifetime.IsCancellationRequested || origin != _viewModel)
            return;
        await origin.CopyExternalAsync(slideId, sourceId, false,
            (exported, token) => SlidesNativeClipboard.PublishExternalAsync(exported, Renderer, token), lifetime);
    }
    private async void OnTableCellDoubleTapped(SlidesTableCellGeometry cell, DoubleTappedRoutedEventArgs args)
    {
        // Marked handled before awaiting, so handlers further up the route that skip handled
        // events do not also act on the double tap.
        args.Handled = true;
        await OpenTableCellAsync(cell.Address);
    }
    private async void OnTableCellClick(SlidesTableCellGeometry cell)
    {
        // In table text mode a single click does not open the cell.
        if (_tableTextMode) return;
        await OpenTableCellAsync(cell.Address);
    }
}
