/*
 * Shows the voice settings dialogs, each attached to whatever XamlRoot the injected function
 * returns at call time. Every method builds a fresh ContentDialog and shows it through DialogFit.
 * Both confirm methods return true only when the primary button is chosen; the notice simply
 * awaits closing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Platform;
using RALVALIA.Core.Voice;

namespace RALVALIA.App.Settings.Voice;

public sealed class VoiceDialogs(Func<XamlRoot?> root) : IVoiceDialogs
{
    public async Task<bool> ConfirmForgetAsync()
    {
        var owner = root();
        // With no root the dialog cannot be shown, so this is treated as a refusal and returns
        // false.
        if (owner is null) { return false; }

        var dialog = new ContentDialog
        {
            XamlRoot = owner,
            Title = "Forget My Voice?",
            Content = "Only My Voice is removed from this PC. Learned words and your scripts stay.",
            PrimaryButtonText = "Forget My Voice",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Primary;
    }

    public async Task<bool> ConfirmReplaceAsync()
    {
        var owner = root();
        if (owner is null) { return false; }

        var dialog = new ContentDialog
        {
            XamlRoot = owner,
            Title = "Replace My Voice?",
            Content = "Read a short sample, about 30 seconds. "
                + "RALVALIA keeps your current voice until the new one is saved, so stopping early "
                + "changes nothing. One voice is kept for each user account on this PC.",
            PrimaryButtonText = "Replace",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        return await DialogFit.ShowFittedAsync(dialog) == ContentDialogResult.Primary;
    }

    public async Task InformBusyAsync()
    {
        var owner = root();
        // Without a root the notice is skipped without any result.
        if (owner is null) { return; }

        var dialog = new ContentDialog
        {
            XamlRoot = owner,
            Title = "You can set up your voice when your talk ends.",
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        await DialogFit.ShowFittedAsync(dialog);
    }
}
