using Microsoft.UI.Xaml.Controls;

namespace RALVALIA.App.Platform;

/// <summary>
/// Shows a dialog no larger than the window it is shown in.
/// </summary>
internal static class DialogFit
{
    /// <summary>Room left between the dialog and the window's edges, in view pixels.</summary>
    private const double Margin = 24;

    public static async Task<ContentDialogResult> ShowFittedAsync(ContentDialog dialog)
    {
        if (dialog.XamlRoot is { } root)
        {
            dialog.Resources["ContentDialogMaxWidth"] = Math.Max(0, root.Size.Width - 2 * Margin);
            dialog.Resources["ContentDialogMaxHeight"] = Math.Max(0, root.Size.Height - 2 * Margin);
        }
        return await dialog.ShowAsync();
    }
}
