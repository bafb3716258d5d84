/*
 * Code-behind for the talk composer view, which passes its Renderer property to the slides preview
 * and mirrors the smart-slides setting in WriterPicker, where index 1 means IsSmart and index 0
 * means not. On load it moves its PropertyChanged subscription to the view model's
 * SmartPreferences, syncs the picker, then awaits the view model's InitializeAsync, and unload
 * drops that subscription. A user pick runs the revoke or consent flow, after which the picker is
 * reset from IsSmart. _changingWriter keeps those programmatic index writes from re-entering the
 * selection handler.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.App;
using RALVALIA.App.Slides.Home;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Presentation.Slides;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Slides.Rendering;
using System;
using System.ComponentModel;

namespace RALVALIA.App.Slides.Composer;

public sealed partial class TalkComposerPage : UserControl, ISlidesPreviewOwner
{
    public static readonly DependencyProperty RendererProperty =
        DependencyProperty.Register(nameof(Renderer), typeof(SlideRenderer), typeof(TalkComposerPage),
            new PropertyMetadata(null, OnRendererChanged));

    private bool _changingWriter;
    private SmartSlidesPreferences? _preferences;

    public TalkComposerPage()
    {
        InitializeComponent();
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
    }

    public SlideRenderer? Renderer { get => (SlideRenderer?)GetValue(RendererProperty); set => SetValue(RendererProperty, value); }

    /// <summary>
    /// A new value that isn't a SlideRenderer reaches the host as null.
    /// </summary>
    private static void OnRendererChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => SlidesPreviewHost.UpdateRenderers(sender, args.NewValue as SlideRenderer);

    private async void OnViewLoaded(object sender, RoutedEventArgs args)
    {
        if (DataContext is not TalkComposerViewModel viewModel)
        {
            return;
        }
        // Detaching from the earlier preferences first keeps a repeated Loaded from leaving two
        // handlers attached.
        if (_preferences is not null)
        {
            _preferences.PropertyChanged -= OnPreferencesChanged;
        }
        _preferences = viewModel.SmartPreferences;
        if (_preferences is not null)
        {
            _preferences.PropertyChanged += OnPreferencesChanged;
        }
        RefreshWriterChoice();
        await viewModel.InitializeAsync();
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs args)
    {
        if (_preferences is not null)
        {
            _preferences.PropertyChanged -= OnPreferencesChanged;
        }
        _preferences = null;
    }

    private void OnPreferencesChanged(object? sender, PropertyChangedEventArgs args) => RefreshWriterChoice();

    private void RefreshWriterChoice()
    {
        _changingWriter = true;
        WriterPicker.SelectedIndex = _preferences?.IsSmart is true ? 1 : 0;
        _changingWriter = false;
    }

    private async void OnWriterChanged(object sender, SelectionChangedEventArgs args)
    {
        // This uses the view model's current SmartPreferences rather than the cached field, and
        // does nothing when that is null.
        if (_changingWriter || DataContext is not TalkComposerViewModel { SmartPreferences: { } preferences })
        {
            return;
        }
        _changingWriter = true;
        try
        {
            if (WriterPicker.SelectedIndex == 0)
            {
                preferences.RevokeConsent();
            }
            else
            {
                // When the preference is already smart this yields false without showing the
                // dialog. Consent is granted only on a yes, and only if the page still has a
                // XamlRoot after the await.
                var granted = !preferences.IsSmart && await SmartSlidesConsentDialog.AskAsync(XamlRoot);
                if (granted && XamlRoot is not null)
                {
                    preferences.GrantConsent();
                }
            }
            // The picker is reset from IsSmart, so a declined dialog moves it back to index 0.
            WriterPicker.SelectedIndex = preferences.IsSmart ? 1 : 0;
        }
        finally
        {
            // Clearing the flag in finally means an exception from the dialog can't leave the
            // picker ignoring every later change.
            _changingWriter = false;
        }
    }

    private void OnLookContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        => SlidesContainerBindings.Apply(args, "ComposerName", null, null);
}
