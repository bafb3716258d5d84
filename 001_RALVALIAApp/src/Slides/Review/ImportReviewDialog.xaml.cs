using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Slides.Home;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using Windows.System;

namespace RALVALIA.App.Slides.Review;

/// <summary>
/// Teach-and-check of prepared material. The three stages read one sitting: a
/// candidate offers a page, matching follows the speaker as a resolution engine
/// rather than a player (always leading with what the check hears and what the
/// client actually receives), and confirming is one deliberate act.
/// The deck preview is subordinate to the decision: it tracks the
/// dialog as it shrinks and yields space freely, so the narration text, the match and
/// its action buttons are never displaced by it.
/// </summary>
public sealed partial class ImportReviewDialog : ContentDialog, ISlidesPreviewOwner
{
    /// <summary>
    /// Holds the view model whose initialization already ran, so reloading the dialog with the same
    /// DataContext does not start the review a second time.
    /// </summary>
    private ImportReviewViewModel? _initialized;
    private SlideRenderer? _renderer;
    /// <summary>
    /// Set once the XamlRoot.Changed handler is attached, so repeated Loaded events never stack
    /// extra handlers.
    /// </summary>
    private bool _followsWindow;

    // What the dialog always needs beyond the preview: the action row and the words
    // being reviewed. Headings and narration wrap onto a second line instead of
    // enlarging those, so no locale needs reserved air.
    private const double ReservedHeight = 320;

    // The gutter outside the action row at either end.
    private const double ReservedWidth = 96;

    /// <summary>The deck half's renderer, inherited from the editor that opened this dialog.</summary>
    public SlideRenderer? Renderer
    {
        get => _renderer;
        set
        {
            // The field is assigned before the host is notified, so the getter already returns the
            // new renderer while previews update.
            _renderer = value;
            SlidesPreviewHost.UpdateRenderers(this, value);
        }
    }

    public ImportReviewDialog() => InitializeComponent();

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        FitToWindow();

        // The handler lambda is never detached; the flag is the only thing that stops a duplicate
        // subscription.
        if (XamlRoot is { } root && !_followsWindow)
        {
            _followsWindow = true;
            root.Changed += (_, _) => FitToWindow();
        }

        // A missing view model, or one that was already initialized, leaves the dialog fitted but
        // starts nothing.
        if (DataContext is not ImportReviewViewModel viewModel || ReferenceEquals(_initialized, viewModel))
        {
            return;
        }

        _initialized = viewModel;
        await viewModel.InitializeAsync();
    }

    // Binding the page in Stage 1 enlarges the dialog, and ContentDialog centres within
    // the root's current bounds rather than following its own resizes, so it would hang
    // off the edge uncorrected.
    private void FitToWindow()
    {
        // An unmeasured root reports zero size; fitting against it would clamp everything to the
        // minimums, so sizing waits for a real size.
        if (XamlRoot is not { } root || root.Size.Height <= 0 || root.Size.Width <= 0)
        {
            return;
        }

        // Leaves room for the action row, then keeps the body between 120 and 600. Example: a
        // 700-high root gives 380; a 400-high root gives 120.
        var maxHeight = Math.Clamp(root.Size.Height - ReservedHeight, 120, 600);

        Body.MaxHeight = maxHeight;
        // The minimum never exceeds the maximum: with maxHeight 120 the minimum is 120, not 360.
        Body.MinHeight = Math.Min(360, maxHeight);
        // Example: a 1000-wide root gives 904, clamped to 784; a 400-wide root gives 304, raised
        // to 376.
        Layout.Width = Math.Clamp(root.Size.Width - ReservedWidth, 376, 784);
    }

    private async void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // Once the view model reports closed, the close goes through; until then every close
        // request is cancelled and sent to the view model.
        if (DataContext is not ImportReviewViewModel viewModel || viewModel.IsClosed)
        {
            return;
        }

        // Cancel is set before the first await because the closing args are read when the handler
        // yields, and a later assignment would arrive too late.
        args.Cancel = true;

        // While changes are being applied, the close is still blocked, but no dismissal is started
        // alongside the apply.
        if (!viewModel.IsApplying)
        {
            await viewModel.DismissAsync();
        }
    }

    // Row containers get their automation name applied as they are realised.
    private void OnRowContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        SlidesContainerBindings.Apply(args, "AutomationName", null, null);
    }

    /// <summary>
    /// Reads the live modifier state, because KeyRoutedEventArgs carries only the key that was
    /// pressed.
    /// </summary>
    private static bool Down(VirtualKey key) => (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    private async void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (DataContext is not ImportReviewViewModel viewModel)
        {
            return;
        }

        if (args.Key == VirtualKey.Escape)
        {
            args.Handled = true;
            await viewModel.DismissAsync();
        }
        else if (args.Key == VirtualKey.Enter && Down(VirtualKey.Control))
        {
            args.Handled = true;
            // In talk mode Ctrl+Enter runs matching; otherwise it confirms. Either command runs
            // only if CanExecute allows it.
            var command = viewModel.IsTalk ? viewModel.MatchTalkCommand : viewModel.ConfirmCommand;

            if (command.CanExecute(null))
            {
                await command.ExecuteAsync(null);
            }
        }
        else if (Down(VirtualKey.Control) && (args.Key == VirtualKey.Z || args.Key == VirtualKey.Y) && viewModel.IsMatched)
        {
            args.Handled = true;
            // Ctrl+Y and Ctrl+Shift+Z both redo; plain Ctrl+Z undoes.
            var command = args.Key == VirtualKey.Y || Down(VirtualKey.Shift) ? viewModel.RedoCommand : viewModel.UndoCommand;

            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }
    }
}
