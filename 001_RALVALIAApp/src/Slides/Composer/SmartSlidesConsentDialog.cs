/*
 * Asks the user, through a modal content dialog, whether each paragraph may be sent to an online
 * service to write a slide, and returns true only when the primary button is chosen. The dialog
 * body stacks a short question, a link-style button and a longer privacy paragraph that starts
 * hidden and is shown or hidden by that button. The dialog copies the theme of the element it is
 * shown over. A null root, the close button or a failure while showing all give false.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using System.Runtime.InteropServices;

namespace RALVALIA.App.Slides.Composer;

internal static class SmartSlidesConsentDialog
{
    public static async Task<bool> AskAsync(XamlRoot root)
    {
        // Without a XamlRoot the dialog cannot be placed, so a missing root counts as a refusal.
        if (root is null) return false;
        var content = new StackPanel { Spacing = 16, MaxWidth = 480 };
        content.Children.Add(new TextBlock
        {
            Text = "Send each paragraph to write a slide online? Quick slides are also available on this PC.",
            TextWrapping = TextWrapping.Wrap,
        });
        var privacy = new HyperlinkButton { Content = "Privacy details", Padding = new(0), HorizontalAlignment = HorizontalAlignment.Left };
        var detail = new TextBlock
        {
            Text = "RALVALIA sends the paragraph for each slide to Anthropic's Claude API. Anthropic uses global infrastructure. Anthropic normally deletes API inputs and outputs within 30 days, with exceptions for legal or policy enforcement. RALVALIA does not store this text or send your audio. You can turn Smart slides off in Settings.",
            Style = (Style)Application.Current.Resources["SettingsHelpStyle"],
            Visibility = Visibility.Collapsed,
        };
        // The item status reports the expand state to assistive tools and starts as Collapsed to
        // match the hidden detail text.
        AutomationProperties.SetItemStatus(privacy, "Collapsed");
        privacy.Click += (_, _) =>
        {
            // Each click flips the detail visibility and updates the status string in step, so the
            // two never disagree.
            bool show = detail.Visibility != Visibility.Visible;
            detail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetItemStatus(privacy, show ? "Expanded" : "Collapsed");
        };
        content.Children.Add(privacy);
        content.Children.Add(detail);
        // Close is the default button, so pressing Enter without choosing leaves the feature off.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = HostTheme(root),
            Title = "Turn on Smart slides?",
            Content = content,
            PrimaryButtonText = "Turn on",
            CloseButtonText = "Not now",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "SmartSlidesConsentDialog");
        // Only the primary result counts as consent; InvalidOperationException or COMException
        // raised while showing is turned into a refusal instead of reaching the caller.
        try { return await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Primary; }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the focused element's theme first and falls back to the root content's theme. It
    /// returns Default when neither is a FrameworkElement.
    /// </summary>
    private static ElementTheme HostTheme(XamlRoot root) =>
        (FocusManager.GetFocusedElement(root) as FrameworkElement ?? root.Content as FrameworkElement)
            is { } element ? element.ActualTheme : ElementTheme.Default;
}
