/*
 * Mirrors a LicenseViewModel's Result notice into an InfoBar, adding a support or download link
 * when the notice's action calls for one. The constructor refreshes free time, builds the XAML,
 * subscribes to the view model's change and focus events, and drops them on Unloaded. Closing the
 * bar clears Result in the view model. Checkout and Enter-to-activate go through the view model.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Presentation;

namespace RALVALIA.App.Settings;

public sealed partial class LicensePage : UserControl
{
    public string CheckoutPlansLine { get; } =
        "Monthly and yearly plans are available on product.example. Checkout opens in your browser.";

    public string UpdateNotice { get; } =
        "A newer version of RALVALIA is needed. Check for updates to continue.";

    public string UpdateAction { get; } = "Download the Latest RALVALIA";

    public Uri DownloadUri { get; } = new("https://www.product.example/download");

    public LicensePage(LicenseViewModel viewModel)
    {
        ViewModel = viewModel;
        // Runs before InitializeComponent, so the view model is refreshed before the XAML is
        // built.
        ViewModel.RefreshFreeTime();

        InitializeComponent();

        ViewModel.PropertyChanged += OnViewModelChanged;
        ViewModel.KeyFocusRequested += FocusKeyField;

        // Unsubscribing keeps the view model's events from calling into this page after it leaves
        // the tree.
        Unloaded += (_, _) =>
        {
            ViewModel.PropertyChanged -= OnViewModelChanged;
            ViewModel.KeyFocusRequested -= FocusKeyField;
        };

        // Shows a notice that was already set, since no change event will arrive for it.
        ShowResult();
    }

    public LicenseViewModel ViewModel { get; }

    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LicenseViewModel.Result))
        {
            ShowResult();
        }
    }

    private void ShowResult()
    {
        var notice = ViewModel.Result;

        // A null notice only closes the bar; the message, severity and button are left as they
        // were.
        if (notice is null)
        {
            Result.IsOpen = false;
            return;
        }

        Result.Message = notice.Message;
        Result.Severity = Themes.SeverityOf(notice.Kind);

        // A notice with UpdateRalvalia gets a link to DownloadUri; any other action except
        // ContactSupport gets no button.
        Result.ActionButton = notice.Action switch
        {
            NoticeAction.ContactSupport => new HyperlinkButton
            {
                Content = "That computer isn't available? Contact Support",
                NavigateUri = new(LicenseViewModel.SupportUrl),
            },

            NoticeAction.UpdateRalvalia => new HyperlinkButton
            {
                Content = UpdateAction,
                NavigateUri = DownloadUri,
            },

            _ => null,
        };

        Result.IsOpen = true;
    }

    private void OnResultClosed(InfoBar sender, object args)
    {
        ViewModel.Result = null;
    }

    private async void OnSeePlansClick(object sender, RoutedEventArgs e)
    {
        await ViewModel.OpenCheckoutAsync(OpenBrowserAsync);
    }

    private static async Task<bool> OpenBrowserAsync(Uri uri)
    {
        try
        {
            return await global::Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch (Exception error) when (
            error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // These two launch failures return false, like a launch the system declines; other
            // exceptions still propagate.
            return false;
        }
    }

    private void FocusKeyField()
    {
        RALVALIA.App.Platform.UiDispatch.Post(DispatcherQueue, () =>
        {
            // The checks run when the posted work executes, because the page, key box or key entry
            // may have changed since the request.
            if (!IsLoaded || !KeyBox.IsEnabled || !ViewModel.ShowKeyEntry)
            {
                return;
            }

            KeyBox.Focus(FocusState.Programmatic);
            // Selecting all lets typing replace any existing key.
            KeyBox.SelectAll();
        });
    }

    // Enter in the key box is Activate's default action.
    private void OnKeyBoxKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Enter
            || !ViewModel.ActivateCommand.CanExecute(null))
        {
            return;
        }

        // Marked handled so the Enter press is not processed further.
        e.Handled = true;
        ViewModel.ActivateCommand.Execute(null);
    }
}
