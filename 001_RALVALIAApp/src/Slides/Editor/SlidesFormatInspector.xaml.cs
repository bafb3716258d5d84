/*
 * Holds the inspector's shared state, wires its number fields in the constructor, and opens the
 * chart data dialog and the animation preview. Each number box gets validation turned off, a Text
 * change callback, load hooks for its inner input box, and a KeyDown handler that also sees
 * handled keys. OpenChartDataAsync first finishes the editor's pending edits, then reads a chart
 * snapshot and shows the dialog only if the selection and view are unchanged. Closing the dialog
 * waits until its content finishes its own edits, and the inspector re-reads its fields
 * afterwards.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.UI.Core;
namespace RALVALIA.App.Slides.Editor;

/// <summary>
/// Compact fields for paragraph levels, paragraph and text style, and frame geometry.
/// </summary>
public sealed partial class SlidesFormatInspector : UserControl
{
    private SlidesEditorViewModel? _editor;
    private SlidesFormatSnapshot? _snapshot;
    private CancellationTokenSource? _viewLifetime;
    private CancellationTokenSource? _readLifetime;
    /// <summary>
    /// True while code fills fields, so change handlers do not treat the values as input.
    /// </summary>
    private bool _updating;
    private bool _committing;
    private bool _chartDialogOpen;
    private bool _nativeChartEditable;
    private string? _displayedPrimary;
    /// <summary>
    /// Baseline value of each field as last displayed, used to tell typed input from echoes.
    /// </summary>
    private readonly Dictionary<FrameworkElement, string?> _displayedValues = [];
    private readonly Dictionary<NumberBox, TextBox> _numberInputs = [];
    /// <summary>
    /// The commit in flight, shared by concurrent commit requests.
    /// </summary>
    private Task<bool>? _commitTask;
    /// <summary>
    /// Set when a write finished with no draft left; the read then waits for the editor to go idle.
    /// </summary>
    private bool _needsRefresh;
    private bool _recoveringDraft;
    private bool _finishingNudgeFocus;
    private bool _previewOpening;
    private string? _displayedSlideId;
    private SlidesInspectorKind? _headerKind;

    public SlidesFormatInspector()
    {
        InitializeComponent();
        GettingFocus += OnGettingFormatFocus;
        AuxElement.ShowDetails = false;
        TablePanel.ShowDetails = false;
        LiveSlidesSection.Visibility = SlidesStoryMode.IsEnabled
            ? Visibility.Visible : Visibility.Collapsed;
        // Starts the header with no editor bound, so it shows the empty kind.
        UpdateHeader();
        foreach (var number in new[] { XField, YField, WidthField, HeightField, RotationField, SlideTargetField })
        {
            number.ValidationMode = NumberBoxValidationMode.Disabled;
            number.RegisterPropertyChangedCallback(NumberBox.TextProperty, OnNumberTextChanged);
            number.Loaded += OnNumberLoaded;
            number.Unloaded += OnNumberUnloaded;
            // Registered with handledEventsToo so Enter reaches OnFieldKeyDown even when the box
            // handles it itself.
            number.AddHandler(KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), true);
        }
    }

    /// <summary>
    /// Chart data stays editable only while the snapshot's primary object is still the selected
    /// one.
    /// </summary>
    private bool CanEditNativeChart() => _nativeChartEditable
        && _editor is { } editor
        && _snapshot is { } snapshot
        && snapshot.PrimaryId == editor.Summary.Selection.PrimaryId;

    private async void OnEditChartData(object sender, RoutedEventArgs args)
    {
        await OpenChartDataAsync();
    }

    public async Task OpenChartDataAsync()
    {
        // Re-entry is blocked while a dialog is open.
        if (_chartDialogOpen || !IsLoaded || XamlRoot is not { } xamlRoot
            || _editor is not { } editor || _viewLifetime is not { } lifetime)
            return;
        var primary = editor.Summary.Selection.PrimaryId;
        _chartDialogOpen = true;
        try
        {
            // Stops if pending edits could not be finished, the view closed, the editor changed or
            // the selection moved.
            if (!await editor.PrepareToCloseAsync()
                || lifetime.IsCancellationRequested
                || !ReferenceEquals(_editor, editor)
                || editor.Summary.Selection.PrimaryId != primary)
                return;
            var context = editor.Summary;
            var snapshot = await editor.ReadChartSnapshotAsync(lifetime.Token);
            // The chart snapshot must match the summary from before and after the read.
            if (snapshot is null || !snapshot.Matches(context) || !snapshot.Matches(editor.Summary)
                || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)
                || !IsLoaded || !ReferenceEquals(XamlRoot, xamlRoot))
                return;
            var content = new SlidesChartDataEditor
            {
                DataContext = editor,
                MinHeight = 0,
                MinWidth = Math.Min(720, Math.Max(320, xamlRoot.Size.Width - 120)),
                Height = Math.Clamp(xamlRoot.Size.Height - 180, 360, 540)
            };
            var dialog = new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = "Chart Data",
                CloseButtonText = "Done",
                Content = content,
                RequestedTheme = ActualTheme
            };
            dialog.Resources["ContentDialogMaxWidth"] = Math.Min(850, xamlRoot.Size.Width - 48);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(
                dialog, "SlidesChartDataDialog");
            // The deferral holds the close open until the content reports it can close; otherwise
            // the close is cancelled.
            dialog.Closing += async (_, closing) =>
            {
                var deferral = closing.GetDeferral();
                try { if (!await content.PrepareToCloseAsync()) closing.Cancel = true; }
                finally { deferral.Complete(); }
            };
            // With Control held, S saves, Z undoes, Shift+Z and Y redo; the key is consumed even
            // when the command cannot run.
            dialog.PreviewKeyDown += async (_, key) =>
            {
                if ((InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    & CoreVirtualKeyStates.Down) == 0) return;
                var shift = (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                    & CoreVirtualKeyStates.Down) != 0;
                IAsyncRelayCommand? command = key.Key switch
                {
                    Windows.System.VirtualKey.S => editor.SaveCommand,
                    Windows.System.VirtualKey.Z => shift ? editor.RedoCommand : editor.UndoCommand,
                    Windows.System.VirtualKey.Y => editor.RedoCommand,
                    _ => null
                };
                if (command is null) return;
                key.Handled = true;
                if (command.CanExecute(null)) await command.ExecuteAsync(null);
            };
            await DialogFit.ShowFittedAsync(dialog);
            if (!lifetime.IsCancellationRequested && ReferenceEquals(_editor, editor))
                await RefreshAsync();
        }
        finally { _chartDialogOpen = false; }
    }

    private void AttachLiveStory(SlidesEditorViewModel editor)
    {
        if (!SlidesStoryMode.IsEnabled) return;
        LiveSlideHost.Content = new Story.SlidesLiveEditorOptions(editor);
        LiveTimingHost.Content = new Story.SlidesLiveTimingPanel(editor);
    }

    private void DetachLiveStory()
    {
        LiveSlideHost.Content = null;
        LiveTimingHost.Content = null;
    }
    public RALVALIA.Slides.Rendering.SlideRenderer? Renderer { get; set; }
    public FrameworkElement? BuildsContent { get => BuildsHost.Content as FrameworkElement; set => BuildsHost.Content = value; }
    /// <summary>
    /// Only one preview opens at a time; only the lifetime that opened it clears the flag.
    /// </summary>
    private async void OnPreviewBuilds(object sender, RoutedEventArgs args)
    {
        if (_previewOpening || _editor is not { } editor
            || _viewLifetime is not { } lifetime || !IsLoaded || XamlRoot is not { } root) return;
        _previewOpening = true;
        try { await SlidesAnimationPreview.ShowAsync(editor, Renderer, root, lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { if (ReferenceEquals(_viewLifetime, lifetime)) _previewOpening = false; }
    }
}
