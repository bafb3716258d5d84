/*
 * Implements the presentation layer's prompter, slide, settings, confirmation and lock interfaces
 * on WinUI windows. It holds the current reading strip and settings window, creating each from the
 * service container on demand and clearing its reference when that window closes. Strip state is
 * read live while a strip exists and from saved fields afterwards, and the strip's placement and
 * visibility changes are forwarded as events. Dialogs attach to the relevant window and fall back
 * to Main, which must be set before any strip or dialog opens.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using RALVALIA.App.Platform;
using RALVALIA.App.Prompter;
using RALVALIA.App.Settings;
using RALVALIA.App.Slides.Host;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using Windows.Graphics;

namespace RALVALIA.App;

/// <summary>The app's windows in WinUI, behind the presentation layer's seams.</summary>
internal sealed class WindowHub(IServiceProvider services, SettingsStore settings) : IPrompterPresenter, ISlidePrompter,
    ISettingsNavigator, IConfirmation, IProWorkLockPresenter
{
    public MainWindow? Main { get; set; }
    /// <summary>
    /// Set while a lock sheet is showing, so further ShowLocked calls return without opening a
    /// second sheet; it is cleared in the finally of ShowLockedAsync.
    /// </summary>
    private bool _lockSheetOpen;

    /// <summary>Whether the reading strip is currently minimized.</summary>
    internal bool IsPrompterMinimized => _prompter?.IsMinimized ?? false;
    internal event Action? PrompterVisibilityChanged;
    internal event Action? PrompterPlacementChanged;
    /// <summary>
    /// Gives bounds only for a strip that is open, not minimized, visible and not full screen. For
    /// example, a strip at (100, 200) sized 800 by 120 gives RectInt32(100, 200, 800, 120), while a
    /// minimized or full-screen strip gives null.
    /// </summary>
    internal RectInt32? VisibleStripBounds => _prompter is { IsMinimized: false, AppWindow.IsVisible: true } prompter
        && prompter.AppWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen
            ? new RectInt32(prompter.AppWindow.Position.X, prompter.AppWindow.Position.Y,
                prompter.AppWindow.Size.Width, prompter.AppWindow.Size.Height)
            : null;

    private void StripChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Raises PrompterPlacementChanged only for moves, resizes, visibility changes or presenter
        // changes, so other AppWindow changes do not notify listeners.
        if (args.DidPositionChange || args.DidSizeChange || args.DidVisibilityChange || args.DidPresenterChange)
            PrompterPlacementChanged?.Invoke();
    }

    public Microsoft.UI.Xaml.XamlRoot? SettingsXamlRoot => _settingsWindow?.Content.XamlRoot;

    /// <summary>
    /// While a strip is open its live count is read. After it closes, the count saved in its Closed
    /// handler is returned until the next Open resets it to 0, so a strip closed after 3 skips
    /// reports 3.
    /// </summary>
    public int FollowedSkips => _prompter?.FollowedSkips ?? _followedSkips;
    public void Open(ReadingSession session, Action closed) => Open(session, closed, forSlides: false);

    private void Open(ReadingSession session, Action closed, bool forSlides)
    {
        _followedSkips = 0;
        // The strip opens on the screen of the window it is opened from.
        var screen = DisplayArea.GetFromWindowId((forSlides
            ? services.GetService<SlidesWorkspace>()?.HostWindow ?? Main!
            : Main!).AppWindow.Id, DisplayAreaFallback.Nearest);
        var prompter = new PrompterWindow(session, settings, screen,
            services.GetRequiredService<TalkClock>(),
            services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PrompterWindow>>(),
            services.GetRequiredService<PaceController>(),
            services.GetRequiredService<IPaceEtaSource>(),
            forSlides);
        prompter.AppWindow.Changed += StripChanged;
        // Minimizing or restoring raises both events, since a minimized strip has no visible
        // bounds.
        prompter.MinimizedChanged += () =>
        {
            PrompterVisibilityChanged?.Invoke();
            PrompterPlacementChanged?.Invoke();
        };
        // On close, the final skip count is kept, the placement handler is detached and the field
        // is cleared before listeners and the caller's callback run, so they see no open strip.
        prompter.Closed += (_, _) =>
        {
            _followedSkips = prompter.FollowedSkips;
            prompter.AppWindow.Changed -= StripChanged;
            _prompter = null;
            PrompterPlacementChanged?.Invoke();
            closed();
        };
        // The field is set before Activate and the final event, so listeners already see the new
        // strip through VisibleStripBounds.
        _prompter = prompter;
        prompter.Activate();
        PrompterPlacementChanged?.Invoke();
    }
    private PrompterWindow? _prompter;
    private SettingsWindow? _settingsWindow;
    private int _followedSkips;

    bool ISlidePrompter.TryOpen(ReadingSession session, Action closed)
    {
        // Opens nothing and returns false when a strip already exists or Main is unset.
        if (!((ISlidePrompter)this).CanOpen) return false;
        Open(session, closed, forSlides: true);
        // Open activates the strip synchronously, so a strip that is still minimized or hidden at
        // this point is thrown as a failure rather than reported as false.
        if (_prompter is not { IsMinimized: false, AppWindow.IsVisible: true })
            throw new InvalidOperationException("The reading strip did not become visible.");
        return true;
    }
    bool ISlidePrompter.CanOpen => _prompter is null && Main is not null;
    void ISlidePrompter.Close() => Close();

    public void BringForward()
    {
        _prompter?.Restore();
        _prompter?.Activate();
    }
    public void Close() => _prompter?.CloseNow();
    public Task<bool> CountdownAsync(int seconds) => _prompter?.CountdownAsync(seconds) ?? Task.FromResult(false);
    public bool RequestStop() => _prompter?.RequestStop() ?? false;
    public void ShowStopHint(string line) => _prompter?.ShowStopHint(line);

    public void Open(SettingsSection? section)
    {
        // Only one settings window exists at a time. Its Closed handler clears the field so the
        // next call resolves a new one from the container, and an existing window is just shown at
        // the requested section.
        if (_settingsWindow is null)
        {
            _settingsWindow = services.GetRequiredService<SettingsWindow>();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show(section);
    }

    public async Task<bool> ConfirmDeactivateAsync()
    {
        // The dialog attaches to the settings window when it is open, otherwise to Main. The Close
        // button is the default, so pressing Enter cancels.
        var root = _settingsWindow?.Content.XamlRoot ?? Main!.Content.XamlRoot;
        var result = await DialogFit.ShowFittedAsync(new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = root,
            Title = "Deactivate RALVALIA on this PC?",
            Content = "Voice following stops here, and the license is free to use on another computer.",
            PrimaryButtonText = "Deactivate", CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
        });
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }

    public async Task<bool> ConfirmResetAsync()
    {
        var root = _settingsWindow?.Content.XamlRoot ?? Main!.Content.XamlRoot;
        var result = await DialogFit.ShowFittedAsync(new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = root,
            Title = "Reset the license on this PC?",
            Content = "You'll enter your key again. That needs an internet connection.",
            PrimaryButtonText = "Reset", CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
        });
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }

    /// <summary>The choice sheet on the main window, shown once the 7-day trial is over. The main
    /// window comes forward first.</summary>
    public async Task<FreeTimeChoice> ShowFreeTimeUsedAsync()
    {
        var main = Main!;
        // Main is activated first so the sheet appears on a window that is in front.
        main.Activate();
        var result = await DialogFit.ShowFittedAsync(new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = main.Content.XamlRoot,
            Title = "Your 7-day trial has ended.",
            TitleTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Application.Current.Resources["RalvaliaLicenseDialogTitleTemplate"],
            Content = (services.GetService<IProWorkGate>()?.IsLocked ?? false)
                ? "Writing, editing, importing and presenting need RALVALIA Pro. You can still open and export your scripts and slides. Enter your license key or buy RALVALIA."
                : "Enter your license key or buy RALVALIA.",
            PrimaryButtonText = "Enter License Key",
            SecondaryButtonText = "Buy RALVALIA",
            CloseButtonText = "Not Now",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
        });
        // Primary leads to key entry. Secondary opens the pricing page in the default handler
        // before returning. Not Now or a dismissal maps to Cancel.
        switch (result)
        {
            case Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary:
                return FreeTimeChoice.EnterKey;
            case Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary:
                await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.prompter-vendor.example/pricing"));
                return FreeTimeChoice.SeePricing;
            default:
                return FreeTimeChoice.Cancel;
        }
    }

    /// <summary>
    /// The sheet is shown without awaiting; ShowLockedAsync absorbs its own COM and
    /// invalid-operation failures.
    /// </summary>
    public void ShowLocked(ProWorkDoor door, ProWorkPlace place, string title, string message) => _ = ShowLockedAsync(place, title, message);

    private async Task ShowLockedAsync(ProWorkPlace place, string title, string message)
    {
        if (_lockSheetOpen) return;
        // Work in the editor gets the sheet on the slide host window; the main window is the fallback.
        var window = place == ProWorkPlace.Slides
            ? services.GetService<SlidesWorkspace>()?.HostWindow
            : null;
        window ??= Main;
        // With no window or no loaded content to host the sheet, the request is dropped without
        // setting the flag.
        var root = window?.Content?.XamlRoot;
        if (root is null) return;
        _lockSheetOpen = true;
        try
        {
            window!.Activate();
            var result = await DialogFit.ShowFittedAsync(new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = root,
                // The sheet takes the theme of the window it opens on.
                RequestedTheme = (root.Content as Microsoft.UI.Xaml.FrameworkElement)?.RequestedTheme
                    ?? Microsoft.UI.Xaml.ElementTheme.Default,
                Title = title,
                TitleTemplate = (Microsoft.UI.Xaml.DataTemplate)Microsoft.UI.Xaml.Application.Current.Resources["RalvaliaLicenseDialogTitleTemplate"],
                Content = message,
                PrimaryButtonText = "Enter License Key",
                SecondaryButtonText = "Buy RALVALIA",
                CloseButtonText = "Not Now",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            });
            // Enter License Key opens settings at the License section through
            // Open(SettingsSection?), Buy opens the pricing page, and Not Now does nothing.
            switch (result)
            {
                case Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary:
                    Open(SettingsSection.License);
                    break;
                case Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary:
                    await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.prompter-vendor.example/pricing"));
                    break;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
        finally { _lockSheetOpen = false; }
    }

    /// <summary>
    /// Closes the strip and the settings window, each only if one is open.
    /// </summary>
    public void CloseAll()
    {
        _prompter?.CloseNow();
        _settingsWindow?.Close();
    }
}
