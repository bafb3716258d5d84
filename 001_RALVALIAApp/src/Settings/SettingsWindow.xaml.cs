/*
 * Hosts a navigation view whose selection swaps in a freshly built page for each settings section,
 * resolving each page's view models from the service provider. The constructor sizes the window by
 * the display scale, subscribes to settings changes and applies the current settings once. Every
 * selection change runs through OnSectionChanged, which persists the chosen section unless
 * SelectPage has raised the _showing flag around a programmatic selection. Closing unsubscribes
 * from the store and ends any key recording, and deactivation also ends it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using RALVALIA.App.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.App.Updates;
using RALVALIA.Presentation.Voice;
using RALVALIA.Core.Settings;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Share.Camera;
using RALVALIA.Core.Slides.Smart;

namespace RALVALIA.App.Settings;

/// <summary>The settings window: a NavigationView hub with one
/// content page per section. Opens at the
/// section last used (<see cref="AppSettings.SettingsPage"/>) or
/// on a specific one (<see cref="Show"/>); applies the theme and
/// the screen-share visibility live as settings change.</summary>
public sealed partial class SettingsWindow : Window
{
    private readonly SettingsStore _settings;
    private readonly IServiceProvider _services;
    /// <summary>
    /// True only while SelectPage assigns the selection, which tells OnSectionChanged not to
    /// persist it.
    /// </summary>
    private bool _showing;

    public SettingsWindow(SettingsStore settings, IServiceProvider services)
    {
        InitializeComponent();
        WindowIcon.Apply(this);
        _settings = settings;
        _services = services;

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        Backdrops.Apply(this);

        // Sizes are unscaled units multiplied by the window's scale. For example, at scale 1.5 the
        // window opens at 1350 by 1020 pixels with a minimum of 1140 by 840.
        var scale = NativeWindow.Scale(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(
            (int)(900 * scale), (int)(680 * scale)));
        // The minimum size is set only when the presenter is overlapped and is skipped for any
        // other presenter.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)(760 * scale);
            presenter.PreferredMinimumHeight = (int)(560 * scale);
        }

        // The store keeps a reference to Apply through this subscription, so the Closed handler
        // removes it.
        _settings.Changed += Apply;
        Activated += OnActivated;
        Closed += (_, _) =>
        {
            _settings.Changed -= Apply;
            EndKeyRecording();
        };
        // Applies the current settings right away, so the theme and capture visibility are correct
        // before any change arrives.
        Apply(_settings.Current);
    }

    /// <summary>Shows the window (re-activating if it is open),
    /// optionally on a specific section.</summary>
    public void Show(SettingsSection? section)
    {
        if (section is null && Nav.SelectedItem is not null)
        {
            // Open and already browsing: just come forward.
            Activate();
            return;
        }
        // A null section gives a null tag, which is passed to Opening together with the stored
        // last section.
        var tag = section is { } s ? SettingsPages.TagOf(s) : null;
        SelectPage(SettingsPages.Opening(tag, _settings.Current.SettingsPage));
        Activate();
    }

    private void Apply(AppSettings settings)
    {
        // Live screen-share visibility (toggle and restore).
        NativeWindow.SetHiddenFromCapture(this, settings.HideFromScreenSharing);
        Root.RequestedTheme = Themes.ElementThemeOf(settings.Theme);
        AppWindow.TitleBar.PreferredTheme = Themes.TitleBarThemeOf(settings.Theme);
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            EndKeyRecording();
        }
    }

    /// <summary>
    /// Only the keys page records keys, so on any other page the cast yields null and nothing
    /// happens.
    /// </summary>
    private void EndKeyRecording() =>
        (Page.Content as KeysPage)?.EndRecording();

    private void SelectPage(string tag)
    {
        // First throws if no menu item carries the tag, so every tag passed in must match a
        // NavigationViewItem in the menu.
        var item = Nav.MenuItems.OfType<NavigationViewItem>()
            .First(candidate => candidate.Tag as string == tag);
        // If the item is already selected, the method returns and the current page and its state
        // are left as they are.
        if (ReferenceEquals(Nav.SelectedItem, item))
        {
            return;
        }
        // The guard keeps a programmatic selection from rewriting
        // the persisted section back to whatever was last open.
        _showing = true;
        // The finally clears the flag even if the assignment throws, so later user selections are
        // still persisted.
        try
        {
            Nav.SelectedItem = item;
        }
        finally
        {
            _showing = false;
        }
    }

    private void OnSectionChanged(
        NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // Selections that are not tagged menu items, including a null selection, leave the page
        // and title unchanged.
        if (args.SelectedItem is not NavigationViewItem item ||
            item.Tag is not string tag)
        {
            return;
        }
        // Each selection builds a new page instance, so a page's state is not kept when switching
        // sections.
        Page.Content = CreatePage(tag);
        TitleText.Text = "Settings — " + tag;
        if (!_showing)
        {
            // The section is stored through a copied record, so Show can open here again next
            // time.
            _settings.Update(settings => settings with { SettingsPage = tag });
        }
    }

    /// <summary>
    /// Any unmatched tag falls back to GeneralPage. Required services throw if they are not
    /// registered. The keys page and the Privacy page's slides services use GetService, which gives
    /// null when they are absent. The slides services are also null whenever SlidesMode is off.
    /// </summary>
    private UIElement CreatePage(string tag) => tag switch
    {
        SettingsPages.Prompter =>
            new PrompterPage(_services.GetRequiredService<PrompterSettingsViewModel>()),
        SettingsPages.Voice =>
            new VoicePage(
                _services.GetRequiredService<MicrophoneViewModel>(),
                _services.GetRequiredService<VoiceSettingsViewModel>(),
                _services.GetRequiredService<SettingsStore>(),
                _services.GetRequiredService<MainViewModel>(),
                this),
        SettingsPages.Keys => new KeysPage(_services.GetService<IShortcutHost>()),
        SettingsPages.Privacy => new PrivacyPage(
            SlidesMode.IsEnabled ? _services.GetService<SmartSlidesPreferences>() : null,
            _services.GetRequiredService<SettingsStore>(),
            _services.GetRequiredService<MainViewModel>(),
            System.IO.Path.Combine(App.DataFolder, "logs"),
            SlidesMode.IsEnabled ? _services.GetService<RalvaliaCameraViewModel>() : null),
        SettingsPages.License =>
            new LicensePage(_services.GetRequiredService<LicenseViewModel>()),
        SettingsPages.Accessibility => new AccessibilityPage(new AccessibilityViewModel(_settings)),
        _ => new GeneralPage(
            _services.GetRequiredService<GeneralViewModel>(),
            _services.GetRequiredService<DirectUpdater>()),
    };
}
