/*
 * Initializes the prompt view model on load and ties the dialog's save and closing to it. A save
 * click waits on SaveAsync under a deferral and keeps the dialog open when there is no view model
 * or the save reports failure. Closing is refused while IsSaving is true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Prompts;

public sealed partial class PromptReviewDialog
{
    public PromptReviewDialog()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is SlidesPromptViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    // Keep the dialog open until saving completes.
    private async void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            args.Cancel = DataContext is not SlidesPromptViewModel viewModel
                || !await viewModel.SaveAsync();
        }
        finally
        {
            // Completing in finally releases the deferral even if SaveAsync throws, so the dialog
            // does not stay waiting.
            deferral.Complete();
        }
    }

    // The dialog cannot be dismissed while a save is in progress.
    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        if (DataContext is SlidesPromptViewModel viewModel && viewModel.IsSaving)
        {
            args.Cancel = true;
        }
    }
}
