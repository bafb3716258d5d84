/*
 * Runs one recorded presentation take through its phases: Preparing (limits, microphone and camera
 * permission, disk space, take file, camera start), Countdown (presenter started, one tick per
 * second), Starting (recorder told to roll, grace timer), Recording (periodic disk and camera
 * polls), Saving, then Saved or Failed and back to Idle. Each take gets an integer epoch token
 * that every continuation after an await and every timer callback compares with _epoch;
 * StartAsync, EndTake and Dispose bump it so stale work does nothing. Recorder events and timer
 * callbacks both go through the injected post delegate before touching state. EndTake stops timers
 * and the takeover, can discard the empty take file, and sets and announces the final phase.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides.Record;
using RALVALIA.Presentation.Slides.Share;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The recording state: it decides what is allowed and what the person should read.
/// </summary>
public sealed class RecordViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// If StartCameraAsync has not finished within this span, WaitAsync throws and the camera is
    /// treated as Unavailable.
    /// </summary>
    private static readonly TimeSpan CameraStartTimeout = TimeSpan.FromSeconds(15);

    private readonly IRecorder _recorder;
    private readonly IPresenter _presenter;
    private readonly IRecordDeck _deck;
    private readonly TimeProvider _time;
    /// <summary>
    /// Carries recorder events and timer callbacks onto the context that owns Phase; the default
    /// runs them inline on whatever thread raised them.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// When it returns true, the saved toast does not go away by itself; the default never waits.
    /// </summary>
    private readonly Func<bool> _resultsWait;
    /// <summary>
    /// Calls ExpireSavedToast when the saved toast runs out, which only moves a Saved phase back to
    /// Idle.
    /// </summary>
    private readonly ResultToastClock _toast;

    private RecordPhase _phase = RecordPhase.Idle;
    private IReadOnlyList<RecordProblem> _notices = [];
    private bool _confirmingStop;
    private DateTimeOffset? _startedAt;
    private DateTimeOffset? _stoppedAt;
    private bool _resultBelongsToCurrentDeck = true;
    private RecordLimits _limits = RecordLimits.Default;

    /// <summary>
    /// Generation counter. Each setup step and timer captures it and gives up once it has changed.
    /// </summary>
    private int _epoch;
    private string? _moviePath;
    /// <summary>
    /// True only while StartCameraAsync is awaited in Preparing, so Cancel knows a half-opened
    /// camera must be stopped.
    /// </summary>
    private bool _openingCamera;
    private bool _includeCamera;
    private bool _voiceTurns;
    /// <summary>
    /// Set once the camera is confirmed live in setup. It gates the bubble and mid-take camera-loss
    /// polling, and is cleared after CameraLost is reported so the notice comes once.
    /// </summary>
    private bool _cameraWasLive;
    /// <summary>
    /// Consecutive disk polls that found the camera not live; reset by any poll that finds it live.
    /// </summary>
    private int _cameraMissedPolls;
    /// <summary>
    /// Why a take ended early; it takes precedence over the dropped-frames note when RecordFinished
    /// builds the result.
    /// </summary>
    private RecordNote? _earlyNote;
    private IDisposable? _timer;
    /// <summary>
    /// True from the start of the countdown until GiveBackTheApp. It means the presenter and camera
    /// belong to this take and tells EndTake that StopRecording is still due.
    /// </summary>
    private bool _tookOver;
    private bool _disposed;

    public RecordViewModel(IRecorder recorder, IPresenter presenter, IRecordDeck deck,
        RecordViewModelOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(deck);
        _recorder = recorder;
        _presenter = presenter;
        _deck = deck;
        _time = options?.Time ?? TimeProvider.System;
        _post = options?.Post ?? (action => action());
        _resultsWait = options?.ResultsWaitForThePerson ?? (() => false);
        _toast = new ResultToastClock(_time, _post, ExpireSavedToast, 6);
        // Removed again in Dispose.
        _recorder.EventRaised += OnRecorderEvent;
    }

    /// <summary>Something worth saying out loud.</summary>
    public event Action<string>? Announcement;

    public RecordPhase Phase
    {
        get => _phase;
        private set
        {
            // Dependent properties are raised only when the phase really changed.
            if (SetProperty(ref _phase, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(OccupiesWindow));
                OnPropertyChanged(nameof(CanStart));
            }
        }
    }

    public IReadOnlyList<RecordProblem> Notices
    {
        get => _notices;
        private set => SetProperty(ref _notices, value);
    }

    public bool ConfirmingStop
    {
        get => _confirmingStop;
        private set => SetProperty(ref _confirmingStop, value);
    }

    public DateTimeOffset? StartedAt
    {
        get => _startedAt;
        private set => SetProperty(ref _startedAt, value);
    }

    public bool ResultBelongsToCurrentDeck
    {
        get => _resultBelongsToCurrentDeck;
        private set => SetProperty(ref _resultBelongsToCurrentDeck, value);
    }

    public bool IsBusy => _phase.IsBusy;

    public bool OccupiesWindow => _phase.OccupiesWindow;

    /// <summary>
    /// The single-instance rule: no new take while one is in flight.
    /// </summary>
    public bool CanStart => !_phase.IsBusy && _deck.CanRecord;

    public RecordLimits Limits => _limits;

    /// <summary>
    /// While anything is in flight the record owns Escape. While a failure that blocks
    /// starting is showing it owns Escape too, unless the person is typing.
    /// </summary>
    public bool HandlesEscape(bool typing)
    {
        // Example: Failed with a start-blocking problem gives true when typing is false and false
        // when typing is true, so a text field keeps its Escape. Idle, Saving and Saved always
        // give false.
        return _phase.Kind switch
        {
            RecordPhaseKind.Preparing or RecordPhaseKind.Countdown
                or RecordPhaseKind.Starting or RecordPhaseKind.Recording => true,
            RecordPhaseKind.Failed when _phase.Problem is { } problem
                => RecordCopy.BlocksStart(problem) && !typing,
            _ => false,
        };
    }

    /// <summary>
    /// The task is discarded; StartAsync catches its own failures other than cancellation.
    /// </summary>
    public void Start() => _ = StartAsync();

    /// <summary>
    /// Starts a recorded presentation. Nothing starts while a take is busy.
    /// </summary>
    public async Task StartAsync(bool includeCamera = true, bool voiceTurns = true)
    {
        if (_disposed || !CanStart)
        {
            return;
        }
        // New token for this take; any continuation of an older take now sees a mismatch.
        var token = ++_epoch;
        // Every per-take field is reset before Preparing so nothing from the previous result leaks
        // in, including ResultBelongsToCurrentDeck going back to true.
        _toast.Hide();
        Notices = [];
        ConfirmingStop = false;
        StartedAt = null;
        _stoppedAt = null;
        ResultBelongsToCurrentDeck = true;
        _earlyNote = null;
        _moviePath = null;
        _includeCamera = includeCamera;
        _voiceTurns = voiceTurns;
        _cameraWasLive = false;
        _cameraMissedPolls = 0;
        Phase = RecordPhase.Preparing;

        try
        {
            // LoadLimitsAsync falls back to defaults instead of failing, so a missing plan never
            // stops setup.
            _limits = await LoadLimitsAsync().ConfigureAwait(true);
            // Cancel, Dispose or a newer start during the await changes the epoch or the phase.
            if (token != _epoch || _phase.Kind != RecordPhaseKind.Preparing)
            {
                return;
            }
            // Setup chains CheckMicrophoneAsync to CheckCameraAsync to PrepareTakeAsync to
            // BeginCountdownAsync, so an exception at any step lands in this catch.
            await CheckMicrophoneAsync(token).ConfigureAwait(true);
        }
        catch (Exception cause) when (cause is not OperationCanceledException)
        {
            // Only a take that is still current and busy is failed; a cancelled or superseded one
            // is left as it is.
            if (token == _epoch && _phase.IsBusy)
            {
                EndTake(RecordPhase.Fail(RecordProblem.StartFailed), discardEmptyTake: true);
            }
        }
    }

    private async Task<RecordLimits> LoadLimitsAsync()
    {
        try
        {
            // The plan is asked for at 1280 by 720, the same size the recording is later started
            // with.
            var plan = await _deck.GetRecordPlanAsync(1280, 720);
            return plan is null ? RecordLimits.Default : RecordLimits.From(plan);
        }
        catch (Exception cause) when (cause is not OperationCanceledException)
        {
            return RecordLimits.Default;
        }
    }

    private async Task CheckMicrophoneAsync(int token)
    {
        // The microphone is required for every take. Undetermined triggers one prompt; Unavailable
        // and any unknown value end as MicrophoneUnavailable.
        switch (_recorder.MicrophoneAccess())
        {
            case RecordAccess.Granted:
                await CheckCameraAsync(token);
                break;
            case RecordAccess.Undetermined:
                var granted = await _recorder.RequestMicrophoneAsync();
                // Re-checked after the prompt, which can stay open long enough for a cancel or a
                // new start.
                if (token != _epoch || _phase.Kind != RecordPhaseKind.Preparing)
                {
                    return;
                }
                if (granted)
                {
                    await CheckCameraAsync(token);
                }
                else
                {
                    // Nothing exists yet to undo here, so Block is enough and EndTake is not
                    // needed.
                    Block(RecordProblem.MicrophoneDenied);
                }
                break;
            case RecordAccess.Denied:
                Block(RecordProblem.MicrophoneDenied);
                break;
            case RecordAccess.Unavailable:
            default:
                Block(RecordProblem.MicrophoneUnavailable);
                break;
        }
    }

    private async Task CheckCameraAsync(int token)
    {
        // With includeCamera false the permission check is skipped and setup goes straight to the
        // take.
        if (_includeCamera)
        {
            var access = _recorder.CameraAccess();
            if (access == RecordAccess.Undetermined)
            {
                var granted = await _recorder.RequestCameraAsync();
                if (token != _epoch || _phase.Kind != RecordPhaseKind.Preparing)
                {
                    return;
                }
                // A granted prompt becomes Granted and a refused one Denied; any other access
                // stays as it is and reports CameraUnavailable.
                access = granted ? RecordAccess.Granted : RecordAccess.Denied;
            }
            if (access != RecordAccess.Granted)
            {
                Block(access == RecordAccess.Denied
                    ? RecordProblem.CameraDenied : RecordProblem.CameraUnavailable);
                return;
            }
        }
        await PrepareTakeAsync(token);
    }

    private async Task PrepareTakeAsync(int token)
    {
        // Repeated because this step is reached directly after awaits in the earlier checks.
        if (token != _epoch || _phase.Kind != RecordPhaseKind.Preparing)
        {
            return;
        }
        // A recorder output that is still busy is caught before anything else is touched.
        if (_recorder.IsOutputBusy)
        {
            Block(RecordProblem.StartFailed);
            return;
        }
        // Before any hardware or file work, so a short disk cannot begin a movie it then
        // abandons as a corrupt partial file.
        if (!_limits.CanStart(_recorder.FreeBytesForNewTake()))
        {
            Block(RecordProblem.NotEnoughSpace);
            return;
        }
        // The take is named from the deck title and local time. Its path is kept in _moviePath so
        // later failures can discard the file or reveal its folder.
        if (!_recorder.TryMakeTake(RecordNaming.TakeName(_deck.DeckTitle, _time.GetLocalNow()),
                out var moviePath))
        {
            Block(RecordProblem.FolderUnavailable);
            return;
        }
        _moviePath = moviePath;
        if (_includeCamera)
        {
            _openingCamera = true;
            RecordCameraOutcome outcome;
            try
            {
                // The timeout runs on the injected TimeProvider. Any exception other than
                // OutOfMemoryException, timeout included, counts as Unavailable.
                outcome = await _recorder.StartCameraAsync().WaitAsync(CameraStartTimeout, _time);
            }
            catch (Exception cause) when (cause is not OutOfMemoryException)
            {
                outcome = RecordCameraOutcome.Unavailable;
            }
            // If Cancel ran meanwhile, it already stopped the camera and cleared _openingCamera,
            // so this simply returns.
            if (token != _epoch || _phase.Kind != RecordPhaseKind.Preparing)
            {
                return;
            }
            _openingCamera = false;
            if (outcome != RecordCameraOutcome.Live)
            {
                // A camera that is not live is stopped before failing, and EndTake discards the
                // take file made above.
                _recorder.StopCamera();
                EndTake(RecordPhase.Fail(outcome == RecordCameraOutcome.Denied
                    ? RecordProblem.CameraDenied : RecordProblem.CameraUnavailable),
                    discardEmptyTake: true);
                return;
            }
            _cameraWasLive = true;
        }
        await BeginCountdownAsync(token);
    }

    /// <summary>
    /// Every caller runs before a take file, camera or presenter exists. So this sets Failed and
    /// announces without EndTake's cleanup and without bumping the epoch.
    /// </summary>
    private void Block(RecordProblem problem)
    {
        Phase = RecordPhase.Fail(problem);
        Announce(RecordCopy.Title(problem));
    }

    private async Task BeginCountdownAsync(int token)
    {
        // _tookOver is set before the presenter starts, so any ending from here on stops the
        // presenter, camera and bubble.
        Phase = RecordPhase.InCountdown(_limits.CountdownSeconds);
        _tookOver = true;
        // The presented story is what is recorded.
        bool presenterStarted;
        try
        {
            var plan = await _deck.GetPresentPlanAsync();
            if (token != _epoch || _phase.Kind != RecordPhaseKind.Countdown)
            {
                return;
            }
            // The presenter runs on the record route with no audience window; what it presents is
            // what the frame source records.
            presenterStarted = await _presenter.StartAsync(new PresentRequest
            {
                Plan = plan,
                DeckTitle = _deck.DeckTitle,
                Route = PresentRoute.Record,
                VoiceTurns = _voiceTurns,
                ShowAudienceWindow = false,
                HasActiveOutput = true,
            });
        }
        catch (Exception cause) when (cause is not OperationCanceledException)
        {
            presenterStarted = false;
        }
        // If the take was ended during the await, EndTake already gave the app back before the
        // presenter was up, so a presenter that started late is stopped here.
        if (token != _epoch)
        {
            if (presenterStarted)
            {
                _presenter.Stop();
            }
            return;
        }
        // A refused or throwing presenter start fails the take, and EndTake discards the empty
        // file.
        if (!presenterStarted)
        {
            EndTake(RecordPhase.Fail(RecordProblem.StartFailed), discardEmptyTake: true);
            return;
        }
        // The bubble appears with the countdown, not on the very first frame, so the
        // audience never sees a recording spring into existence.
        if (_cameraWasLive)
        {
            _recorder.BubbleVisible = true;
        }
        Announce("Recording starts in " +
            _limits.CountdownSeconds.ToString(CultureInfo.InvariantCulture));
        _timer = Schedule(1, () => CountdownTick(token));
    }

    private void CountdownTick(int token)
    {
        if (token != _epoch || _phase.Kind != RecordPhaseKind.Countdown)
        {
            return;
        }
        // Example with CountdownSeconds 3: the start announces 3, the first tick moves to 2, the
        // second to 1, and the third rolls. With 1, the first tick rolls.
        var left = _phase.CountdownLeft;
        if (left > 1)
        {
            Phase = RecordPhase.InCountdown(left - 1);
            Announce((left - 1).ToString(CultureInfo.InvariantCulture));
            _timer = Schedule(1, () => CountdownTick(token));
            return;
        }
        // Rolling needs a live camera. If it was not ready the moment the count ended,
        // the recording would simply not be made; that cannot be allowed to be silent.
        if (_includeCamera && !_recorder.CameraIsLive)
        {
            EndTake(RecordPhase.Fail(RecordProblem.CameraNotReady), discardEmptyTake: true);
            return;
        }
        Phase = RecordPhase.Starting;
        // PrepareTakeAsync set the path before the countdown began; the pattern only narrows the
        // nullable.
        if (_moviePath is { } moviePath)
        {
            _recorder.StartRecording(new RecordStart(
                MoviePath: moviePath,
                Frames: _deck.FrameSource,
                Width: 1280,
                Height: 720,
                IncludeMicrophone: true,
                MicrophoneId: _deck.MicrophoneId,
                Title: "RALVALIA recording; captions use script text with estimated slide timing",
                Layout: RecordCameraLayout.Bubble,
                CaptionMode: RecordCaptionMode.EstimatedScript));
        }
        // Grace timer. RecordStarted cancels it; if it fires first, StartTimedOut fails the take.
        _timer = Schedule(_limits.StartGraceSeconds, () => StartTimedOut(token));
    }

    private void StartTimedOut(int token)
    {
        if (token != _epoch || _phase.Kind != RecordPhaseKind.Starting)
        {
            return;
        }
        // A take that never said it had started has produced nothing usable; the half
        // written movie must not stay behind as though it were one.
        EndTake(RecordPhase.Fail(RecordProblem.StartFailed, ParentFolder(_moviePath)),
            discardEmptyTake: true);
    }

    /// <summary>
    /// Cancel in setup. A take that is already rolling is left alone.
    /// </summary>
    public void Cancel()
    {
        // Only setup phases are cancelled; Starting, Recording and Saving ignore this call.
        switch (_phase.Kind)
        {
            case RecordPhaseKind.Preparing:
                // The pending PrepareTakeAsync sees the bumped epoch after its await and returns
                // without touching the camera again.
                if (_openingCamera)
                {
                    _openingCamera = false;
                    _recorder.StopCamera();
                }
                // Ends in Idle rather than Failed, so no failure is shown; the empty take file is
                // discarded if one was made.
                EndTake(RecordPhase.Idle, discardEmptyTake: true);
                break;
            case RecordPhaseKind.Countdown:
                // Nothing has been recorded, so the app goes back exactly as it was.
                EndTake(RecordPhase.Idle, discardEmptyTake: true);
                break;
        }
    }

    public void Escape(bool isRepeat = false)
    {
        // Key repeat is ignored so holding Escape does not flip the stop confirmation back and
        // forth.
        if (isRepeat)
        {
            return;
        }
        switch (_phase.Kind)
        {
            case RecordPhaseKind.Preparing or RecordPhaseKind.Countdown:
                Cancel();
                break;
            case RecordPhaseKind.Starting or RecordPhaseKind.Recording:
                // The first Escape asks to stop and a second withdraws the question; the take
                // itself is never stopped from here.
                ConfirmingStop = !_confirmingStop;
                break;
            // Only start-blocking failures are dismissed, unlike HandlesEscape this does not
            // consider typing.
            case RecordPhaseKind.Failed when _phase.Problem is { } problem
                && RecordCopy.BlocksStart(problem):
                Dismiss();
                break;
        }
    }

    public void KeepRecording() => ConfirmingStop = false;

    /// <summary>
    /// The stop shortcut: in setup it cancels, while recording it keeps what is down and
    /// stops now without asking.
    /// </summary>
    public bool HandleStopShortcut(bool isRepeat = false)
    {
        // Setup and live phases report the key as handled even on repeats, but only the first
        // press acts.
        switch (_phase.Kind)
        {
            case RecordPhaseKind.Preparing or RecordPhaseKind.Countdown:
                if (!isRepeat)
                {
                    Cancel();
                }
                return true;
            case RecordPhaseKind.Starting or RecordPhaseKind.Recording:
                if (!isRepeat)
                {
                    Stop();
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The person asked to leave the window while recording is possible. In setup it
    /// stops like Cancel; while live it asks first, because letting go ends the take.
    /// True when this view model handled the request itself.
    /// </summary>
    public bool HandleEndRequest()
    {
        switch (_phase.Kind)
        {
            case RecordPhaseKind.Preparing or RecordPhaseKind.Countdown:
                Cancel();
                return true;
            case RecordPhaseKind.Starting or RecordPhaseKind.Recording:
                ConfirmingStop = true;
                return true;
            // Reported as handled with no action, so the caller does nothing else while the movie
            // is being written.
            case RecordPhaseKind.Saving:
                return true;
            default:
                return false;
        }
    }

    public void Stop()
    {
        // Stop outside the live phases is ignored.
        if (_phase.Kind is not (RecordPhaseKind.Starting or RecordPhaseKind.Recording))
        {
            return;
        }
        ConfirmingStop = false;
        Finish();
    }

    private void Finish()
    {
        // The stop time is fixed here, so the saved duration leaves out the time spent finishing
        // the file.
        _stoppedAt = _time.GetUtcNow();
        CancelTimer();
        // Saving is set before StopRecording, so a RecordStopping or RecordStoppedEarly delivered
        // afterwards sees Saving and does not call Finish again.
        Phase = RecordPhase.Saving;
        _recorder.StopRecording();
        // _tookOver becomes false here, so a later EndTake does not call StopRecording a second
        // time.
        GiveBackTheApp();
        Announce("Saving your recording");
    }

    private void GiveBackTheApp()
    {
        if (!_tookOver)
        {
            return;
        }
        _tookOver = false;
        _presenter.Stop();
        _recorder.StopCamera();
        _recorder.BubbleVisible = false;
    }

    public void Dismiss()
    {
        // Only result phases are dismissed; busy phases have to go through Cancel or Stop.
        if (_phase.Kind is not (RecordPhaseKind.Failed or RecordPhaseKind.Saved))
        {
            return;
        }
        _toast.Hide();
        Phase = RecordPhase.Idle;
    }

    /// <summary>
    /// The saved toast waits while the person is reaching for its button.
    /// </summary>
    public void HoldSavedToast(bool holding)
    {
        if (_phase.Kind == RecordPhaseKind.Saved)
        {
            _toast.Hold(holding);
        }
    }

    private void ExpireSavedToast()
    {
        // An expiry after the result was dismissed or a new take started does nothing.
        if (_phase.Kind == RecordPhaseKind.Saved)
        {
            Phase = RecordPhase.Idle;
        }
    }

    /// <summary>The open deck was replaced; the result on screen is for that old movie.</summary>
    public void DeckDidChange()
    {
        // The flag goes down before Cancel ends any setup and Dismiss clears a shown result. A
        // take that is Starting, Recording or Saving continues, and its result is marked as not
        // belonging to the new deck.
        ResultBelongsToCurrentDeck = false;
        Cancel();
        Dismiss();
    }

    public void DismissNotice(RecordProblem problem)
    {
        // Absent problems cause no property change.
        if (_notices.Contains(problem))
        {
            Notices = [.. _notices.Where(n => n != problem)];
        }
    }

    public void RevealMovie()
    {
        // A Saved take reveals the movie; a Failed one reveals its Revealing path when it has one.
        if (_phase.Kind == RecordPhaseKind.Saved && _phase.Saved is { } saved)
        {
            _recorder.Reveal(saved.MoviePath);
        }
        else if (_phase.Kind == RecordPhaseKind.Failed && _phase.Revealing is not null)
        {
            _recorder.Reveal(_phase.Revealing);
        }
    }

    public void WatchMovie()
    {
        if (_phase.Kind == RecordPhaseKind.Saved && _phase.Saved is { } saved)
        {
            _recorder.Watch(saved.MoviePath);
        }
    }

    public void OpenSettings(RecordSettingsPane pane) => _recorder.OpenSettings(pane);

    // A movie writer reports from its own threads; Phase and its events must move on the
    // window that is watching them, one delivery behind rather than from the recorder's
    // thread.
    private void OnRecorderEvent(RecordEngineEvent recorderEvent) =>
        _post(() => Handle(recorderEvent));

    private void Handle(RecordEngineEvent recorderEvent)
    {
        // Events posted before Dispose unsubscribed can still arrive; they are dropped here.
        if (_disposed)
        {
            return;
        }
        switch (recorderEvent)
        {
            case RecordStarted:
                // RecordStarted only counts in Starting; one that arrives after the grace timer
                // already failed the take is ignored.
                if (_phase.Kind != RecordPhaseKind.Starting)
                {
                    return;
                }
                CancelTimer();
                Phase = RecordPhase.Recording;
                StartedAt = _time.GetUtcNow();
                Announce("Recording");
                // Disk polling starts with the current epoch and stops once the take ends.
                ScheduleDiskCheck(_epoch);
                // Warns when voice following is off and more than one slide is visible.
                if (!_presenter.State.VoiceFollow && _presenter.State.VisibleCount > 1)
                {
                    AddNotice(RecordProblem.VoiceOff);
                }
                break;

            case RecordStartFailed startFailed:
                // Also accepted in Saving: a stop asked for before the recorder confirmed starting
                // still ends as a failed start.
                if (_phase.Kind is RecordPhaseKind.Starting or RecordPhaseKind.Saving)
                {
                    EndTake(RecordPhase.Fail(startFailed.Problem,
                        ParentFolder(_moviePath)), discardEmptyTake: true);
                }
                break;

            case RecordStopping:
                // A recorder that starts stopping by itself takes the same path as a stop the
                // person asked for; in Saving the event is ignored.
                if (_phase.Kind is RecordPhaseKind.Recording or RecordPhaseKind.Starting)
                {
                    Finish();
                }
                break;

            case RecordStoppedEarly stopped:
                if (_phase.Kind is not (RecordPhaseKind.Recording or RecordPhaseKind.Starting))
                {
                    break;
                }
                // Sorting the early stop: MicrophoneUnavailable becomes a lost-microphone note;
                // DiskFull, or free bytes now below StopWithin, becomes a space note; any other
                // problem becomes a lost-camera note. Unknown free space counts as not short.
                var freeAfter = _moviePath is { } path ? _recorder.FreeBytes(path) : null;
                var stoppedForSpace = stopped.Problem == RecordProblem.DiskFull
                    || (freeAfter is { } free && free < _limits.StopWithin);
                _earlyNote = stopped.Problem == RecordProblem.MicrophoneUnavailable
                    ? RecordNote.StoppedMicrophoneLost
                    : stoppedForSpace ? RecordNote.StoppedForSpace : RecordNote.StoppedCameraLost;
                Finish();
                break;

            case RecordFinished finished:
                if (_phase.Kind is not (RecordPhaseKind.Saving or RecordPhaseKind.Recording))
                {
                    break;
                }
                // Duration runs from StartedAt to the stop time, or to now if the recorder
                // finished with no stop recorded; it is 0 if the take never reported starting.
                // Example: a stop 150 seconds after the start gives 150.
                var seconds = _startedAt is { } started
                    ? ((_stoppedAt ?? _time.GetUtcNow()) - started).TotalSeconds
                    : 0;
                var note = _earlyNote
                    ?? RecordCopy.NoteForDrops(finished.DroppedVideoFrames,
                        finished.DroppedAudioBuffers);
                // The movie is kept, so discarding is off.
                EndTake(RecordPhase.Done(new RecordSaved(finished.MoviePath, seconds,
                    note)), discardEmptyTake: false);
                break;

            case RecordFinishFailed finishFailed:
                if (_phase.Kind is RecordPhaseKind.Saving or RecordPhaseKind.Starting
                    or RecordPhaseKind.Recording)
                {
                    // NothingRecorded discards the empty take and offers no folder; every other
                    // finish failure keeps the file and offers its folder.
                    var nothingSaved = finishFailed.Problem == RecordProblem.NothingRecorded;
                    EndTake(RecordPhase.Fail(finishFailed.Problem,
                        nothingSaved ? null : ParentFolder(_moviePath)),
                        discardEmptyTake: nothingSaved);
                }
                break;
        }
    }

    private void EndTake(RecordPhase final, bool discardEmptyTake = false)
    {
        // Bump first so a timer that fired on this thread a moment ago cannot act on the
        // next phase; then the timer itself is stopped.
        _epoch++;
        CancelTimer();
        ConfirmingStop = false;
        // Still set only when the take ends before Finish ran, for example during the countdown or
        // in Starting.
        if (_tookOver)
        {
            _recorder.StopRecording();
        }
        GiveBackTheApp();
        // The file is discarded only when asked to and a take file was actually made.
        if (discardEmptyTake && _moviePath is { } path)
        {
            _recorder.DiscardEmptyTake(path);
        }
        Phase = final;
        switch (final.Kind)
        {
            case RecordPhaseKind.Saved:
                Announce("Your recording is saved.");
                // The toast goes away by itself only when there is no note to read and the person
                // is not being waited for.
                _toast.Show(goesByItself: final.Saved?.Note is null && !_resultsWait());
                break;
            case RecordPhaseKind.Failed when final.Problem is { } problem:
                Announce(RecordCopy.Title(problem));
                break;
        }
    }

    private void ScheduleDiskCheck(int token)
    {
        // One timer field serves the countdown, grace and disk timers; each phase uses at most
        // one, and the field always holds the newest.
        _timer = Schedule(_limits.DiskPollSeconds, () => DiskCheck(token));
    }

    private void DiskCheck(int token)
    {
        // Ends the polling chain once the take is no longer the current recording.
        if (token != _epoch || _phase.Kind != RecordPhaseKind.Recording
            || _moviePath is not { } path)
        {
            return;
        }
        // A camera that goes away mid-take is reported once it has stayed away for two
        // polls; the take itself goes on.
        if (_cameraWasLive && !_recorder.CameraIsLive)
        {
            // Example: the first poll without a camera counts 1 and the second counts 2 and adds
            // the notice. Because _cameraWasLive is then false, later polls reset the count and
            // the notice is not repeated.
            _cameraMissedPolls++;
            if (_cameraMissedPolls >= 2)
            {
                _cameraWasLive = false;
                AddNotice(RecordProblem.CameraLost);
            }
        }
        else
        {
            _cameraMissedPolls = 0;
        }
        // When free space cannot be read the level check is skipped, but polling goes on.
        if (_recorder.FreeBytes(path) is { } free)
        {
            // Low adds a notice once, since AddNotice skips duplicates. Critical stops now with a
            // space note and does not reschedule. Any other level clears DiskLow.
            var level = _limits.Level(free, _recorder.RecordedBytes(path));
            switch (level)
            {
                case RecordDiskLevel.Low:
                    AddNotice(RecordProblem.DiskLow);
                    break;
                case RecordDiskLevel.Critical:
                    _earlyNote = RecordNote.StoppedForSpace;
                    Finish();
                    return;
                default:
                    DismissNotice(RecordProblem.DiskLow);
                    break;
            }
        }
        // The timers fire once, so each poll schedules the next.
        ScheduleDiskCheck(token);
    }

    private void AddNotice(RecordProblem problem)
    {
        if (_notices.Contains(problem))
        {
            return;
        }
        // A new list is assigned so bindings see the change, and the notice is announced once.
        Notices = [.. _notices, problem];
        Announce(RecordCopy.NoticeText(problem));
    }

    private IDisposable Schedule(double seconds, Action fire)
    {
        // One-shot timer with no period, on the injected clock, with its callback posted like
        // recorder events.
        return _time.CreateTimer(_ => _post(fire), null, TimeSpan.FromSeconds(seconds),
            Timeout.InfiniteTimeSpan);
    }

    private void CancelTimer()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private static string? ParentFolder(string? moviePath)
    {
        // No take file yet means no folder to reveal.
        return moviePath is null ? null : Path.GetDirectoryName(moviePath);
    }

    private void Announce(string text) => Announcement?.Invoke(text);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // A take still in setup is cancelled; nothing has been recorded yet.
        if (_phase.Kind is RecordPhaseKind.Preparing or RecordPhaseKind.Countdown)
        {
            Cancel();
        }
        _disposed = true;
        // The bump makes any pending setup step or already-posted timer callback return without
        // acting.
        _epoch++;
        CancelTimer();
        _toast.Dispose();
        _recorder.EventRaised -= OnRecorderEvent;
    }
}
