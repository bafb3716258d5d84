/*
 * Shows the live input level of the microphone chosen in the settings as five bars and a line of
 * words. Window, settings and view-model events, along with a dispatcher timer, all lead into
 * Tick. Tick decides whether the row may listen: if it may not, it closes any capture and shows a
 * note; if it may, it opens a WASAPI capture when none is open and reads the signal meter that the
 * capture's blocks feed. Render turns that reading into a bar count and a word, and Paint colours
 * the bars. Detach runs when the window closes, drops every outside subscription and marks the row
 * disposed, so later ticks do nothing.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Engine;
using RALVALIA.Infrastructure.Audio;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Foundation;

namespace RALVALIA.App.Settings.Voice;

/// <summary>
/// A live input-level row for the Voice settings: five bars and one line of
/// words, fed from the microphone chosen in the settings.
/// </summary>
/// <remarks>
/// The microphone is opened only while the row is loaded, the window is shown
/// and active, and no talk is open. A timer drives the readout while the row is
/// loaded and stops when it is unloaded.
/// </remarks>
internal sealed class LevelMeterRow : UserControl
{
    /// <summary>
    /// Shown instead of a level while TalkOpen is true and the row is on screen in a window that is
    /// still open.
    /// </summary>
    private const string TalkNote = "Available when you stop reading.";

    private readonly SettingsWindow _owner;
    private readonly SettingsStore _settings;
    private readonly RALVALIA.Presentation.MainViewModel _main;
    private readonly TextBlock _help;
    private readonly ProgressRing _checking;
    private readonly Border[] _bars = new Border[5];
    private readonly DispatcherQueueTimer _timer;
    // Assigned once and stored so detaching removes exactly this instance.
    private readonly AudioBlockHandler _ingest;

    private WasapiAudioSource? _capture;
    /// <summary>
    /// Stopwatch timestamp taken when the capture starts; 0 means no capture is open, and Tick then
    /// passes 0 elapsed seconds to LineOf.
    /// </summary>
    private long _opened;
    /// <summary>
    /// Device id of the open capture, compared in OnSettingsChanged and reset to null by
    /// CloseCapture.
    /// </summary>
    private string? _route;
    private string? _note;
    private SettingsLevelMeter.Line? _line;
    /// <summary>
    /// OpenCapture replaces this on each open, so a new capture never inherits levels from an
    /// earlier device.
    /// </summary>
    private SettingsLevelSignalMeter _meter = new();
    /// <summary>
    /// Last bar count painted, kept so the theme-change handler can repaint the same count.
    /// </summary>
    private int _lit;
    private bool _rowOnScreen;
    private bool _windowClosed;
    /// <summary>
    /// Starts true because no Activated event has arrived yet when the row is built.
    /// </summary>
    private bool _appActive = true;
    /// <summary>
    /// Set only by Detach; once set, Tick returns at once and Detach does nothing further.
    /// </summary>
    private bool _disposed;

    public LevelMeterRow(SettingsWindow owner, SettingsStore settings, RALVALIA.Presentation.MainViewModel main)
    {
        _owner = owner;
        _settings = settings;
        _main = main;
        // The lambda reads the _meter field on each block, so when OpenCapture swaps in a new
        // meter, blocks reach it without a new subscription.
        _ingest = (samples, format, _) => _meter.Ingest(samples, format);

        var card = new Border { Style = (Style)Application.Current.Resources["SettingsCardStyle"] };
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = "Level" });
        _help = new TextBlock { Style = (Style)Application.Current.Resources["SettingsHelpStyle"], Text = "Checking microphone…" };
        // The word is the whole of what a screen reader has, so it is announced
        // as it changes -- not only when someone reaches for it.
        AutomationProperties.SetLiveSetting(_help, AutomationLiveSetting.Polite);
        words.Children.Add(_help);
        grid.Children.Add(words);
        var meter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        _checking = new ProgressRing
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
            IsActive = true,
        };
        meter.Children.Add(_checking);
        for (var index = 0; index < _bars.Length; index++)
        {
            _bars[index] = new Border
            {
                Width = 3,
                Height = 12,
                CornerRadius = new CornerRadius(1.5),
                Background = DimBrush(),
            };
            meter.Children.Add(_bars[index]);
        }
        meter.MinHeight = 20;
        Grid.SetColumn(meter, 1);
        grid.Children.Add(meter);
        var content = new StackPanel { Children = { grid } };
        AutomationProperties.SetName(content, "Level");
        card.Child = content;
        Content = card;

        // The timer comes from the owner's dispatcher queue, so each tick runs on the window's UI
        // thread.
        _timer = owner.DispatcherQueue.CreateTimer();
        _timer.Interval = SettingsLevelMeter.TickInterval;
        _timer.Tick += (_, _) => Tick();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // These five subscriptions are removed in Detach when the window closes; Loaded and
        // Unloaded stay attached to the row itself.
        _owner.Activated += OnOwnerActivated;
        _owner.Closed += OnOwnerClosed;
        _owner.AppWindow.Changed += OnOwnerChanged;
        _settings.Changed += OnSettingsChanged;
        _main.PropertyChanged += OnMainChanged;
        // A theme change repaints every bar in the new colours.
        ActualThemeChanged += (_, _) => Paint(_lit);
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        _rowOnScreen = true;
        _timer.Start();
        // Ticks once at load so the row does not wait a full timer interval before its first
        // update.
        Tick();
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _rowOnScreen = false;
        _timer.Stop();
        // Leaving the tree releases the microphone at once, without waiting for the next tick.
        CloseCapture();
        Render();
    }

    private void OnOwnerActivated(object sender, WindowActivatedEventArgs args)
    {
        // Any state other than Deactivated, such as code or pointer activation, counts as active.
        _appActive = args.WindowActivationState != WindowActivationState.Deactivated;
        Tick();
    }

    private void OnOwnerClosed(object sender, WindowEventArgs args)
    {
        _windowClosed = true;
        Detach();
    }

    private void OnOwnerChanged(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
    {
        // Minimise and restore are seen here -- deactivation alone would leave
        // a minimised window open on the microphone.
        if (args.DidVisibilityChange || args.DidPresenterChange)
        {
            Tick();
        }
    }

    private void OnSettingsChanged(AppSettings settings)
    {
        // Only a different device needs a new capture.
        if (settings.MicrophoneId != _route)
        {
            CloseCapture();
        }
        Tick();
    }

    private void OnMainChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(RALVALIA.Presentation.MainViewModel.TalkOpen))
        {
            Tick();
        }
    }

    /// <summary>
    /// All five conditions must hold; Tick closes the capture as soon as any one of them fails.
    /// </summary>
    private bool Listens() => _rowOnScreen && !_windowClosed && !_main.TalkOpen && _appActive && WindowShown();

    private bool WindowShown() => _owner.AppWindow.IsVisible &&
        _owner.AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized };

    private void Tick()
    {
        if (_disposed)
        {
            return;
        }
        if (!Listens())
        {
            CloseCapture();
            // With talk open on a visible row the talk note is shown; once talk is closed any note
            // is cleared; if talk is open but the row is off screen or the window is closed, the
            // old note is kept.
            if (_rowOnScreen && !_windowClosed && _main.TalkOpen)
            {
                _note = TalkNote;
            }
            else if (!_main.TalkOpen)
            {
                _note = null;
            }
            Render();
            return;
        }
        // The note is cleared before OpenCapture, which may set the Bluetooth note again. A
        // Bluetooth route never creates a capture, so every tick goes back through OpenCapture.
        _note = null;
        if (_capture is null)
        {
            OpenCapture();
        }
        // With no capture open, whether on a Bluetooth route or after a failure, the reading is
        // null.
        var reading = _capture is null ? null : _meter.Read();
        _line = SettingsLevelMeter.LineOf(reading, _opened == 0 ? 0 : Stopwatch.GetElapsedTime(_opened).TotalSeconds);
        Render(reading);
    }

    private void OpenCapture()
    {
        var route = _settings.Current.MicrophoneId;
        try
        {
            // Bluetooth devices are turned away before any capture object exists, so the device is
            // never opened here.
            if (route is not null && PracticeMicrophoneTransport.IsBluetooth(route))
            {
                _note = "Bluetooth microphones show no level here, so they keep their sound quality.";
                _line = null;
                return;
            }
            _meter = new SettingsLevelSignalMeter();
            _capture = new WasapiAudioSource(route);
            _capture.BlockReady += _ingest;
            // Failed may be raised away from the UI thread, so its work is posted to the
            // dispatcher queue. The null check skips the work when the capture has already been
            // closed by then.
            _capture.Failed += _ =>
            {
                _owner.DispatcherQueue.TryEnqueue(() =>
                {
                    if (_capture is null)
                    {
                        return;
                    }
                    CloseCapture();
                    _line = SettingsLevelMeter.Line.HearsNothing;
                    Render();
                });
            };
            // Route and timestamp are set before Start so that the first tick after opening
            // already sees them.
            _route = route;
            _opened = Stopwatch.GetTimestamp();
            _line = null;
            _capture.Start();
        }
        catch (Exception failure)
            when (failure is COMException or InvalidOperationException or UnauthorizedAccessException or NotSupportedException)
        {
            CloseCapture();
            _line = SettingsLevelMeter.Line.HearsNothing;
        }
    }

    private void CloseCapture()
    {
        if (_capture is null)
        {
            return;
        }
        // The handler is detached before Dispose, so no block reaches the meter during teardown.
        _capture.BlockReady -= _ingest;
        _capture.Dispose();
        _capture = null;
        _opened = 0;
        _route = null;
    }

    private void Render(SettingsLevelReading? reading = null)
    {
        var litBars = SettingsLevelMeter.LitBars(reading?.RmsDbfs);
        // Closed is true only when the row is on screen in an open window with no talk but cannot
        // listen, which means the app is inactive or the window is hidden or minimised.
        var closed = _rowOnScreen && !_windowClosed && !Listens() && !_main.TalkOpen;
        var (shownBars, word) = SettingsLevelMeter.Display(closed, _note, _line, litBars);
        _help.Text = word;
        // The control's help text follows the visible word, so assistive technology reads the same
        // status.
        AutomationProperties.SetHelpText(this, word);
        // The spinner shows only in the waiting state: no bars lit, no line, no note, and not
        // closed.
        _checking.Visibility = shownBars == 0 && _line is null && _note is null && !closed ? Visibility.Visible : Visibility.Collapsed;
        Paint(shownBars);
    }

    private void Paint(int litBars)
    {
        _lit = litBars;
        var gold = (Brush)Application.Current.Resources["RalvaliaGoldTextBrush"];
        var dim = DimBrush();
        // The first litBars bars turn gold; for example, a count of 3 makes bars 0 to 2 gold and
        // bars 3 and 4 dim.
        for (var index = 0; index < _bars.Length; index++)
        {
            _bars[index].Background = index < litBars ? gold : dim;
        }
    }

    private static Brush DimBrush() => (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"];

    private void Detach()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer.Stop();
        CloseCapture();
        _owner.Activated -= OnOwnerActivated;
        _owner.Closed -= OnOwnerClosed;
        _owner.AppWindow.Changed -= OnOwnerChanged;
        _settings.Changed -= OnSettingsChanged;
        _main.PropertyChanged -= OnMainChanged;
    }
}
