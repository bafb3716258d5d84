using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using RALVALIA.App.Settings.Voice;
using RALVALIA.Core.Readiness;
using RALVALIA.Core.Settings;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.Presentation;

namespace RALVALIA.App.Repair;

/// <summary>
/// Keeps the repair window current and opens it on request, or when the running state of
/// talk changes and the pending open requests call for it.
/// </summary>
internal sealed class RepairKitHost : IDisposable
{
    private readonly IServiceProvider _services;
    private readonly SettingsStore _settings;
    private readonly RepairKitModel _model;
    private MainViewModel? _main;
    private RepairKitWindow? _window;

    private bool _talkWasRunning;
    private readonly RepairKitOpenRequests _opens = new();

    public RepairKitHost(IServiceProvider services, SettingsStore settings, WindowsSetupReadiness readiness)
    {
        _services = services;
        _settings = settings;
        _model = new RepairKitModel(readiness, () => IsTalkRunning(Main));
    }

    private MainViewModel Main
    {
        get
        {
            // The main view model is resolved lazily, on first use, and subscribed to once; the
            // running state is taken at that moment so the first change is measured against it.
            if (_main is not null) return _main;
            _main = _services.GetRequiredService<MainViewModel>();
            _talkWasRunning = IsTalkRunning(_main);
            _main.PropertyChanged += OnMainChanged;
            return _main;
        }
    }

    /// <summary>
    /// True while a live session runs or the voice test is reading.
    /// </summary>
    internal static bool IsTalkRunning(MainViewModel main) => main.IsLive || (main.VoiceSetupReading?.Invoke() ?? false);

    /// <summary>Opens the window when the open request is granted.</summary>
    public void Open()
    {
        // The request sees whether talk runs now, so it can be held until talk stops instead of
        // opening over a running session.
        if (_opens.Request(IsTalkRunning(Main))) Show();
    }

    private void OnMainChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        var running = IsTalkRunning(Main);
        // Only a change in the running state counts; other property changes on the main view model
        // pass through.
        if (running == _talkWasRunning) return;
        _talkWasRunning = running;

        // Availability turns with the flag, not with another check.
        _model.RefreshAvailability();
        if (_opens.TalkChanged(running)) Show();
    }

    private void Show()
    {
        if (_window is null)
        {
            _window = new RepairKitWindow(_model, _settings);
            // Clearing the field on close lets the next Show build a fresh window instead of
            // activating a closed one.
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
    }

    public void Dispose()
    {
        // The handler exists only if Main was ever read, so a null check is enough.
        if (_main is not null) _main.PropertyChanged -= OnMainChanged;
        _window?.Close();
        _window = null;
    }
}
