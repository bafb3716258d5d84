/*
 * Drives the share and record panel while a deck is presented: it starts and stops a recording
 * through IRecorder, turns the presenter camera on and off, and persists the user's choices
 * through IShareChoicesStore. A recording moves through Stage from Preparing to Starting,
 * Recording and Saving, then back to Idle. Recorder events advance the later stages and arrive
 * through the Post callback. Two counters, _epoch for preparation and _cameraEpoch for camera
 * start, let late async results see that they were overtaken and drop out. The presenter's
 * StateChanged event stops everything when presenting ends. Most changes end in Refresh, which
 * re-announces every property at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Presentation.Slides.Record;

namespace RALVALIA.Presentation.Slides.Share;

/// <summary>
/// Bundles what a recording needs from the deck. StartAsync only reads Frames and MicrophoneId; the
/// whole context is also exposed as PreviewContext.
/// </summary>
public sealed record ShareRecordContext(
    IRecordFrameSource Frames,
    string Title,
    string MicrophoneId,
    IRecordFrameSource? PreviewFrames = null);

public sealed class ShareRecordViewModel : ObservableObject, IDisposable
{
    public const string RehearsalNote = "Rehearsal stays private. End rehearsal to share or record.";
    /// <summary>
    /// This text also works as a marker. Code compares _failure against it to clear only this
    /// message once the camera works or is turned off, and leaves other failures in place.
    /// </summary>
    private const string CameraRecovery =
        "Connect a camera and check its permission in Windows Settings, or switch Camera off to record slides only.";

    private readonly IRecorder _recorder;
    private readonly IPresenter _presenter;
    private readonly Func<Task<ShareRecordContext>> _prepare;
    private readonly ISlideCommittedCaptionSource? _captions;
    /// <summary>
    /// Runs each recorder event handler; the default runs it inline on the raising thread.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly TimeProvider _time;
    /// <summary>
    /// Reports that another output is busy. While it returns true, a start is blocked and the audio
    /// and layout settings are locked.
    /// </summary>
    private readonly Func<bool> _otherBusy;
    private readonly IShareChoicesStore _store;
    private ShareChoices _choices;
    private string _status = "Choose an output while presenting.";
    private Stage _stage = Stage.Idle;
    /// <summary>
    /// Written with Volatile.Write and read with Volatile.Read because CanCommitCaption is handed
    /// to the recorder and reads it outside the event handler.
    /// </summary>
    private PresentState _presentState;
    private RecordCameraLayout _layout;
    private RecordCaptionMode _captionMode;
    private bool _includeMicrophone;
    private bool _presenterEnabled;
    private bool _startingPresenter;
    private bool _disposed;
    /// <summary>
    /// Raised by StartAsync, by Stop during Preparing, by DeckDidChange and by Dispose. Async work
    /// captures it before awaiting and drops its result if the value moved.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Like _epoch, but for camera starts. Turning the camera off, a camera-stopped event or a
    /// release raises it, so a StartCameraAsync still pending is ignored when it finishes.
    /// </summary>
    private int _cameraEpoch;
    /// <summary>
    /// Set by StartAsync once TryMakeTake has created the take, and cleared when a new start
    /// begins. Fail hands it to DiscardEmptyTake when discarding.
    /// </summary>
    private string? _movie;
    private string? _failure;
    private string? _lastRecording;
    /// <summary>
    /// Set when the microphone drops mid-recording. It replaces the dropped-frames note in the
    /// final saved status.
    /// </summary>
    private RecordNote? _earlyNote;

    public ShareRecordViewModel(
        IRecorder recorder,
        IPresenter presenter,
        Func<Task<ShareRecordContext>> prepare,
        ISlideCommittedCaptionSource? captions = null,
        RecordViewModelOptions? options = null,
        Func<bool>? otherBusy = null,
        IShareChoicesStore? choices = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(prepare);
        _recorder = recorder;
        _presenter = presenter;
        // Snapshot of the presenter state, so CanCommitCaption has a value before the first
        // StateChanged.
        _presentState = presenter.State;
        _prepare = prepare;
        _captions = captions;
        _post = options?.Post ?? (action => action());
        _time = options?.Time ?? TimeProvider.System;
        _otherBusy = otherBusy ?? (() => false);
        _store = choices ?? new MemoryShareChoicesStore();
        // Only the microphone and caption choices are copied into fields here. _layout keeps its
        // default until Layout is set, and the saved camera choice is read again when the camera
        // is turned on.
        _choices = _store.Load();
        _includeMicrophone = _choices.IncludeMicrophone;
        _captionMode = _choices.Captions;
        // Both handlers are unsubscribed in Dispose.
        _recorder.EventRaised += OnRecorderEvent;
        _presenter.StateChanged += OnPresentationChanged;
    }

    public RecordCameraLayout Layout
    {
        get => _layout;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same layout neither
            // saves nor refreshes. Refresh is needed because CameraNotes, CanSwitchCamera and
            // other properties depend on the layout.
            if (!CanChangeLayout || !SetProperty(ref _layout, value)) return;
            Remember(_choices.WithCamera(value));
            Refresh();
        }
    }

    public RecordCaptionMode CaptionMode
    {
        get => _captionMode;
        set
        {
            // Locked while this or any other output is busy, so a running recording keeps the
            // caption mode it started with.
            if (AudioSettingsLocked || !SetProperty(ref _captionMode, value)) return;
            Remember(_choices.WithCaptions(value));
            Refresh();
        }
    }

    public bool IncludeMicrophone
    {
        get => _includeMicrophone;
        set
        {
            if (AudioSettingsLocked || !SetProperty(ref _includeMicrophone, value)) return;
            Remember(_choices.WithMicrophone(value));
        }
    }

    public bool IsPresenting => _presenter.State.IsPresenting;
    public bool IsRehearsing => _presenter.State.IsRehearsing;
    /// <summary>
    /// Recording may start only during a real presentation, not a rehearsal, and only when no
    /// output, from here or elsewhere, is running.
    /// </summary>
    public bool CanStart => !_disposed && !IsBusy && !_otherBusy() &&
        !_recorder.IsOutputBusy && IsPresenting && !IsRehearsing;
    public bool CanChangeLayout => !AudioSettingsLocked && IsPresenting && !IsRehearsing;
    public bool AudioSettingsLocked => IsBusy || _otherBusy() || _recorder.IsOutputBusy;
    public bool IsBusy => _stage != Stage.Idle;
    public bool IsStartingRecording => _stage is Stage.Preparing or Stage.Starting;
    public bool RecordingActive => _stage == Stage.Recording;
    public bool IsFinalizingRecording => _stage == Stage.Saving;
    public bool PresenterEnabled => _presenterEnabled;
    public bool IsStartingPresenter => _startingPresenter;
    /// <summary>
    /// While the recorder output is busy, the camera can still change only if this view model owns
    /// that output, since IsBusy means this instance is recording.
    /// </summary>
    public bool CanChangePresenter =>
        !_disposed && IsPresenting && !IsRehearsing && !_startingPresenter && !_otherBusy() && (!_recorder.IsOutputBusy || IsBusy);
    public string? FailureMessage => _failure;
    public string? LastRecordingPath => _lastRecording;
    public string Status => _status;
    public ShareRecordContext? PreviewContext { get; private set; }
    public bool HasCommittedCaptionSource => _captions is not null;
    public ShareChoices Choices => _choices;
    public RecordCameraLayout CameraChoice => _choices.Camera;

    public bool MoreOptionsOpen
    {
        get => _choices.MoreOptionsOpen;
        set
        {
            // Saves and raises the change only when the value actually flips.
            if (_choices.MoreOptionsOpen == value) return;
            Remember(_choices.WithMoreOptionsOpen(value));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Opens More options and remembers it, so the video call section is shown next time.
    /// </summary>
    public void NoteVideoCallUse() => MoreOptionsOpen = true;

    private void Remember(ShareChoices next)
    {
        // Skips the store write when the choices are unchanged.
        if (next == _choices) return;
        _choices = next;
        _store.Save(next);
    }

    /// <summary>
    /// Counts a pending camera start as on, so the switch does not flick back to off while the
    /// camera starts.
    /// </summary>
    public bool CameraOn => _presenterEnabled || _startingPresenter;
    /// <summary>
    /// While recording locks the settings, the camera can still be turned off or switched if it is
    /// on or the layout uses it. With the layout at Slides and the camera off, this is false, so
    /// the camera cannot be added mid-recording.
    /// </summary>
    public bool CanSwitchCamera => CanChangePresenter && (!AudioSettingsLocked || CameraOn || _layout != RecordCameraLayout.Slides);
    public bool CanChooseCameraLayout => CanChangeLayout && !_startingPresenter;

    /// <summary>
    /// Turning on with the layout at Slides restores the saved camera layout, which also starts the
    /// camera; otherwise only the camera is started. Turning off stops the camera first, then sets
    /// Slides, a change the Layout setter ignores while settings are locked.
    /// </summary>
    public async Task SetCameraAsync(bool on)
    {
        if (!IsPresenting || IsRehearsing) return;
        if (on)
        {
            if (_layout == RecordCameraLayout.Slides) await SetLayoutAsync(_choices.Camera).ConfigureAwait(true);
            else await SetPresenterEnabledAsync(true).ConfigureAwait(true);
            return;
        }

        await SetPresenterEnabledAsync(false).ConfigureAwait(true);
        Layout = RecordCameraLayout.Slides;
    }

    /// <summary>
    /// Slides means camera off. If the camera is already on with a camera layout, only the layout
    /// changes and the running camera is kept; otherwise the layout is set and the camera started.
    /// </summary>
    public async Task SetCameraLayoutAsync(RecordCameraLayout layout)
    {
        if (layout == RecordCameraLayout.Slides)
        {
            await SetCameraAsync(false).ConfigureAwait(true);
            return;
        }

        if (CameraOn && _layout != RecordCameraLayout.Slides) Layout = layout;
        else await SetLayoutAsync(layout).ConfigureAwait(true);
    }

    public string HeroLabel => RecordingActive ? "Stop recording" : "Start Recording…";
    public bool HeroEnabled => RecordingActive || CanStart;

    public string HeroNote =>
        IsRehearsing
            ? RehearsalNote
            : !IsPresenting
                ? "Start presenting to record, go live or share in a video call."
                : RecordingActive
                    ? ""
                    : "Saves a movie of your slides, with captions, to your Videos folder.";

    /// <summary>
    /// When the camera is off, exactly one note explains why. When it is on, the list can hold up
    /// to three notes and can be empty, for example for a layout without its own note once the
    /// camera has started.
    /// </summary>
    public IReadOnlyList<string> CameraNotes
    {
        get
        {
            if (!CameraOn)
            {
                return
                [
                    !IsPresenting
                        ? "Available while you present."
                        : IsRehearsing ? "Off during a rehearsal." : "Slides only."
                ];
            }

            var notes = new List<string>();
            if (_startingPresenter) notes.Add("Starting your camera…");
            if (_layout == RecordCameraLayout.SideBySide)
                notes.Add("Your webcam background is included.");
            if (_layout == RecordCameraLayout.PresenterOverlay)
                notes.Add("Presenter cutout unavailable; showing slides only.");
            return notes;
        }
    }

    public string MicrophoneNote(string? deviceName = null) =>
        _includeMicrophone
            ? string.IsNullOrWhiteSpace(deviceName) ? "Uses your PC’s current input." : $"Uses {deviceName}."
            : "Off. Your voice is not recorded.";

    public bool ShowsCameraDetail => CameraOn;

    /// <summary>
    /// Does not raise _epoch, so it never cancels a recording start. A start, deck change or
    /// dispose during the await discards this preview. A failure only sets the message and leaves
    /// the stage alone.
    /// </summary>
    public async Task PreparePreviewAsync()
    {
        if (_disposed || AudioSettingsLocked) return;
        var epoch = _epoch;
        try
        {
            var context = await _prepare().ConfigureAwait(true);
            if (_disposed || epoch != _epoch || IsBusy) return;
            PreviewContext = context;
            Refresh();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _failure = RecordSurfaceCopy.Message(RecordProblem.StartFailed);
            Refresh();
        }
    }

    public async Task StartAsync()
    {
        if (!CanStart) return;
        // Raising the epoch makes any pending preview or earlier preparation drop its result.
        var epoch = ++_epoch;
        _failure = null;
        _movie = null;
        _earlyNote = null;
        _stage = Stage.Preparing;
        Refresh();
        try
        {
            var context = await _prepare().ConfigureAwait(true);
            // The presentation may have ended, the deck changed or Stop been called while the
            // context was prepared.
            if (!IsCurrentPreparation(epoch)) return;
            PreviewContext = context;
            if (_includeMicrophone)
            {
                var access = _recorder.MicrophoneAccess();
                // Only an undetermined access prompts the user. The prompt's bool becomes Allowed
                // or Denied, and Unavailable passes through unchanged.
                if (access == RecordAccess.Undetermined)
                    access = await _recorder.RequestMicrophoneAsync().ConfigureAwait(true)
                        ? RecordAccess.Allowed : RecordAccess.Denied;
                // Checked again because the permission prompt can take a long time.
                if (!IsCurrentPreparation(epoch)) return;
                if (access != RecordAccess.Allowed)
                {
                    Fail(access == RecordAccess.Unavailable
                        ? RecordProblem.MicrophoneUnavailable : RecordProblem.MicrophoneDenied);
                    return;
                }
            }
            // A camera layout needs a live camera before recording; otherwise the user gets the
            // recovery text rather than a generic failure.
            if (_layout != RecordCameraLayout.Slides &&
                (!_presenterEnabled || !_recorder.CameraIsLive))
            {
                Fail(RecordProblem.CameraNotReady, message: CameraRecovery);
                return;
            }
            // Invariant culture and hyphens keep the folder name free of path separators and
            // colons, e.g. "RALVALIA Lecture 2024-03-05 14-07-09".
            var folder = "RALVALIA Lecture " + _time.GetLocalNow().ToString(
                "yyyy-MM-dd HH-mm-ss",
                System.Globalization.CultureInfo.InvariantCulture);
            // From here on, _movie holds the take, so any later Fail can discard it.
            if (!_recorder.TryMakeTake(folder, out var movie))
            {
                Fail(RecordProblem.FolderUnavailable);
                return;
            }
            _movie = movie;
            // Stays in Starting until the recorder raises RecordStarted or RecordStartFailed.
            _stage = Stage.Starting;
            Refresh();
            // The output is fixed at 1280 by 720. CanCommitCaption goes in as a delegate, so
            // captions are gated by the live presentation state during recording.
            _recorder.StartRecording(new RecordStart(
                movie, context.Frames, 1280, 720, _includeMicrophone, context.MicrophoneId,
                "RALVALIA recording; captions use script text with estimated slide timing",
                _layout, _captionMode, _captions, CanCommitCaption));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A start that was overtaken, or a disposed instance, fails silently.
            if (!_disposed && epoch == _epoch) Fail(RecordProblem.StartFailed);
        }
    }

    /// <summary>
    /// Every condition must still hold after each await; Stop, DeckDidChange or the presentation
    /// ending makes any of them false.
    /// </summary>
    private bool IsCurrentPreparation(int epoch) =>
        !_disposed && epoch == _epoch && _stage == Stage.Preparing && IsPresenting && !IsRehearsing;

    public async Task SetLayoutAsync(RecordCameraLayout layout)
    {
        // The layout is set before the camera is switched, so the camera runs only for non-Slides
        // layouts.
        if (!CanChangeLayout) return;
        Layout = layout;
        await SetPresenterEnabledAsync(layout != RecordCameraLayout.Slides).ConfigureAwait(true);
    }

    public async Task SetPresenterEnabledAsync(bool enabled)
    {
        // Turning the camera off is allowed while a start is pending, even though the pending
        // start makes CanChangePresenter false.
        if (!CanChangePresenter && !(!enabled && _startingPresenter)) return;
        var epoch = ++_cameraEpoch;
        if (!enabled)
        {
            _startingPresenter = false;
            _presenterEnabled = false;
            // Only this view model's own camera message is cleared; other failures stay.
            if (_failure == CameraRecovery) _failure = null;
            _recorder.BubbleVisible = false;
            _recorder.StopCamera();
            Refresh();
            return;
        }

        _startingPresenter = true;
        Refresh();
        try
        {
            var outcome = await _recorder.StartCameraAsync().ConfigureAwait(true);
            if (_disposed || epoch != _cameraEpoch) return;
            // Any outcome other than Ready leaves the camera off and hides the bubble.
            _presenterEnabled = outcome == RecordCameraOutcome.Ready;
            _recorder.BubbleVisible = _presenterEnabled;
            // During a recording, the problem text says whether access was denied or the camera is
            // unavailable. Outside one, the recovery text also offers turning the camera off.
            if (!_presenterEnabled)
                _failure = RecordingActive
                    ? RecordSurfaceCopy.Message(outcome == RecordCameraOutcome.Denied
                        ? RecordProblem.CameraDenied : RecordProblem.CameraUnavailable)
                    : CameraRecovery;
            else if (_failure == CameraRecovery) _failure = null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!_disposed && epoch == _cameraEpoch)
                _failure = RecordSurfaceCopy.Message(RecordProblem.CameraUnavailable);
        }
        finally
        {
            // Only the newest camera attempt clears the starting flag, so an old finally cannot
            // cancel a newer pending start.
            if (!_disposed && epoch == _cameraEpoch)
            {
                _startingPresenter = false;
                Refresh();
            }
        }
    }

    /// <summary>
    /// Cancelling during Preparing only moves the epoch, and the pending StartAsync then drops out.
    /// From Starting or Recording, the stage becomes Saving and returns to Idle only through
    /// RecordFinished or a Fail.
    /// </summary>
    public void Stop()
    {
        if (_stage == Stage.Preparing)
        {
            ++_epoch;
            _stage = Stage.Idle;
            Refresh();
            return;
        }
        if (_stage is not (Stage.Starting or Stage.Recording)) return;
        _stage = Stage.Saving;
        _status = "Saving your recording";
        Refresh();
        _recorder.StopRecording();
    }

    private void OnRecorderEvent(RecordEngineEvent value)
    {
        _post(() =>
        {
            if (_disposed) return;
            // A camera stop is handled in any stage and invalidates pending camera starts.
            if (value is RecordCameraStopped)
            {
                ++_cameraEpoch;
                _startingPresenter = false;
                _presenterEnabled = false;
                _recorder.BubbleVisible = false;
                _failure = "The presenter camera stopped. Check its connection and permission, then turn it on again.";
                Refresh();
                return;
            }
            // Each case is guarded by the stage, so an event that no longer fits the current stage
            // is ignored without a refresh.
            var stage = _stage;
            switch (value)
            {
                case RecordStarted when stage == Stage.Starting:
                    _stage = Stage.Recording;
                    _status = _captionMode == RecordCaptionMode.ScriptFollow
                        ? "Recording on this PC. Captions follow heard script words while voice follow is on."
                        : "Recording on this PC. Captions use estimated slide timing and may include unspoken words.";
                    break;
                // Also accepted in Saving, because Stop can move the stage to Saving before the
                // recorder reports that the start failed.
                case RecordStartFailed failed when stage is Stage.Starting or Stage.Saving:
                    Fail(failed.Problem);
                    return;
                // The microphone case keeps its own note and message. Stop then moves Recording to
                // Saving; in Saving, Stop does nothing, and the failure text stays while the take
                // finishes.
                case RecordStoppedEarly early when stage is Stage.Recording or Stage.Saving:
                    _earlyNote = early.Problem == RecordProblem.MicrophoneUnavailable
                        ? RecordNote.StoppedForMicrophone : null;
                    _failure = _earlyNote is not null
                        ? "Microphone stopped. Recording and live output using audio were stopped. Check your microphone before starting again."
                        : RecordSurfaceCopy.Message(early.Problem ?? RecordProblem.FinishFailed);
                    Stop();
                    return;
                case RecordStopping when stage is Stage.Recording or Stage.Saving:
                    _stage = Stage.Saving;
                    _status = "Saving your recording";
                    break;
                // An early-stop note takes precedence over the dropped frames and buffers note.
                case RecordFinished finished when stage == Stage.Saving:
                    _stage = Stage.Idle;
                    _lastRecording = finished.MoviePath;
                    _status = "Your recording is saved.";
                    var note = _earlyNote ?? RecordCopy.NoteForDrops(finished.DroppedVideoFrames, finished.DroppedAudioBuffers);
                    if (note is { } value) _status += " " + RecordSurfaceCopy.Message(value);
                    break;
                case RecordFinishFailed failed when stage == Stage.Saving:
                    // Only NothingRecorded discards the take; for other finish failures the file
                    // is kept.
                    Fail(failed.Problem, failed.Problem == RecordProblem.NothingRecorded);
                    return;
                default:
                    return;
            }
            Refresh();
        });
    }

    /// <summary>
    /// Captions are committed only while voice follow runs in a live presentation with the screen
    /// neither blacked out nor white.
    /// </summary>
    private bool CanCommitCaption()
    {
        var state = Volatile.Read(ref _presentState);
        return state.IsPresenting && state.VoiceFollow && !state.BlackedOut && !state.WhiteScreen;
    }

    private void OnPresentationChanged(PresentState state)
    {
        if (_disposed) return;
        Volatile.Write(ref _presentState, state);
        // Presenting ending cancels preparation, starts saving a running recording and turns the
        // camera off.
        if (!state.IsPresenting)
        {
            Stop();
            ReleaseCamera();
        }
        Refresh();
    }

    /// <summary>
    /// Always returns to Idle. Without a message, the text combines the problem's title and
    /// message.
    /// </summary>
    private void Fail(
        RecordProblem problem,
        bool discard = true,
        string? message = null)
    {
        if (discard && _movie is { } movie) _recorder.DiscardEmptyTake(movie);
        _stage = Stage.Idle;
        _failure = message ?? $"{RecordSurfaceCopy.Title(problem)}. {RecordSurfaceCopy.Message(problem)}";
        Refresh();
    }

    public void RevealMovie()
    {
        if (_lastRecording is { } movie) _recorder.Reveal(movie);
    }

    /// <summary>
    /// A new deck invalidates pending preparation and the preview, and turns the camera off. A
    /// recording that is already starting or running is left alone.
    /// </summary>
    public void DeckDidChange()
    {
        ++_epoch;
        if (_stage == Stage.Preparing) _stage = Stage.Idle;
        PreviewContext = null;
        ReleaseCamera();
        Refresh();
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// The camera is stopped only if it was on or starting, but both flags are cleared and the
    /// epoch raised in every case.
    /// </summary>
    private void ReleaseCamera()
    {
        ++_cameraEpoch;
        if (_presenterEnabled || _startingPresenter)
        {
            _recorder.BubbleVisible = false;
            _recorder.StopCamera();
        }
        _presenterEnabled = false;
        _startingPresenter = false;
    }

    /// <summary>
    /// Stop and ReleaseCamera run while the instance still counts as live. Raising _epoch after
    /// that makes any pending preparation drop out.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        ReleaseCamera();
        _disposed = true;
        ++_epoch;
        _recorder.EventRaised -= OnRecorderEvent;
        _presenter.StateChanged -= OnPresentationChanged;
    }

    /// <summary>
    /// A recording runs Idle, Preparing, Starting, Recording, Saving and back to Idle. Fail returns
    /// to Idle from any stage.
    /// </summary>
    private enum Stage { Idle, Preparing, Starting, Recording, Saving }
}
