/*
 * Edits and previews a slide story inside a WinUI control that works on the editor view model's
 * Story model. While the control is loaded, a cancellation source and a PropertyChanged
 * subscription are live, and both end on unload. UpdateSnapshot copies model state into the
 * toggles and the slider under the _updating flag, so the change handlers ignore those echoes
 * instead of writing them back. Chips move between sentences either by drag and drop, using a
 * private data format, or through a per-chip context menu, and both routes call ReanchorAsync.
 * Preview playback pairs a DispatcherTimer with a Stopwatch and feeds the measured elapsed time to
 * AdvancePreviewAsync until the model reports the end.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Slides.Rendering;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace RALVALIA.App.Slides.Story;

/// <summary>Story workbench: aligned text, draggable anchors, and timed preview.</summary>
public sealed partial class SlidesStoryView : UserControl
{
    /// <summary>
    /// The same key is written when a chip drag starts and checked on drag-over and drop, so only
    /// chip drags started in this view can land on a sentence.
    /// </summary>
    private const string ChipFormat = "application/x-ralvalia-story-item";
    private readonly SlidesStoryViewModel _model;
    /// <summary>
    /// The timer only paces the ticks; _clock measures the real time between them, so a late tick
    /// still advances the preview by the actual elapsed time.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private readonly UISettings _settings = new();
    /// <summary>
    /// Created in OnLoaded and cancelled and cleared in OnUnloaded; it is null before the first
    /// load and after each unload.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// True while the view pushes model values into controls, so the toggle, slider and
    /// effect-target handlers skip those programmatic changes.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Blocks overlapping ticks when an AdvancePreviewAsync call outlasts the 100 ms interval.
    /// </summary>
    private bool _tickPending;

    public SlidesStoryView(SlidesEditorViewModel editor, SlideRenderer? renderer = null)
    {
        _model = editor.Story;
        InitializeComponent();
        DataContext = _model;
        UndoButton.Command = editor.UndoCommand;
        RedoButton.Command = editor.RedoCommand;
        PreviewCanvas.Renderer = renderer;
        _timer.Tick += OnPreviewTick;
        // This runs before load, so the handlers ignore it through the IsLoaded check as well as
        // _updating.
        UpdateSnapshot();
    }

    public void SetRenderer(SlideRenderer renderer) => PreviewCanvas.Renderer = renderer;

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        _lifetime = new CancellationTokenSource();
        // The subscription added here is removed in OnUnloaded, which keeps one subscription per
        // load cycle.
        _model.PropertyChanged += OnModelChanged;
        UpdateSnapshot();
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        StopPreview();
        _model.PropertyChanged -= OnModelChanged;
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    /// <summary>
    /// When the control is not loaded, model calls receive a token that is already cancelled.
    /// </summary>
    private CancellationToken Lifetime => _lifetime?.Token ?? new CancellationToken(true);

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only these four properties feed the controls that UpdateSnapshot sets.
        if (args.PropertyName is nameof(SlidesStoryViewModel.LiveEnabled) or nameof(SlidesStoryViewModel.FocusEnabled) or nameof(SlidesStoryViewModel.Sentences) or nameof(SlidesStoryViewModel.PreviewPosition)) UpdateSnapshot();
    }

    private void UpdateSnapshot()
    {
        // The finally block clears the flag even if setting a control throws; otherwise every
        // later user change would be ignored.
        _updating = true;
        try
        {
            LiveToggle.IsOn = _model.LiveEnabled;
            FocusToggle.IsOn = _model.FocusEnabled;
            PreviewSlider.Value = _model.PreviewPosition;
        }
        finally { _updating = false; }
    }

    private void OnBack(object sender, RoutedEventArgs args)
    {
        StopPreview();
        _model.IsOpen = false;
    }

    private async void OnAutoAnchor(object sender, RoutedEventArgs args) => await _model.AutoAnchorAsync(Lifetime);

    private async void OnLiveToggled(object sender, RoutedEventArgs args)
    {
        // Skips echoes from UpdateSnapshot and any event raised before the control is loaded.
        if (_updating || !IsLoaded) return;
        await _model.SetLiveEnabledAsync(LiveToggle.IsOn, Lifetime);
        // Re-reads the model after the await, so the toggle shows what the model actually holds.
        UpdateSnapshot();
    }

    private async void OnFocusToggled(object sender, RoutedEventArgs args)
    {
        if (_updating || !IsLoaded) return;
        await _model.SetFocusEnabledAsync(FocusToggle.IsOn, Lifetime);
        UpdateSnapshot();
    }

    private void OnSentenceLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is Border border && border.DataContext is LiveStorySentence sentence)
        {
            AutomationProperties.SetAutomationId(border, $"SlidesStorySentence-{sentence.Id}");
            AutomationProperties.SetName(border, $"{sentence.SlideLabel}, {sentence.Text}");
        }
    }

    private void OnSentenceTextLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is TextBox text && text.DataContext is LiveStorySentence sentence) AutomationProperties.SetAutomationId(text, $"SlidesStorySentenceText-{sentence.Id}");
    }

    private void OnChipLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.DataContext is not LiveStoryChip chip) return;
        AutomationProperties.SetAutomationId(button, $"SlidesStoryChip-{chip.Id}");
        // Each chip gets its own flyout whose two items move the chip one sentence back or forward
        // within its slide.
        var menu = new MenuFlyout();
        AddMove(menu, "Move Anchor Earlier", chip.Id, -1);
        AddMove(menu, "Move Anchor Later", chip.Id, 1);
        button.ContextFlyout = menu;
    }

    private void AddMove(MenuFlyout menu, string label, string chipId, int delta)
    {
        var item = new MenuFlyoutItem { Text = label };
        AutomationProperties.SetName(item, label);
        item.Click += async (_, _) =>
        {
            // The chip's sentence is looked up at click time, not when the menu is built, because
            // the chip may have been re-anchored since. Example: a slide with sentences [s1, s2,
            // s3] and the chip on s2; a delta of -1 gives index 0, so s1. From s1, -1 gives -1,
            // and nothing happens.
            var source = _model.Sentences.FirstOrDefault(s => s.Chips.Any(c => c.Id == chipId));
            if (source is null) return;
            var sentences = _model.Sentences.Where(s => s.SlideId == source.SlideId).ToList();
            int next = sentences.FindIndex(s => s.Id == source.Id) + delta;
            if (next >= 0 && next < sentences.Count) await _model.ReanchorAsync(chipId, sentences[next].Id, Lifetime);
        };
        menu.Items.Add(item);
    }

    private void OnManualLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is ToggleSwitch toggle && toggle.DataContext is LiveStoryChip chip) AutomationProperties.SetAutomationId(toggle, $"SlidesStoryManualOnly-{chip.Id}");
    }

    private async void OnManualToggled(object sender, RoutedEventArgs args)
    {
        // Returns when the toggle already matches chip.ManualOnly, so a change that only mirrors
        // the model does not call the model again.
        if (sender is not ToggleSwitch toggle || !toggle.IsLoaded || toggle.DataContext is not LiveStoryChip chip || toggle.IsOn == chip.ManualOnly) return;
        await _model.SetManualOnlyAsync(chip.Id, toggle.IsOn, Lifetime);
        // After the await, the toggle may be unloaded or bound to another chip, so the DataContext
        // is re-read before the toggle is reset to the model's value.
        if (toggle.IsLoaded && toggle.DataContext is LiveStoryChip current) toggle.IsOn = current.ManualOnly;
    }

    private async void OnChipClick(object sender, RoutedEventArgs args)
    {
        if (sender is not Button button || button.DataContext is not LiveStoryChip chip) return;
        // Playback stops first, so the timer cannot move the preview away from the chosen chip.
        StopPreview();
        await _model.SelectChipAsync(chip.Id, Lifetime);
    }

    private void OnChipDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // Cancels the drag when editing is off or the sender is not a chip button.
        if (!_model.CanEdit || sender is not Button button || button.DataContext is not LiveStoryChip chip)
        {
            args.Cancel = true;
            return;
        }
        args.Data.SetData(ChipFormat, chip.Id);
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }

    private void OnSentenceDragOver(object sender, DragEventArgs args)
    {
        // Accepts the drag only while editing is allowed and the data carries a chip id; marking
        // it handled stops parents from overriding that choice.
        args.AcceptedOperation = _model.CanEdit && args.DataView.Contains(ChipFormat) ? DataPackageOperation.Move : DataPackageOperation.None;
        args.Handled = true;
    }

    private async void OnSentenceDrop(object sender, DragEventArgs args)
    {
        if (sender is not Border { DataContext: LiveStorySentence sentence } || !args.DataView.Contains(ChipFormat)) return;
        // The deferral keeps the drop open across the async read and is completed in finally on
        // every path.
        var deferral = args.GetDeferral();
        try
        {
            // COM errors from reading the data, and cancellation after unload, are swallowed so
            // this async void handler cannot crash the app.
            if (await args.DataView.GetDataAsync(ChipFormat) is string chipId)
                await _model.ReanchorAsync(chipId, sentence.Id, Lifetime);
        }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested) { }
        finally { deferral.Complete(); }
        args.Handled = true;
    }

    private void OnPhraseSelectionChanged(object sender, RoutedEventArgs args)
    {
        // An empty selection, such as a caret move, leaves the current phrase unchanged.
        if (sender is not TextBox { DataContext: LiveStorySentence sentence } text || text.SelectionLength == 0) return;
        _model.SelectPhrase(sentence.Id, text.SelectionStart, text.SelectionLength, null);
        // The guard keeps the ItemsSource and SelectedItem changes from raising
        // OnEffectTargetChanged and writing SelectedChipId back.
        _updating = true;
        try
        {
            // Effect targets are limited to chips on the same slide as the selected sentence.
            var chips = _model.Sentences.Where(s => s.SlideId == sentence.SlideId)
                .SelectMany(s => s.Chips).ToList();
            EffectTarget.ItemsSource = chips;
            EffectTarget.SelectedItem = chips.FirstOrDefault(c => c.Id == _model.SelectedChipId);
        }
        finally { _updating = false; }
    }

    private void OnEffectTargetChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!_updating && EffectTarget.SelectedItem is LiveStoryChip chip) _model.SelectedChipId = chip.Id;
    }

    private async void OnAddEffect(object sender, RoutedEventArgs args)
    {
        if (sender is not MenuFlyoutItem { Tag: string kind }) return;
        // The dialog values are copied into the model just before AddEffectAsync, which is then
        // called with the menu item's Tag as the effect kind.
        _model.EffectRegion = new() { X = RegionLeft.Value, Y = RegionTop.Value, Width = RegionWidth.Value, Height = RegionHeight.Value };
        // Falls back to "circle" when no style is selected or its Tag is not a string.
        _model.EffectCalloutStyle = (CalloutStyle.SelectedItem as ComboBoxItem)?.Tag as string ?? "circle";
        _model.EffectZoomScale = ZoomScale.Value;
        _model.EffectFromValue = CountFrom.Value;
        _model.EffectToValue = CountTo.Value;
        // An empty NumberBox reports NaN, so the previous chart index is kept instead of being
        // cast.
        if (double.IsFinite(ChartIndex.Value)) _model.EffectChartIndex = (int)ChartIndex.Value;
        await _model.AddEffectAsync(kind, Lifetime);
    }

    private void OnReadingSpeedChanged(NumberBox sender, NumberBoxValueChangedEventArgs args) => _model.ReadingWordsPerMinute = args.NewValue;

    private async void OnPreviewValueChanged(object sender, RangeBaseValueChangedEventArgs args)
    {
        if (_updating || !IsLoaded) return;
        StopPreview();
        // ReduceMotion is refreshed from the system animation setting before each scrub or
        // advance, so a change made during the session takes effect.
        _model.ReduceMotion = !_settings.AnimationsEnabled;
        await _model.ScrubPreviewAsync((int)args.NewValue, false, Lifetime);
    }

    private async void OnPreviewPlay(object sender, RoutedEventArgs args)
    {
        // PlayButton works as a toggle: unchecking it stops playback.
        if (!PlayButton.IsChecked.GetValueOrDefault()) { StopPreview(); return; }
        _model.ReduceMotion = !_settings.AnimationsEnabled;
        // At the end, play restarts from 0 with the same true flag that reset uses; otherwise it
        // resumes from the current position.
        bool wasFinished = _model.PreviewPosition >= _model.PreviewMaximum;
        if (!await _model.ScrubPreviewAsync(wasFinished ? 0 : _model.PreviewPosition, wasFinished, Lifetime)) { StopPreview(); return; }
        // The control may have unloaded during the await, so the timer is not started then.
        if (Lifetime.IsCancellationRequested) { StopPreview(); return; }
        PlayButton.IsChecked = true;
        _clock.Restart();
        _timer.Start();
    }

    private async void OnPreviewReset(object sender, RoutedEventArgs args)
    {
        StopPreview();
        await _model.ScrubPreviewAsync(0, true, Lifetime);
    }

    private async void OnPreviewTick(object? sender, object args)
    {
        if (_tickPending) return;
        _tickPending = true;
        // Reading and restarting together means a tick dropped by _tickPending loses no time.
        // Example: the clock restarts at 100 ms, a tick at 200 ms is dropped, and the next
        // accepted tick at 300 ms reads 200 ms.
        var elapsed = _clock.Elapsed;
        _clock.Restart();
        try
        {
            _model.ReduceMotion = !_settings.AnimationsEnabled;
            // Stops when the model reports failure or the position reaches the maximum.
            if (!await _model.AdvancePreviewAsync(elapsed, Lifetime) || _model.PreviewPosition >= _model.PreviewMaximum) StopPreview();
        }
        finally { _tickPending = false; }
    }

    private void StopPreview()
    {
        // Stopping an already stopped timer or clock has no effect, so any path may call this
        // repeatedly.
        _timer.Stop();
        _clock.Stop();
        PlayButton.IsChecked = false;
    }
}
