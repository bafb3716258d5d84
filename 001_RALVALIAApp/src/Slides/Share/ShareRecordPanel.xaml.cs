/*
 * A WinUI panel that mirrors a ShareRecordViewModel and an optional camera view model into record,
 * camera, microphone and caption controls, and writes user edits back. Property changes on either
 * model call UpdateControls. That method sets _updating so the control events its own assignments
 * raise are ignored, and then starts or stops the preview timer. Each 200 ms tick draws the
 * audience frame into a reused pixel buffer, composes in the latest camera frame published by the
 * recorder event, and copies the result into the displayed bitmap. Dispose unhooks every handler
 * and releases the bitmap stream; once disposed, refreshes return early and ticks show the
 * placeholder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using RALVALIA.App.Slides.Present;
using RALVALIA.Infrastructure.Audio;
using RALVALIA.Infrastructure.Slides.Recording;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Presentation.Slides.Share;
using RALVALIA.Presentation.Slides.Share.Camera;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;

namespace RALVALIA.App.Slides.Share;

public sealed partial class ShareRecordPanel : UserControl, IDisposable
{
    private const int PreviewWidth = 1280;
    private const int PreviewHeight = 720;
    private readonly RecordVideoCompositor _compositor = new();
    private readonly ShareRecordViewModel _model;
    private readonly RalvaliaCameraViewModel? _ralvaliaCamera;
    private readonly IRecorder _recorder;
    private readonly PresentKeyboard _keyboard;
    // Allocated once, so the 200 ms preview never allocates a frame's worth of memory.
    private readonly WriteableBitmap _bitmap = new(PreviewWidth, PreviewHeight);
    private readonly DispatcherQueueTimer _previewTimer;
    /// <summary>
    /// Four bytes per pixel, so 1280 × 720 × 4 = 3,686,400 bytes, the same length as the bitmap's
    /// pixel buffer, so one Write fills it.
    /// </summary>
    private readonly byte[] _pixels = new byte[PreviewWidth * PreviewHeight * 4];
    /// <summary>
    /// Opened lazily on the first successful tick, reused afterwards, and disposed only in Dispose.
    /// </summary>
    private Stream? _bitmapStream;
    /// <summary>
    /// Written with Volatile.Write by the recorder event and read with Volatile.Read by the tick,
    /// so the tick sees the most recently published reference.
    /// </summary>
    private RALVALIA.Presentation.Slides.CameraFrame? _camera;
    /// <summary>
    /// Cache key and value for MicrophoneName; a null name is cached as well, for an id no device
    /// matched.
    /// </summary>
    private string? _microphoneKey;
    private string? _microphoneName;
    /// <summary>
    /// True while UpdateControls assigns control values, so the Toggled and SelectionChanged
    /// handlers those assignments raise return without writing back to the model.
    /// </summary>
    private bool _updating;
    private bool _disposed;
    private readonly Func<bool> _admitRecording;

    // Builds the panel; the hero button admits recording through the shared gate.
    public ShareRecordPanel(ShareRecordViewModel model, IRecorder recorder,
        Func<Task> present, PresentKeyboard keyboard, Func<bool> admitRecording,
        RalvaliaCameraViewModel? camera = null)
    {
        ArgumentNullException.ThrowIfNull(present);
        _model = model;
        _admitRecording = admitRecording;
        _ralvaliaCamera = camera;
        _recorder = recorder;
        _keyboard = keyboard;
        // Named controls exist only after InitializeComponent, so every control assignment below
        // must follow it.
        InitializeComponent();
        AudiencePreview.Source = _bitmap;
        CameraToggle.Header = "RALVALIA Camera";
        AutomationProperties.SetName(CameraToggle, "RALVALIA Camera");
        CameraExplainer.Text = "Pick “RALVALIA Camera” as the camera in Zoom, Teams or Meet. It shows what your audience sees, never your script.";
        CameraPrivacy.Text = "RALVALIA Camera works entirely on this computer. The picture goes straight from RALVALIA to the call app you choose. Nothing is uploaded, stored or sent anywhere else, and your script is never part of it.";
        MoreOptions.IsExpanded = _model.MoreOptionsOpen;
        // Created on the control's own DispatcherQueue, so ticks run on the UI thread and can
        // touch controls and the bitmap directly.
        _previewTimer = DispatcherQueue.CreateTimer();
        _previewTimer.Interval = TimeSpan.FromMilliseconds(200);
        _previewTimer.Tick += OnPreview;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        KeyDown += OnPresentationKey;
        _model.PropertyChanged += OnChanged;
        if (_ralvaliaCamera is not null)
        {
            _ralvaliaCamera.PropertyChanged += OnChanged;
        }
        _recorder.CameraFrameArrived += OnCamera;
        // Initial sync; the timer cannot start yet because IsLoaded is still false, and OnLoaded
        // starts it later.
        UpdateControls();
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => UpdatePreviewTimer();

    private void OnUnloaded(object sender, RoutedEventArgs args) => _previewTimer.Stop();

    // Publishes the latest camera frame for the preview timer to compose over the
    // audience image.
    private void OnCamera(CameraFrame frame) => Volatile.Write(ref _camera, frame);

    private void OnChanged(object? sender, PropertyChangedEventArgs args) => UpdateControls();

    // The 200 ms preview runs only while the panel is loaded and the camera
    // detail section is shown.
    private void UpdatePreviewTimer()
    {
        // For example, a loaded panel whose model hides camera detail gets wanted = false, so a
        // running timer stops.
        var wanted = !_disposed && IsLoaded && _model.ShowsCameraDetail;
        if (wanted && !_previewTimer.IsRunning)
        {
            _previewTimer.Start();
        }
        else if (!wanted && _previewTimer.IsRunning)
        {
            _previewTimer.Stop();
        }
    }

    // Pushes model state into the controls without reentering the model.
    private void UpdateControls()
    {
        if (_disposed)
        {
            return;
        }
        _updating = true;
        try
        {
            RecordButton.Content = _model.HeroLabel;
            RecordButton.IsEnabled = _model.HeroEnabled;
            var heroNote = _model.HeroNote;
            HeroNote.Text = heroNote;
            // An empty note collapses the text rather than leaving a blank line.
            HeroNote.Visibility = heroNote.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
            var starting = _model.IsStartingRecording;
            var finalizing = _model.IsFinalizingRecording;
            var active = _model.RecordingActive;
            // The ring spins only while starting or finalizing; the row below also stays visible
            // through active recording.
            RecordingProgress.IsActive = starting || finalizing;
            RecordingProgress.Visibility = RecordingProgress.IsActive
                ? Visibility.Visible : Visibility.Collapsed;
            RecordingDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            // While starting, the text is empty and only the ring shows.
            ActivityText.Text = active ? "Recording" : (finalizing ? "Finishing movie…" : "");
            ActivityRow.Visibility = starting || finalizing || active
                ? Visibility.Visible : Visibility.Collapsed;
            if (_model.FailureMessage is { } failure)
            {
                FailureBar.Message = failure;
                FailureBar.IsOpen = true;
            }
            else
            {
                FailureBar.IsOpen = false;
            }
            RevealButton.Visibility = _model.LastRecordingPath is null
                ? Visibility.Collapsed : Visibility.Visible;
            CameraSwitch.IsOn = _model.CameraOn;
            CameraSwitch.IsEnabled = _model.CanSwitchCamera;
            var detail = _model.ShowsCameraDetail
                ? Visibility.Visible : Visibility.Collapsed;
            CameraLayoutPicker.Visibility = detail;
            CameraPreviewHost.Visibility = detail;
            // When Layout is Off, the picker shows the model's CameraChoice so it still points at
            // a real menu entry.
            CameraLayoutPicker.SelectedIndex = LayoutIndex(_model.Layout == RecordCameraLayout.Off ? _model.CameraChoice : _model.Layout);
            CameraLayoutPicker.IsEnabled = _model.CanChooseCameraLayout;
            CameraNote.Text = string.Join('\n', _model.CameraNotes);
            MicrophoneToggle.IsOn = _model.IncludeMicrophone;
            MicrophoneToggle.IsEnabled = !_model.AudioSettingsLocked;
            MicrophoneNote.Text = _model.MicrophoneNote(MicrophoneName());
            // The picker index is the enum's numeric value, and OnCaptionChanged casts it back, so
            // item order must match RecordCaptionMode.
            CaptionPicker.SelectedIndex = (int)_model.CaptionMode;
            CaptionPicker.IsEnabled = !_model.AudioSettingsLocked;
            var heardWords = _model.CaptionMode == RecordCaptionMode.HeardWords;
            CaptionExplanation.Text = heardWords
                ? "Captions contain only heard script words while voice turns are on. They may lag speech."
                : "Whole-script captions estimate timing and may include words you did not say.";
            CaptionSourceNotice.Visibility = heardWords && !_model.HasCommittedCaptionSource
                ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _model.Status;
            UpdateCamera();
            UpdatePreviewTimer();
        }
        finally
        {
            // Reset in finally so a throwing assignment cannot leave every control handler muted.
            _updating = false;
        }
    }

    private static int LayoutIndex(RecordCameraLayout layout)
    {
        // Linear search of the shared menu; a layout not listed falls back to index 0.
        for (var index = 0; index < ShareChoices.CameraMenu.Count; index++)
        {
            if (ShareChoices.CameraMenu[index] == layout)
            {
                return index;
            }
        }
        return 0;
    }

    // Resolves the chosen microphone id to a readable name, cached per id: device
    // enumeration is not a per-frame operation even though the caller only invokes
    // this from UpdateControls.
    private string? MicrophoneName()
    {
        // Excluded microphone or no chosen id yields null and leaves the cache untouched.
        if (!_model.IncludeMicrophone || _model.PreviewContext?.MicrophoneId is not { } id)
        {
            return null;
        }
        if (id == _microphoneKey)
        {
            return _microphoneName;
        }
        _microphoneKey = id;
        // Enumerates devices only when the id changes; an unknown id caches null, so the lookup is
        // not repeated for it.
        _microphoneName = new Microphones().List()
            .FirstOrDefault(microphone => microphone.Id == id)?.Name;
        return _microphoneName;
    }

    private void UpdateCamera()
    {
        // No camera view model is treated as Unavailable, leaving the toggle off and disabled.
        var state = _ralvaliaCamera?.State ?? RalvaliaCameraState.Unavailable;
        CameraToggle.IsOn = _ralvaliaCamera?.IsOn == true;
        CameraToggle.IsEnabled = _ralvaliaCamera?.CanToggle == true;
        CameraStatus.Text = RalvaliaCameraCopy.Status(state);
        CameraExplainer.Visibility = state is not (RalvaliaCameraState.UnsupportedWindows
            or RalvaliaCameraState.Unavailable) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnCameraToggled(object sender, RoutedEventArgs args)
    {
        // Toggles raised by UpdateControls are ignored.
        if (_updating || _ralvaliaCamera is null)
        {
            return;
        }
        await _ralvaliaCamera.SetEnabledAsync(CameraToggle.IsOn);
        // Checks the resulting IsOn, not the requested value, so use is noted only when enabling
        // actually took effect.
        if (_ralvaliaCamera.IsOn)
        {
            _model.NoteVideoCallUse();
        }
    }

    // The preview camera switch changes camera use, never whether microphone
    // narration is allowed.
    private async void OnCameraSwitchToggled(object sender, RoutedEventArgs args)
    {
        // Also skips when the switch already matches the model, so no redundant call is made.
        if (_updating || CameraSwitch.IsOn == _model.CameraOn)
        {
            return;
        }
        await _model.SetCameraAsync(CameraSwitch.IsOn);
        // Resyncs the switch with whatever state the model ended up in after the await.
        UpdateControls();
    }

    private async void OnCameraLayoutChanged(object sender, SelectionChangedEventArgs args)
    {
        // The selected item's string Tag is parsed as a RecordCameraLayout name; an item without
        // one, or with an unparseable tag, is ignored.
        if (_updating || CameraLayoutPicker.SelectedItem is not ComboBoxItem item
            || item.Tag is not string tag
            || !Enum.TryParse<RecordCameraLayout>(tag, out var layout))
        {
            return;
        }
        await _model.SetCameraLayoutAsync(layout);
    }

    private void OnCaptionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectedIndex is -1 when nothing is selected, which has no caption mode.
        if (!_updating && CaptionPicker.SelectedIndex >= 0)
        {
            _model.CaptionMode = (RecordCaptionMode)CaptionPicker.SelectedIndex;
        }
    }

    private void OnMicrophoneToggled(object sender, RoutedEventArgs args)
    {
        if (!_updating)
        {
            _model.IncludeMicrophone = MicrophoneToggle.IsOn;
        }
    }

    private void OnMoreOptionsExpanding(Expander sender, object args)
    {
        // After disposal, late expander events no longer write to the model.
        if (!_updating && !_disposed)
        {
            _model.MoreOptionsOpen = true;
        }
    }

    private void OnMoreOptionsCollapsed(Expander sender, object args)
    {
        if (!_updating && !_disposed)
        {
            _model.MoreOptionsOpen = false;
        }
    }

    // The hero's one press: Record, or Stop recording while active. Admission
    // flows through the shared gate.
    private async void OnRecord(object sender, RoutedEventArgs args)
    {
        // While recording, a press always stops; the admission gate is consulted only to start.
        if (_model.RecordingActive)
        {
            _model.Stop();
        }
        else if (_admitRecording())
        {
            await _model.StartAsync();
        }
    }

    private void OnReveal(object sender, RoutedEventArgs args) => _model.RevealMovie();

    // Presentation keys reach the shared controller only when an editable control
    // does not own the key: an open tag search must keep its own letters and Enter.
    private void OnPresentationKey(object sender, KeyRoutedEventArgs args)
    {
        object? owner = null;
        if (XamlRoot is { } root)
        {
            // Without a XamlRoot the owner stays null, so the key counts as not owned by an
            // editable control.
            owner = FocusManager.GetFocusedElement(root);
        }
        // Handled takes the keyboard's result, so keys it declines keep routing to other handlers.
        args.Handled = _keyboard.Handle(
            PresentKeyMap.From(args),
            owner is TextBox or RichEditBox or PasswordBox or ComboBox);
    }

    // The 200 ms preview tick: the audience frame, with the presenter picture
    // composed in unless the frame was blacked out for privacy.
    private void OnPreview(DispatcherQueueTimer sender, object? args)
    {
        // Not presenting, or no preview context, swaps in the placeholder.
        if (_disposed || !_model.IsPresenting || _model.PreviewContext is not { } context)
        {
            PreviewPlaceholder.Visibility = Visibility.Visible;
            AudiencePreview.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            var frame = context.PreviewFrames;
            if (frame is null)
            {
                // A missing frame source leaves the last drawn image as it is.
                return;
            }
            frame.DrawFrame(_pixels, PreviewWidth, PreviewHeight);
            // Only sources implementing IRecordFrameVisibility can report a blackout; any other
            // source counts as not blacked out.
            var privacyBlackout = frame is IRecordFrameVisibility visibility
                && visibility.LastFrameBlackedOut;
            // The camera is left out when blacked out, when the presenter is disabled, or when the
            // camera is not live; the compositor then receives null.
            var camera = !privacyBlackout && _model.PresenterEnabled && _recorder.CameraIsLive
                ? Volatile.Read(ref _camera) : null;
            _compositor.Compose(_pixels, PreviewWidth, PreviewHeight, camera, _recorder.Bubble,
                _model.Layout);
            _bitmapStream ??= _bitmap.PixelBuffer.AsStream();
            // Rewind first, since each Write advances the position to the end of the buffer.
            _bitmapStream.Position = 0;
            _bitmapStream.Write(_pixels);
            // The bitmap redraws only after Invalidate, even though its buffer already holds the
            // new pixels.
            _bitmap.Invalidate();
            PreviewPlaceholder.Visibility = Visibility.Collapsed;
            AudiencePreview.Visibility = Visibility.Visible;
        }
        catch (Exception completed) when (completed is not OutOfMemoryException)
        {
            PreviewPlaceholder.Visibility = Visibility.Visible;
            AudiencePreview.Visibility = Visibility.Collapsed;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so any handler still running sees the panel as disposed.
        _disposed = true;
        _previewTimer.Stop();
        _previewTimer.Tick -= OnPreview;
        _model.PropertyChanged -= OnChanged;
        if (_ralvaliaCamera is not null)
        {
            _ralvaliaCamera.PropertyChanged -= OnChanged;
        }
        _recorder.CameraFrameArrived -= OnCamera;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        KeyDown -= OnPresentationKey;
        _bitmapStream?.Dispose();
        _bitmapStream = null;
    }
}
