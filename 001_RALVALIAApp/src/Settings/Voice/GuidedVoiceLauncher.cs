using System;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Voice;
using RALVALIA.Presentation;
using RALVALIA.Presentation.Voice;

namespace RALVALIA.App.Settings.Voice;

// The one place the guided flow is opened. Opening it mints a flow, wires
// its terminal state, opens the flow, and shows its window.
public sealed class GuidedVoiceLauncher : IGuidedVoiceLauncher
{
    public GuidedVoiceLauncher(
        Func<GuidedVoiceFlow> createFlow, VoiceHub hub, SettingsStore settings,
        ISettingsNavigator navigator)
    {
        _createFlow = createFlow;
        _hub = hub;
        _settings = settings;
        _navigator = navigator;
    }

    private readonly Func<GuidedVoiceFlow> _createFlow;
    private readonly VoiceHub _hub;
    private readonly SettingsStore _settings;
    private readonly ISettingsNavigator _navigator;

    private VoiceSetupWindow? _window;

    // Presence, not visibility: a window that exists counts as open.
    public bool IsOpen => _window is not null;

    // Does nothing when there is no window to answer for.
    public void BringToFront() => _window?.Activate();
    public void Open()
    {
        // One surface, never two reading the same microphone - a second
        // Open raises the first.
        if (_window is not null)
        {
            _window.Activate();
            return;
        }

        var flow = _createFlow();

        // Wire before Open, so the flow's outcome reports reach it from the start.
        _hub.GuidedOutcomeReported += flow.NoteOutcome;

        // The callback reopens settings at the Voice section, so the reading flow can route the
        // user back to these settings.
        var viewModel = new GuidedVoiceReadViewModel(flow, () => _navigator.Open(SettingsSection.Voice));
        var window = new VoiceSetupWindow(flow, viewModel, _settings);

        // Every terminal path ends in this one event: unwire, dispose and
        // forget the window.
        window.Closed += (_, _) =>
        {
            // Unwiring runs before disposal, so no outcome report reaches a disposed flow.
            _hub.GuidedOutcomeReported -= flow.NoteOutcome;
            viewModel.Dispose();
            flow.Dispose();
            // Clearing the field is what lets the next Open build a fresh flow and window.
            _window = null;
        };

        // The window is stored before flow.Open, so a re-entrant Open during startup raises this
        // window rather than minting a second flow.
        _window = window;
        flow.Open();
        window.Activate();
    }
}
