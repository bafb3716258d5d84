/*
 * Scrolls the talk-note list to a paragraph whose view model asks for focus. Attach runs on load
 * and on DataContext change, and detaches the previous TalkPaneViewModel first. It then watches
 * the Paragraphs collection and subscribes to PropertyChanged on each block. The _listened set
 * records which blocks hold a handler, so no block is subscribed twice and Detach can remove every
 * handler on unload.
 */
using RALVALIA.Presentation.Slides;

using System.Collections.Specialized;
using System.ComponentModel;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using RALVALIA.App.Slides.Home;

namespace RALVALIA.App.Slides.Editor;

/// <summary>The slide's talk notes, bound to a TalkPaneViewModel.</summary>
public sealed partial class TalkPane : UserControl
{
    TalkPaneViewModel? _viewModel;
    /// <summary>
    /// Blocks that currently carry OnBlockChanged; Add returning false is what prevents a second
    /// subscription.
    /// </summary>
    readonly HashSet<TalkBlockViewModel> _listened = [];

    public TalkPane() => InitializeComponent();

    void OnLoaded(object sender, RoutedEventArgs args) => Attach();

    void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args) => Attach();

    void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

    void Attach()
    {
        // Repeated load and DataContext events for the same model leave the subscriptions as they
        // are; this includes both being null.
        if (ReferenceEquals(this._viewModel, DataContext))
        {
            return;
        }

        Detach();
        this._viewModel = DataContext as TalkPaneViewModel;
        if (this._viewModel is null)
        {
            return;
        }

        this._viewModel.Paragraphs.CollectionChanged += OnBlocksChanged;
        Listen();
    }

    void Detach()
    {
        if (this._viewModel is not null)
        {
            this._viewModel.Paragraphs.CollectionChanged -= OnBlocksChanged;
        }

        foreach (TalkBlockViewModel block in this._listened)
        {
            block.PropertyChanged -= OnBlockChanged;
        }

        this._listened.Clear();
        this._viewModel = null;
    }

    /// <summary>
    /// Any collection change, including a Reset, re-syncs the whole set instead of reading the
    /// change arguments.
    /// </summary>
    void OnBlocksChanged(object? sender, NotifyCollectionChangedEventArgs args) => Listen();

    /// <summary>
    /// Tracks newly added blocks' focus requests; removed blocks stop being observed.
    /// </summary>
    void Listen()
    {
        if (this._viewModel is null)
        {
            return;
        }

        // The ToArray snapshot is needed because the set is modified inside the loop.
        foreach (TalkBlockViewModel removed in this._listened.Where(block => !this._viewModel.Paragraphs.Contains(block)).ToArray())
        {
            removed.PropertyChanged -= OnBlockChanged;
            this._listened.Remove(removed);
        }

        foreach (TalkBlockViewModel block in this._viewModel.Paragraphs)
        {
            if (this._listened.Add(block))
            {
                block.PropertyChanged += OnBlockChanged;
            }
        }
    }

    void OnBlockChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Reacts to any property change while FocusRequested is true, not only to a change of that
        // property.
        if (sender is TalkBlockViewModel block && block.FocusRequested)
        {
            ParagraphList.ScrollIntoView(block);
        }
    }

    void OnParagraphContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        => SlidesContainerBindings.Apply(args, "WordsName");
}
