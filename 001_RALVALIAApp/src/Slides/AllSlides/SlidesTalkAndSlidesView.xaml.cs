/*
 * Keeps the rows list scrolled to the view model's selected row and drives boundary drags and
 * keyboard menus for the row boundaries. The view watches one model at a time. It re-subscribes
 * when the DataContext changes or the view loads, and detaches on unload. A single shared drag
 * object receives start, delta and complete calls from whichever boundary thumb is dragged. Any
 * drag in progress is completed as canceled before the observed model changes or the view unloads.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using RALVALIA.App.Slides.Editor;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.AllSlides;

public sealed partial class SlidesTalkAndSlidesView : UserControl
{
    /// <summary>
    /// The only model whose PropertyChanged this view is subscribed to.
    /// </summary>
    private SlidesTalkAndSlidesViewModel? _observed;
    private readonly TalkAndSlidesBoundaryDrag _boundaryDrag = new();

    public SlidesTalkAndSlidesView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        ObserveModel();
    }

    private void OnDataContextChanged(
        FrameworkElement sender,
        DataContextChangedEventArgs args)
    {
        ObserveModel();
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Passes true like a canceled drag, and is not awaited because unloading cannot wait.
        _boundaryDrag.CompleteAsync(true);
        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnModelChanged;
        }
        _observed = null;
    }

    private void ObserveModel()
    {
        SlidesTalkAndSlidesViewModel? model = DataContext as SlidesTalkAndSlidesViewModel;
        // Loaded and DataContextChanged can both fire for the same model, and this guard keeps the
        // handler from being attached twice.
        if (ReferenceEquals(_observed, model))
        {
            return;
        }
        _boundaryDrag.CompleteAsync(true);
        if (_observed is not null)
        {
            _observed.PropertyChanged -= OnModelChanged;
        }
        _observed = model;
        if (model is not null)
        {
            model.PropertyChanged += OnModelChanged;
        }
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(SlidesTalkAndSlidesViewModel.SelectedRow))
        {
            return;
        }
        TalkAndSlidesRowViewModel? row = _observed?.SelectedRow;
        if (row is null)
        {
            return;
        }
        // Queued for a later dispatcher pass. By then the selection may have moved or the view may
        // have unloaded, so both are checked again before scrolling.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (IsLoaded && ReferenceEquals(_observed?.SelectedRow, row))
            {
                RowsList.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);
            }
        });
    }

    private void OnScriptLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is TalkBlockView block)
        {
            block.ConfigureForOverview();
        }
    }

    private void OnBoundaryDragStarted(object sender, DragStartedEventArgs args)
    {
        // A thumb without a row DataContext starts no drag.
        if (sender is FrameworkElement element &&
            element.DataContext is TalkAndSlidesRowViewModel row)
        {
            _boundaryDrag.Start(row);
        }
    }

    private void OnBoundaryDragDelta(object sender, DragDeltaEventArgs args)
    {
        _boundaryDrag.Update(args.HorizontalChange, args.VerticalChange);
    }

    private async void OnBoundaryDragCompleted(object sender, DragCompletedEventArgs args)
    {
        await _boundaryDrag.CompleteAsync(args.Canceled);
    }

    private void OnBoundaryPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only the Application key, Shift+F10, Enter or Space open the menu. Every other key
        // passes through untouched.
        if (args.Key is not VirtualKey.Application &&
            !(args.Key is VirtualKey.F10 && InputKeyboardSource.GetKeyStateForCurrentThread(
                  VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) &&
            args.Key is not VirtualKey.Enter and not VirtualKey.Space)
        {
            return;
        }
        if (sender is not FrameworkElement element || element.ContextFlyout is not MenuFlyout flyout)
        {
            return;
        }
        // Marks the key handled so it does not route further once the flyout opens.
        args.Handled = true;
        flyout.ShowAt(element);
    }
}
