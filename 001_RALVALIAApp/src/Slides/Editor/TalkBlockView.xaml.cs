/*
 * Holds the state shared with the editing partial (commit timer, bound block, _updating flag, drag
 * keys) and the overview form. ConfigureForOverview can be called many times: the first call hooks
 * DataContextChanged, Loaded and Unloaded back to itself. Each run restyles the control and moves
 * the PropertyChanged subscription to the current block. It then refreshes the accessible name and
 * the empty hint, and unloading drops that subscription.
 */
using System.ComponentModel;
using System.Linq;
using RALVALIA.App.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using TalkBlockViewModel = RALVALIA.Presentation.Slides.TalkBlockViewModel;

namespace RALVALIA.App.Slides.Editor;

/// <summary>
/// Direct word editing for one slide's talk block. The same view also serves the overview, where
/// the slide chip and the surrounding chrome are hidden.
/// </summary>
public sealed partial class TalkBlockView : UserControl
{
    /// <summary>
    /// Guards the one-time event hookup so repeated calls do not stack handlers.
    /// </summary>
    private bool _overviewConfigured;
    /// <summary>
    /// Tracked apart from _block and subscribed only for the overview's labels.
    /// </summary>
    private TalkBlockViewModel? _overviewBlock;

    /// <summary>Drag payload keys for words dragged out of the editor: the source slide, start, length.</summary>
    internal const string WordsSlideFormat = "RALVALIA.Slides.Words.Slide";
    internal const string WordsStartFormat = "RALVALIA.Slides.Words.Start";
    internal const string WordsLengthFormat = "RALVALIA.Slides.Words.Length";

    private readonly DispatcherQueueTimer _timer;
    private TalkBlockViewModel? _block;
    private bool _updating;

    /// <summary>Turns this editor into its overview form: hides the slide chip and the other chrome,
    /// flattens the surface and keeps the accessible name and empty hint up to date.</summary>
    public void ConfigureForOverview()
    {
        if (!_overviewConfigured)
        {
            _overviewConfigured = true;
            DataContextChanged += OnOverviewDataContextChanged;
            Loaded += OnOverviewLoaded;
            Unloaded += OnOverviewUnloaded;
        }

        SlideChip.Visibility = Visibility.Collapsed;
        // The chip's grid column is shrunk to zero width and its spacing removed, but only when
        // the chip's parent is a Grid with at least one column.
        if (SlideChip.Parent is Grid controlGrid)
        {
            controlGrid.ColumnSpacing = 0;
            if (controlGrid.ColumnDefinitions.Count > 0)
                controlGrid.ColumnDefinitions[0].Width = new GridLength(0);
        }

        BlockSurface.Padding = new Thickness(0);
        BlockSurface.BorderThickness = new Thickness(0);
        WordsEditor.MinHeight = 150;
        WordsEditor.FontSize = 16;
        WordsEditor.Padding = new Thickness(10);
        EmptyHint.FontSize = 16;
        EmptyHint.Text = "What will you say on this slide?";
        EmptyHint.Margin = new Thickness(15, 10, 15, 10);
        // A recursive depth-first walk over BlockSurface's visual children; it runs again on each
        // Loaded and DataContext change, since those call ConfigureForOverview.
        HideOverviewSelectionControls(BlockSurface);
        // Every Border in the root grid other than BlockSurface is collapsed.
        if (Content is Grid slideGrid)
            foreach (var element in slideGrid.Children.OfType<Border>().Where(b => b != BlockSurface))
                element.Visibility = Visibility.Collapsed;

        var block = DataContext as TalkBlockViewModel;
        // The subscription moves only when the block instance changes, so repeated calls for the
        // same block leave one handler.
        if (!ReferenceEquals(_overviewBlock, block))
        {
            if (_overviewBlock is not null) _overviewBlock.PropertyChanged -= OnOverviewBlockChanged;
            _overviewBlock = block;
            if (block is not null) block.PropertyChanged += OnOverviewBlockChanged;
        }
        UpdateOverviewLabels();
    }

    /// <summary>Hides every drop-down button inside the given element tree.</summary>
    private static void HideOverviewSelectionControls(DependencyObject parent)
    {
        if (parent is DropDownButton chevron) chevron.Visibility = Visibility.Collapsed;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            HideOverviewSelectionControls(VisualTreeHelper.GetChild(parent, i));
    }

    private void OnOverviewDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => ConfigureForOverview();
    private void OnOverviewLoaded(object sender, RoutedEventArgs args) => ConfigureForOverview();

    private void OnOverviewUnloaded(object sender, RoutedEventArgs args)
    {
        if (_overviewBlock is not null) _overviewBlock.PropertyChanged -= OnOverviewBlockChanged;
        _overviewBlock = null;
    }

    private void OnOverviewBlockChanged(object? sender, PropertyChangedEventArgs args)
    {
        // These are the properties that feed the accessible name and the empty hint.
        if (args.PropertyName is "ChipNumber" or "Text" or "IsEmpty" or "" or null) UpdateOverviewLabels();
    }

    private void UpdateOverviewLabels()
    {
        var block = _overviewBlock;
        if (block is null) return;
        // ChipNumber 3 gives "Script for slide 3", set on both the view and the editor.
        var name = $"Script for slide {block.ChipNumber}";
        AutomationProperties.SetName(this, name);
        AutomationProperties.SetName(WordsEditor, name);
        var visibleText = block.PendingText ?? block.Text;
        // The hint shows only when neither pending nor committed text exists and no edits await a
        // commit; PendingText takes precedence over Text.
        EmptyHint.Visibility = visibleText.Length == 0 && !block.HasPendingWords ? Visibility.Visible : Visibility.Collapsed;
    }
}
