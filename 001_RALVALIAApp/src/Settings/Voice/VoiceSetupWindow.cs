using Microsoft.UI.Xaml;
using RALVALIA.App.Platform;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Voice;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice;

/// <summary>
/// The guided voice test in its own window. It closes itself when the flow finishes.
/// </summary>
public sealed class VoiceSetupWindow : Window
{
    private readonly GuidedVoiceFlow _flow;

    /// <summary>
    /// The flow is not owned by the window, but closing the window closes the flow, so the flow
    /// outlives no view of it.
    /// </summary>
    public VoiceSetupWindow(GuidedVoiceFlow flow, GuidedVoiceReadViewModel viewModel, SettingsStore settings)
    {
        _flow = flow;
        Title = GuidedVoiceReadViewModel.WindowTitle;
        WindowIcon.Apply(this);

        Content = new VoiceSetupView(viewModel) { RequestedTheme = Themes.ElementThemeOf(settings.Current.Theme) };
        Backdrops.Apply(this);
        NativeWindow.SetHiddenFromCapture(this, settings.Current.HideFromScreenSharing);

        var scale = NativeWindow.Scale(this);
        // Sizes are in effective pixels times the display scale; at scale 1.5 the window is 840 by
        // 720.
        AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(560 * scale), (int)(480 * scale)));

        _flow.Finished += OnFinished;
        // Whichever way this view closes, the flow is closed with it.
        Closed += OnClosed;
    }

    /// <summary>Closes the window once the flow has finished.</summary>
    private void OnFinished() => Close();

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Unsubscribing before closing the flow keeps a finish raised during the close from
        // closing this window a second time.
        _flow.Finished -= OnFinished;
        _flow.Close();
    }
}
