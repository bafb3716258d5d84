/*
 * Runs a slide presentation as one state machine on the posting thread. StartAsync resets every
 * per-run field, checks the prompter's prerequisites when it is required, begins the live-slide
 * session, opens the audience window and attaches the speech sync client; Stop and Dispose take
 * these pieces down again. Each manual move goes through Navigate, which asks an attached engine
 * first and applies a locally resolved move after a short silence. Engine answers come through
 * OnEngineSlide, and both paths end in Move. Callbacks from the engine, the window, the live host
 * and the timers pass through the injected post delegate. Each one captures the epoch, and live
 * callbacks also capture the authority counter, so work from an earlier run or an earlier live
 * source returns without changing anything.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Core.Slides;
using RALVALIA.Presentation.Slides.Services;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// The presenting state machine, so the command (F5) and the GUI (Present in a
/// window) run through the same code. <see cref="IAudienceWindow"/> only draws
/// what this says and reports back the keys, the clicker and display hotplug.
///
/// <para>
/// Voice turns follow the in-process loop's outcomes; a manual move waits briefly
/// for the engine's answer and applies locally when it stays silent.
/// </para>
/// </summary>
public sealed partial class PresentViewModel : ObservableObject, IDisposable, IPresenter
{
    /// <summary>
    /// Label shown when the audience sees a window on this PC rather than a chosen display. It is
    /// set by MoveAudience(null), by ShowFullScreenHere and by the recovery after the projector is
    /// lost.
    /// </summary>
    private const string WindowTarget = "RALVALIA Audience window";

    /// <summary>
    /// Default audience label. It is set at start, when no display is picked, and after sharing
    /// stops or a local window is closed.
    /// </summary>
    private const string ThisScreenTarget = "This screen";

    /// <summary>
    /// Public name of the slides-only window. ShareBehindHint quotes the same name when it asks the
    /// speaker to share that window in a call.
    /// </summary>
    public const string ShareWindowName = "RALVALIA Audience";

    /// <summary>
    /// Shown for HintDuration by ShareSlides when no other audience-candidate display exists and
    /// the slides go to a window behind the presenter view.
    /// </summary>
    public const string ShareBehindHint =
        "The slides-only window is open behind this one. In your call, share “RALVALIA Audience”.";

    /// <summary>
    /// Other code compares _notice with this exact string to decide whether the mirroring notice
    /// may be cleared. ShowLicenceRefusal never overwrites it.
    /// </summary>
    private const string MirroredNotice =
        "Mirrored or shared presenter display · script hidden. Use a separate display for the reader.";

    /// <summary>
    /// Chosen at start when no slide after the first has a turn phrase, the run is a real
    /// presentation, and the deck has no letters or digits in its talk.
    /// </summary>
    private const string NoScriptStatus =
        "No script on these slides · presenting the slides alone";

    /// <summary>
    /// Returned by VoiceAttachedStatus while the sync client reports SlideHearing.Starting.
    /// </summary>
    public const string VoiceStartingStatus =
        "Voice follow is starting to listen · hands always work";

    /// <summary>
    /// Returned by VoiceAttachedStatus while the sync client reports SlideHearing.NotHearing.
    /// </summary>
    public const string VoiceNotHearingStatus =
        "Voice follow hears no microphone audio · hands always work";

    /// <summary>
    /// Used when no slide after the first has a turn phrase. It is also used when a prompt-only
    /// start ends with nothing attached.
    /// </summary>
    private const string AddWordsStatus =
        "Add the next slide’s opening words to use voice turns";

    /// <summary>
    /// Draws the audience output and supplies the display list plus two events. The constructor
    /// subscribes to both events and Dispose unsubscribes.
    /// </summary>
    private readonly IAudienceWindow _window;
    /// <summary>
    /// Null when the constructor got no sync host. Every use is null-guarded, and navigation then
    /// resolves locally.
    /// </summary>
    private readonly SlideSyncClient? _sync;

    /// <summary>
    /// Reports output that is still active outside this presentation, so ending
    /// stays available even when nothing is presenting.
    /// </summary>
    public Func<bool>? AdditionalOutputActive { get; set; }

    /// <summary>
    /// The sync client raises this on its own timing, so the work hops through _post. The status is
    /// recomputed there, and a publish happens only when the text differs. A repeated report of the
    /// same hearing state therefore causes no extra update. The report is ignored when not
    /// presenting, when voice is off, or after disposal.
    /// </summary>
    private void OnHearingChanged() =>
        _post(() =>
        {
            if (!_presenting || !_voice || _disposed)
                return;
            string status = VoiceAttachedStatus();
            if (status == _voiceStatus)
                return;
            _voiceStatus = status;
            Publish();
        });

    /// <summary>
    /// The single clock for timers, rehearsal durations, the Escape window and live snapshot
    /// timestamps, so a test clock drives all of them together.
    /// </summary>
    private readonly System.TimeProvider _time;
    /// <summary>
    /// Every timer callback and every external event runs through this delegate. The default runs
    /// the action inline on the calling thread.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Asked afresh at each voice decision rather than cached, so a permission change is picked up
    /// by the next start or toggle.
    /// </summary>
    private readonly Func<bool> _microphone;
    /// <summary>
    /// How long a manual move forwarded to the engine waits for an answer before applying locally;
    /// the default is 300 ms.
    /// </summary>
    private readonly TimeSpan _answerWait;

    private PresentRequest? _request;
    private PresentPlan _plan = new();
    private List<PresentSlide> _slides = new();
    private PresentState _state = new();
    private bool _presenting;
    private bool _rehearsing;
    private bool _hasOutput;
    /// <summary>
    /// A deck slide number, not a position in _slides. IndexOfVisible converts it to a position for
    /// the ordered list.
    /// </summary>
    private int _index;
    /// <summary>
    /// The number of click steps already revealed on the current slide. It runs from 0 to the
    /// slide's ClickSteps.
    /// </summary>
    private int _build;
    private bool _blackout, _white, _endConfirmation;
    private DateTimeOffset? _escapeAt; // a first Escape arms, a second within the window ends
    private bool _clickerPaused;
    /// <summary>
    /// _takeReleased is set when a closed prompter handed the live take back while the sync client
    /// stayed attached. ChangeVoiceAsync then does nothing.
    /// </summary>
    private bool _keyboardHelp, _voice, _prompterOpen, _takeReleased;
    private string _notice = null;
    private string _voiceStatus = "Voice turns ready · clicker always works";
    private string _audienceTarget = ThisScreenTarget;
    private bool _sharing;
    private string? _hint;
    private IDisposable? _hintTimer;
    private bool _presenterFullScreen, _changingVoice;
    private string? _targetDisplay, _audienceDisplay;
    /// <summary>
    /// Set when the projector disappears. It forces ScriptIsHidden to true until the speaker picks
    /// a display through MoveAudience or ShowFullScreenHere.
    /// </summary>
    private bool _recoveryRequiresRedaction;
    private DateTimeOffset? _startedAt;
    private string? _activeCueId;
    private bool _showRehearsalSummary;
    private DateTimeOffset? _visitStart;
    /// <summary>
    /// How the current slide was reached: "start", "manual", "voice" or "auto". Only voice and
    /// manual are counted as turns in the rehearsal rows.
    /// </summary>
    private string _arrival = "start";
    private readonly List<RehearsalValue> _rehearsal = new();
    /// <summary>
    /// Ids of cue cards already shown in this run. It is cleared at each start, and CuesOf marks
    /// these as retired unless one is currently open.
    /// </summary>
    private readonly HashSet<string> _retiredCues = new();

    /// <summary>
    /// Bumped by every presentation start, stop, replacement and teardown. Pending UI
    /// work captured under an older value cannot drive a later presentation; each of
    /// them also rechecks that the value is still current before touching a field.
    /// </summary>
    private int _epoch;

    private IDisposable? _autoAdvance;
    /// <summary>
    /// Identifies the state a pending auto-advance was armed for. A reschedule with reset false and
    /// an equal tuple keeps the existing timer and its original deadline.
    /// </summary>
    private (string SlideId, int Step, int SessionEpoch, int Authority, ulong ManualEpoch)? _autoAdvanceBinding;
    /// <summary>
    /// Incremented on every cancel. A callback already queued through _post then sees a different
    /// value and returns, even after its timer was disposed.
    /// </summary>
    private int _autoAdvanceGeneration;
    private IDisposable? _escapeTimer, _answerTimer;
    /// <summary>
    /// Every key-reclaim timer of this run; CancelTimers disposes them together.
    /// </summary>
    private readonly List<IDisposable> _reclaimTimers = new();
    /// <summary>
    /// The deferred local move for a manual request the engine has not answered yet. An engine
    /// answer, the silence timer or Stop clears it.
    /// </summary>
    private Func<(int, int)?>? _pendingLocal;
    private bool _suspendSent, _disposed;

    /// <summary>
    /// Optional document-side live session, taken from the options. It is used only while
    /// _liveUsingSync is false.
    /// </summary>
    private ISlideLiveSessionHost? _liveHost;
    /// <summary>
    /// _liveAck is the timer that acknowledges a finished reveal. _liveAckKey, "itemId:manualEpoch"
    /// or empty, stops the same entering item from being scheduled twice.
    /// </summary>
    private IDisposable? _liveAck;
    private string _liveAckKey = "";
    /// <summary>
    /// _liveUsingSync picks the live source: the sync client or the document host. _livePending
    /// stays true from entering a slide with live metadata until a snapshot applies.
    /// </summary>
    private bool _liveUsingSync, _livePending;
    /// <summary>
    /// Bumped at every handover between live sources and at EndLive. Live callbacks captured under
    /// an older value return without effect.
    /// </summary>
    private int _liveAuthority;
    /// <summary>
    /// _liveAutoTarget is the slide id an auto_enter was requested for through the document host.
    /// _liveAutoEpoch is the manual epoch at that request, which AcceptDocumentAutoSlide checks
    /// against.
    /// </summary>
    private string? _liveAutoTarget;
    private ulong _liveAutoEpoch;
    /// <summary>
    /// Holds the latest applied live snapshot. It answers which items are hidden, entering or
    /// paused.
    /// </summary>
    private readonly LivePresentationProjection _live = new();
    /// <summary>
    /// Both delegates are replaced from the options in InitializeLive. These defaults mean full
    /// motion and no focus colour.
    /// </summary>
    private Func<bool> _reduceMotion = () => false;
    private Func<ColorValue?> _liveFocusColor = () => null;

    /// <param name="sync">The live loop; null for a build with no speech engine — the
    /// clicker and the window still work then.</param>
    public PresentViewModel(IAudienceWindow window, ISlideSyncHost? sync = null,
        PresentViewModelOptions? options = null)
    {
        // Each option falls back on its own. With no options: the system clock, inline posting, a
        // microphone always allowed, and a 300 ms answer wait.
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        _time = options?.Time ?? TimeProvider.System;
        _post = options?.Post ?? (action => action());
        _microphone = options?.MicrophoneAuthorized ?? (() => true);
        _answerWait = options?.EngineAnswerWait ?? TimeSpan.FromMilliseconds(300);
        InitializeLive(options);
        _window.DisplaysChanged += OnDisplaysChanged;
        _window.ClosedByUser += OnWindowClosedByUser;
        // The engine's events are wired only when a host exists. Without one, the presentation
        // runs on the clicker and window alone.
        if (sync is not null)
        {
            _sync = new SlideSyncClient(sync);
            _sync.SlideReceived += OnEngineSlide;
            _sync.LiveReceived += OnLiveEvent;
            _sync.LiveSnapshotReceived += OnLiveSnapshot;
            _sync.HearingChanged += OnHearingChanged;
            _sync.ResumeRefused += OnResumeRefusedByLicence;
        }
    }

    public event Action<PresentState>? StateChanged;

    /// <summary>Raised on every slide or build change with who drove it.</summary>
    public event Action<SlideEvent>? SlideChanged;

    /// <summary>Opens the speaker's one correction path while hands/clicker remain
    /// available. The controller identifies the precise cause.</summary>
    public event Action<SlideVoiceRefusal>? PrompterActionRequired;

    /// <summary>
    /// SetProperty raises a change notification only when the new state differs from the stored
    /// one.
    /// </summary>
    public PresentState State
    {
        get => _state;
        private set => SetProperty(ref _state, value);
    }

    /// <summary>
    /// Passes through the window's current display list.
    /// </summary>
    public IReadOnlyList<PresentDisplay> Displays => _window.Displays;

    public event Action? DisplaysChanged;

    /// <summary>
    /// Rebuilt from the plan on every read, for whatever slide is current at that moment.
    /// </summary>
    public IReadOnlyList<PresentCueItem> Cues => CuesOf(_index);
    /// <summary>
    /// Exposes the live list, which FinishRehearsalVisit keeps sorted by SlideNumber.
    /// </summary>
    public IReadOnlyList<RehearsalValue> RehearsalResults => _rehearsal;
    public IReadOnlyList<PresentSlide> Slides => _slides;

    /// <summary>Stop ran while startup was still awaiting — distinct from a
    /// refusal; ends silently (no notice, no error surface).</summary>
    public bool EndedWhileStarting { get; private set; }

    /// <summary>Specific refusal for the last Present click — non-null means no
    /// presentation started; the speaker fixes it and tries Present again.</summary>
    public SlideVoiceRefusal? PrompterStartProblem { get; private set; }

    /// <summary>
    /// Checks in a fixed order, and the first failure wins: no engine, the engine's own
    /// voice-access refusal, no spoken script, a script that must stay hidden, the microphone, then
    /// prompter availability. An already open prompter counts as available. Returns null only when
    /// every check passes.
    /// </summary>
    private async Task<SlideVoiceRefusal?> PrompterProblemAsync(
        CancellationToken cancellationToken)
    {
        if (_sync == null)
            return new SlideVoiceRefusal("Prompter unavailable",
                "Reopen RALVALIA after its speech engine is ready.", false);

        var access = await _sync.CheckVoiceAccessAsync(cancellationToken)
            .ConfigureAwait(true);
        if (access is not null)
            return access;

        if (!HasSpokenScript)
            return new SlideVoiceRefusal("Add a script to use the prompter",
                "Open the slide’s speaker notes and enter the words you will say.", false);

        if (ScriptIsHidden(_window.Displays))
            return new SlideVoiceRefusal("The prompter is hidden on this display",
                "Stop mirroring your screen to keep the script private.", false);

        if (!_microphone())
            return new SlideVoiceRefusal("Microphone access is off",
                "Allow RALVALIA to use your microphone in Windows Settings, then try Present again.",
                false);

        return _prompterOpen || _sync.CanShowPrompter
            ? null
            : new SlideVoiceRefusal("The prompter is unavailable",
                "Finish the current reading, then try Present again.", false);
    }

    /// <summary>
    /// Stop runs first so nothing stays presenting; then the reason is recorded. Stop never touches
    /// PrompterStartProblem, so the reason survives until the next StartAsync.
    /// </summary>
    private bool RefusePrompterStart(SlideVoiceRefusal reason)
    {
        Stop();
        PrompterStartProblem = reason;
        return false;
    }

    /// <summary>
    /// Used when the epoch moved during an await: a Stop or a teardown arrived while startup was
    /// waiting.
    /// </summary>
    private bool EndedDuringStart()
    {
        EndedWhileStarting = true;
        return false;
    }

    /// <param name="request">The route and device already chosen in Present.</param>
    /// <returns>
    /// <c>true</c> = presenting; <c>false</c> = nothing started — the speaker gets a
    /// clean nothing-started and fixes it.
    /// </returns>
    public async Task<bool> StartAsync(PresentRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        EndedWhileStarting = false;
        PrompterStartProblem = null;
        // Both outcome properties are already reset above, so a refused call never leaves a
        // previous problem visible.
        if (_presenting || _disposed || request.Plan.Slides.Count == 0)
            return false;
        // The epoch of this run. After each await it is compared again, and a mismatch means a
        // Stop or teardown happened meanwhile.
        int token = ++_epoch;
        // The prompter is mandatory here, so the start fails if it cannot open. The audience
        // window is then held back until the end of StartAsync.
        bool needsStrip = request.RequirePrompter && request.VoiceTurns;
        _request = request;
        _plan = request.Plan;
        _slides = request.Plan.Slides.ToList();
        // The requested start must be the deck number of a visible slide. With visible deck
        // numbers 1, 3 and 5, a request for 3 starts at 3. A request for 4 or for -1 starts at 1.
        _index = request.StartSlideIndex >= 0
                 && _slides.Any(slide => slide.SlideIndex == request.StartSlideIndex)
            ? request.StartSlideIndex
            : _slides[0].SlideIndex;
        _build = 0;
        _blackout = _white = _endConfirmation = _keyboardHelp = _recoveryRequiresRedaction = false;
        _escapeAt = null;
        _notice = null;
        _activeCueId = null;
        _retiredCues.Clear();
        _showRehearsalSummary = false;
        _voice = false;
        _prompterOpen = false;
        _takeReleased = false;
        _suspendSent = false;
        _clickerPaused = false;
        _targetDisplay = null;
        _audienceDisplay = null;
        _audienceTarget = ThisScreenTarget;
        _presenterFullScreen = false;
        _sharing = false;
        ClearHint();
        _rehearsing = request.Rehearse;
        _hasOutput = request.HasActiveOutput;
        _startedAt = _time.GetUtcNow();
        // Set before the first await so a Stop arriving during startup is honoured; Stop returns
        // early while _presenting is false.
        _presenting = true;
        try
        {
            // Prerequisites are checked before any window opens, so a refused start shows the
            // audience nothing.
            if (needsStrip)
            {
                var problem = await PrompterProblemAsync(cancellationToken)
                    .ConfigureAwait(true);
                if (token != _epoch || !_presenting)
                    return EndedDuringStart();
                if (problem is not null)
                    return RefusePrompterStart(problem);
            }

            // Live slides start before the audience window opens. A failure here only sets a
            // notice and does not stop the start.
            await BeginLiveAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Stop only if this run is still current; a newer start must not be torn down. The
            // cancellation is then passed on to the caller.
            if (token == _epoch)
                Stop();
            throw;
        }
        if (token != _epoch || !_presenting)
            return EndedDuringStart();
        // Results of a previous rehearsal stay readable until a new rehearsal begins.
        if (_rehearsing)
            _rehearsal.Clear();

        // Without a required strip, the audience window opens now. With one, it opens at the end,
        // only after the prompter is up.
        if (request.ShowAudienceWindow && !request.Rehearse && !needsStrip)
            OpenAudience(request);
        BeginRehearsalVisit("start");
        ScheduleAutoAdvance();
        SetVoiceStatusForStart(request);
        Publish();
        SlideChanged?.Invoke(new SlideEvent(_index, 0, SlideEventReason.Start));

        // Voice attachment happens after the first publish, so the speaker already sees the slide
        // while the script is prepared.
        if (needsStrip || WantsVoice(request))
        {
            if (_sync is not null)
            {
                bool promptsOnAnyScript = PromptsOnAnyScript(request);
                // Prompt-only means the prompter is the sole reason to attach: there are no turn
                // phrases and no live metadata to follow.
                bool promptOnly = promptsOnAnyScript && !EarlierVoiceGate;
                _voiceStatus = "Preparing the slide script…";
                Publish();
                bool attached;
                try
                {
                    // Live control passes to the sync client before attaching, so live events
                    // during the attach come from the source that will own them.
                    BeginNativeLiveAttach();
                    attached = await _sync.AttachAsync(
                            _plan, request.PlanJson, _index, true, cancellationToken)
                        .ConfigureAwait(true);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure other than cancellation just means not attached, and the deck
                    // keeps working by hand.
                    attached = false;
                }
                catch (OperationCanceledException)
                {
                    if (token == _epoch)
                        Stop();
                    throw;
                }
                // If the run ended during the attach, the else branch detaches the now orphaned
                // attachment.
                if (token == _epoch && _presenting)
                {
                    if (attached && promptsOnAnyScript)
                    {
                        // The prompter opens only when the script may be shown. In a prompt-only
                        // run without a visible prompter there is nothing left to follow, so the
                        // client detaches.
                        bool promptVisible = !ScriptIsHidden(_window.Displays)
                                             && OpenPrompter(token);
                        if (!promptVisible && promptOnly)
                        {
                            _sync.Detach();
                            attached = false;
                        }
                        else if (promptVisible)
                        {
                            ReclaimKeysSoon(afterOpen: true);
                        }
                    }
                    // A required strip that failed refuses the whole start. The engine's own
                    // refusal is preferred over the generic reasons.
                    if (needsStrip && (!attached || !_prompterOpen))
                    {
                        var problem = _sync.Refusal
                            ?? (ScriptIsHidden(_window.Displays)
                                ? new SlideVoiceRefusal("The prompter is hidden on this display",
                                    "Stop mirroring your screen to keep the script private.",
                                    false)
                                : new SlideVoiceRefusal("The prompter could not start",
                                    "Check the speech engine and selected microphone in RALVALIA, then try Present again.",
                                    false));
                        return RefusePrompterStart(problem);
                    }
                    // When not attached, this hands live slides back to the document host.
                    await AfterLiveAttachAsync(attached).ConfigureAwait(true);
                    if (token != _epoch || !_presenting)
                        return EndedDuringStart();
                    _voice = attached;
                    // Status after the attach: the hearing state when attached, then a licence
                    // refusal, then the add-words hint for prompt-only runs, otherwise a generic
                    // failure.
                    _voiceStatus = attached
                        ? VoiceAttachedStatus()
                        : ShowLicenceRefusal()
                            ? LicenceRefusedStatus
                            : promptOnly
                                ? AddWordsStatus
                                : "Voice follow could not start. Finish the current reading and try again.";
                    Publish();
                }
                else if (attached)
                {
                    _sync.Detach();
                }
            }
        }

        if (needsStrip)
        {
            if (token != _epoch || !_presenting)
                return EndedDuringStart();
        }
        // The deferred audience window for required-strip runs. It opens only once the prompter
        // checks have passed.
        if (needsStrip && request.ShowAudienceWindow && !request.Rehearse)
            OpenAudience(request);
        return true;
    }

    /// <summary>
    /// Voice is wanted when turns are requested, there is something to follow or a prompter to
    /// show, the microphone is allowed, and this is not a rehearsal.
    /// </summary>
    private bool WantsVoice(PresentRequest request) =>
        request.VoiceTurns
        && (EarlierVoiceGate || PromptsOnAnyScript(request))
        && _microphone()
        && !request.Rehearse;

    /// <summary>True when the plan has voice turns or live metadata to follow.</summary>
    private bool EarlierVoiceGate => HasVoiceTurns || HasLiveMetadata;

    /// <summary>True when any slide after the first carries a turn phrase.</summary>
    private bool HasVoiceTurns =>
        _slides.Skip(1).Any(slide => slide.TurnPhrase is not null);

    /// <summary>Whether the deck carries any words for the prompter to read.</summary>
    private bool HasSpokenScript =>
        !string.IsNullOrEmpty(_plan.Talk) && _plan.Talk.Any(char.IsLetterOrDigit);

    /// <summary>A real presentation with an audience window on any route but
    /// <see cref="PresentRoute.Record"/>, outside rehearsal.</summary>
    private static bool RunsAsPresent(PresentRequest request) =>
        !request.Rehearse
        && request.Route != PresentRoute.Record
        && request.ShowAudienceWindow;

    /// <summary>
    /// The prompter can show the talk only on a real presentation with voice turns, a spoken
    /// script, a sync client able to show it, and a script that may be shown.
    /// </summary>
    private bool PromptsOnAnyScript(PresentRequest request) =>
        _sync is { CanShowPrompter: true }
        && RunsAsPresent(request)
        && request.VoiceTurns
        && HasSpokenScript
        && !ScriptIsHidden(_window.Displays);

    /// <summary>
    /// Only a running, non-rehearsal presentation hides the script. Projector-loss redaction always
    /// hides it. Otherwise the display safety verdict counts only when an audience window was
    /// requested.
    /// </summary>
    private bool ScriptIsHidden(IReadOnlyList<PresentDisplay> displays) =>
        _presenting && !_rehearsing
        && (_recoveryRequiresRedaction
            || (PresentDisplaySafety.MustHideScript(displays, _targetDisplay)
                && _request?.ShowAudienceWindow == true));

    /// <summary>
    /// The first matching rule wins. For example, a denied microphone shows the Settings message
    /// even on a deck with no turn phrases.
    /// </summary>
    private void SetVoiceStatusForStart(PresentRequest request)
    {
        if (!request.VoiceTurns && request.RequirePrompter)
        {
            _voiceStatus = "Manual slides · use the arrow keys";
            return;
        }
        if (_sync is null)
        {
            _voiceStatus = "Voice turns are unavailable in this build";
            return;
        }
        if (!_microphone())
        {
            _voiceStatus = "Voice turns off: allow the microphone in Settings";
            return;
        }
        if (!HasVoiceTurns)
        {
            _voiceStatus = RunsAsPresent(request) && !HasSpokenScript
                ? NoScriptStatus
                : AddWordsStatus;
            return;
        }
        if (!request.VoiceTurns || request.Rehearse)
        {
            _voiceStatus = "Voice turns off · clicker always works";
            return;
        }
        _voiceStatus = "Voice turns ready · clicker always works";
    }

    public const string VoiceReadyStatus = "Voice follow ready · hands always work";

    public const string LicenceRefusedStatus = "Voice follow needs a license · clicker always works";
    /// <summary>
    /// A null client, or any hearing value other than the two named ones, reads as ready.
    /// </summary>
    private string VoiceAttachedStatus() => _sync?.Hearing switch
    {
        SlideHearing.Starting => VoiceStartingStatus,
        SlideHearing.NotHearing => VoiceNotHearingStatus,
        _ => VoiceReadyStatus
    };

    /// <summary>
    /// The close callback is bound to this run's epoch, so a strip closing after a later start is
    /// ignored.
    /// </summary>
    private bool OpenPrompter(int token)
    {
        try
        {
            _prompterOpen = _sync?.ShowPrompter(() => OnPrompterClosed(token)) ?? false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Opening the strip must never fail a presentation start.
            _prompterOpen = false;
        }
        return _prompterOpen;
    }

    /// <summary>
    /// Reclaim delays in milliseconds: three tries after the prompter opens, two after it closes.
    /// </summary>
    private static readonly int[] ReclaimAfterOpenMilliseconds = [600, 1600, 3200];
    private static readonly int[] ReclaimAfterCloseMilliseconds = [300, 1200];

    /// <summary>Restore keyboard focus once the prompter's activation has settled.</summary>
    private void ReclaimKeysSoon(bool afterOpen)
    {
        int token = _epoch;
        foreach (int milliseconds in afterOpen ? ReclaimAfterOpenMilliseconds : ReclaimAfterCloseMilliseconds)
            _reclaimTimers.Add(Schedule(
                TimeSpan.FromMilliseconds(milliseconds),
                () =>
                {
                    if (token != _epoch || !_presenting || _disposed || (afterOpen && !_prompterOpen))
                        return;
                    // A failed focus grab is dropped; the next scheduled try may still succeed.
                    try { _window.ReclaimKeys(); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                }));
    }

    /// <summary>The prompter closed — by the speaker or because its bridge went away.
    /// Voice follow ends with it, so turns never run with no strip left to see why.</summary>
    private void OnPrompterClosed(int token)
    {
        _post(() =>
        {
            if (token != _epoch || !_presenting || !_prompterOpen)
                return; // already ended, already closed, or not this presentation's event
            EndVoiceFollowOfThePrompter();
            Publish();
        });
    }

    /// <summary>Ends the voice-follow arming of a strip that is no longer on screen,
    /// leaving the deck fully working by hand.</summary>
    private void EndVoiceFollowOfThePrompter()
    {
        _prompterOpen = false;
        _voice = false;
        _voiceStatus = "Voice turns off · clicker always works";
        // When live slides run through the sync client and it accepts releasing the take, the
        // client stays attached for live control and only voice ends. Otherwise it detaches fully.
        if (_liveUsingSync && HasLiveMetadata && _sync?.ReleaseTake() is true)
        {
            _takeReleased = true;
            ReclaimKeysSoon(afterOpen: false);
            return;
        }
        _sync?.Detach();
        ReclaimKeysSoon(afterOpen: false);
    }

    // ---------- lifecycle ----------

    public void Stop()
    {
        if (!_presenting)
            return;
        // The epoch bump comes first, so every pending callback and in-flight start sees itself as
        // stale.
        _epoch++;
        CancelTimers();
        // The last visit is finished before _rehearsing is cleared, because FinishRehearsalVisit
        // records nothing outside a rehearsal.
        FinishRehearsalVisit();
        bool wasRehearsing = _rehearsing;
        _presenting = false;
        _rehearsing = false;
        _endConfirmation = false;
        _escapeAt = null;
        _white = _blackout = false;
        _activeCueId = null;
        _suspendSent = false; // the engine is told "resume" by ending, not by being silenced
        _pendingLocal = null;
        // The status line changes only if voice was on, so a start refusal's status stays readable
        // after Stop.
        if (_voice)
            _voiceStatus = "Voice turns off · clicker always works";
        _voice = false;
        _prompterOpen = false;
        _takeReleased = false;
        _sync?.Detach();
        EndLive();
        _window.Hide();
        _sharing = false;
        ClearHint();
        _presenterFullScreen = false;
        // The summary appears only after a rehearsal that recorded at least one visit.
        _showRehearsalSummary = wasRehearsing && _rehearsal.Count > 0;
        Publish();
    }

    // ---------- navigation (UI mirrors of the keys) ----------

    public void Next() => Navigate("next", null);

    /// <summary>
    /// Previous from build 0 lands on the previous visible slide at build 0, not at its last build.
    /// </summary>
    public void Previous() => Navigate("previous", null);

    public void First() => Navigate("first", null);

    public void Last() => Navigate("last", null);

    /// <summary>A deck slide number — outlines and jumps speak deck numbering.</summary>
    public void GoTo(int slideIndex) => Navigate("goto", slideIndex);

    /// <summary>Plan-panel navigation: lands on slide <paramref name="slideIndex"/> at
    /// build 0; a jump to the slide already shown does nothing.</summary>
    public void JumpToSlide(int slideIndex)
    {
        if (_presenting && !_disposed && slideIndex != _index)
            GoTo(slideIndex);
    }

    /// <summary>Digits 1-9: goes to visible slide <paramref name="number"/> —
    /// the logical position in the show, not the deck's own numbering, so hiding
    /// slides never renumbers what the speaker can see.</summary>
    public void GoToVisible(int number)
    {
        if (number >= 1 && number <= _slides.Count)
            GoTo(_slides[number - 1].SlideIndex);
    }

    /// <summary>Single decision point for every manual move.</summary>
    private void Navigate(string op, int? target)
    {
        if (!_presenting || _disposed)
            return;

        // A manual move supersedes any automatic live advance still awaiting its slide.
        _liveAutoTarget = null;
        // Next first finishes the current slide's remaining live items.
        if (op == "next" && (_live.HasHiddenItems || _live.EnteringItem is not null) && LiveMatchesCurrentSlide)
        {
            SendLiveNext();
            return;
        }
        // Resolution is deferred so a delayed local move uses the state at the moment it applies.
        Func<(int, int)?> local = () => Resolve(op, target);
        var sync = _sync;
        // Only an attached engine is asked first. With no engine, or when the engine refuses to
        // send, the move applies at once.
        if (sync is not null && sync.IsAttached)
        {
            // A GoTo without a target sends the current slide.
            bool sent = op switch
            {
                "next" => sync.Next(),
                "previous" => sync.Previous(),
                "first" => sync.First(),
                "last" => sync.Last(),
                _ => sync.GoTo(target ?? _index)
            };
            if (sent)
            {
                // The engine may stay silent; the local move then applies after a short wait.
                _pendingLocal = local;
                // Only the latest request keeps a silence timer, and a new request replaces the
                // earlier pending move.
                _answerTimer?.Dispose();
                int token = _epoch;
                _answerTimer = Schedule(_answerWait, () => OnEngineSilent(token));
                return;
            }
        }
        ApplyLocal(local(), SlideEventReason.Manual);
    }

    /// <summary>The engine never answered this manual request: move now.</summary>
    private void OnEngineSilent(int token)
    {
        if (token != _epoch || !_presenting || _pendingLocal is null)
            return;
        var move = _pendingLocal;
        _pendingLocal = null;
        ApplyLocal(move(), SlideEventReason.Manual);
    }

    /// <param name="target">The requested slide as a DECK number (outlines, jumps);
    /// <c>null</c> for nth navigation that must go through visible order.</param>
    private (int Index, int Build)? Resolve(string op, int? target)
    {
        // Positions come from visible order, so hidden slides are skipped. Example: visible deck
        // numbers 1, 4 and 6, current 4 with ClickSteps 2 and build 2: next gives (6, 0), previous
        // gives (4, 1).
        var slide = CurrentSlide;
        int visible = IndexOfVisible(_index);

        switch (op)
        {
            case "next":
                if (_build < slide.ClickSteps)
                    return (_index, _build + 1);
                if (visible + 1 >= _slides.Count)
                    return null; // the last slide's last beat — nothing to move to
                return (_slides[visible + 1].SlideIndex, 0);

            case "previous":
                if (_build > 0)
                    return (_index, _build - 1);
                if (visible <= 0)
                    return null;
                return (_slides[visible - 1].SlideIndex, 0);

            case "first":
                return (_slides[0].SlideIndex, 0);

            case "last":
                return (_slides[_slides.Count - 1].SlideIndex, 0);

            default: // "goto" — target is a DECK slide number
                // A goto for a deck number that is not in the visible list resolves to null and so
                // does nothing.
                return target is int goal && _slides.Any(s => s.SlideIndex == goal)
                    ? (goal, 0)
                    : null; // not a real visible slide — a hidden one is never a target
        }
    }

    private void ApplyLocal((int Index, int Build)? move, SlideEventReason reason)
    {
        // A null move does nothing, whether it comes from the deck's ends or from an unknown
        // target.
        if (move is not { } m || !_presenting)
            return;
        Move(m.Index, m.Build, reason == SlideEventReason.Voice ? "voice" : "manual",
            reason);
    }

    /// <summary>The in-process loop's decision — on its OWN clock tick, which is why
    /// this hops to <see cref="_post"/>.</summary>
    private void OnEngineSlide(SlideEvent slide)
    {
        // The epoch and authority are captured on the engine's thread when the answer arrives. If
        // either changed before the post runs, the answer belonged to an earlier run or live
        // source.
        int session = _epoch;
        int authority = _liveAuthority;
        _post(() =>
        {
            if (session != _epoch || authority != _liveAuthority || !_presenting
                || _disposed
                || !_slides.Any(s => s.SlideIndex == slide.Index))
                return;
            _answerTimer?.Dispose(); // the engine answered — the silence timer is moot
            _answerTimer = null;
            _pendingLocal = null; // a pending local move is superseded by the engine's word
            // The engine's build is clamped to the slide's own click steps.
            int builds = _slides[IndexOfVisible(slide.Index)].ClickSteps;
            // Example: the engine reports build 5 on a slide with ClickSteps 3, and the slide
            // shows build 3.
            Move(slide.Index, Math.Min(slide.Build, builds),
                slide.Reason == SlideEventReason.Voice ? "voice" : "manual",
                slide.Reason);
        });
    }

    private void Move(int index, int build, string arrival, SlideEventReason reason,
        bool liveAlreadyEntered = false)
    {
        // The order matters. The rehearsal visit is finished while _index still names the old
        // slide, because FinishRehearsalVisit reads CurrentSlide. Then the index changes, any open
        // cue closes without its own publish, and the new visit begins.
        bool changedSlide = index != _index;
        if (changedSlide || build != _build)
            CancelEscape(); // navigation itself forgets a pending end confirmation
        if (changedSlide)
        {
            FinishRehearsalVisit();
            _index = index;
            CloseCueCard();
            BeginRehearsalVisit(arrival);
        }
        _build = build;
        // The slide is entered for live only after _build is set. A build change alone does not
        // re-enter.
        if (changedSlide)
            EnterLiveSlide(liveAlreadyEntered);
        // A slide or build change always restarts the authored delay from its full length.
        ScheduleAutoAdvance(true);
        Publish();
        SlideChanged?.Invoke(new SlideEvent(_index, _build, reason));
    }

    /// <summary>Schedules the explicit bounded advance authored for this slide.
    /// The callback rechecks presentation epoch, slide and lower build before acting.</summary>
    private void ScheduleAutoAdvance(bool reset = true)
    {
        double seconds;
        // A missing, non-finite, zero or negative delay cancels any pending advance. A live slide
        // that still has work also blocks it.
        if (!_presenting
            || LiveBlocksAutoAdvance
            || CurrentSlide.AdvanceAfterSeconds is not { } delay
            || !double.IsFinite(seconds = delay)
            || seconds <= 0)
        {
            CancelAutoAdvance();
            return;
        }
        string slideId = CurrentSlide.SlideId;
        int step = _build;
        int token = _epoch;
        bool liveBound = IsCurrentLiveManaged;
        int authority = liveBound ? _liveAuthority : 0;
        ulong manualEpoch = liveBound ? _live.ManualEpoch : 0UL;
        var binding = (slideId, step, token, authority, manualEpoch);
        // A keyboard reveal is not a new document state; the original deadline stays.
        if (!reset && _autoAdvance is not null && _autoAdvanceBinding is { } existing
            && existing == binding)
            return;
        CancelAutoAdvance();
        _autoAdvanceBinding = binding;
        int generation = _autoAdvanceGeneration;
        // The delay is capped at 86,400 seconds (one day) before it is handed to the timer.
        _autoAdvance = Schedule(
            TimeSpan.FromSeconds(Math.Min(seconds, 86_400)),
            () =>
            {
                if (generation != _autoAdvanceGeneration)
                    return;
                // The callback acts only if the same run, slide, build and live state still hold.
                // It then cancels itself so the binding no longer matches.
                if (token != _epoch || (liveBound && authority != _liveAuthority)
                    || !_presenting || CurrentSlide.SlideId != slideId || _build != step
                    || (IsCurrentLiveManaged && _live.ManualEpoch != manualEpoch))
                    return;
                CancelAutoAdvance();
                if (LiveBlocksAutoAdvance)
                    return;
                // A cover, an open cue or a pending end skips this advance without rescheduling.
                // Lifting the cover, CloseCue or CancelEnd schedules it again.
                if (_blackout || _white || _activeCueId is not null || _endConfirmation)
                    return;
                // A slide managed by live slides asks the live source to advance instead of moving
                // locally.
                if (IsCurrentLiveManaged)
                {
                    RequestLiveAutoAdvance();
                    return;
                }
                Next();
            });
    }

    private void CancelAutoAdvance()
    {
        // The bump makes an already posted callback from the old timer return before it acts.
        _autoAdvanceGeneration++;
        _autoAdvance?.Dispose();
        _autoAdvance = null;
        _autoAdvanceBinding = null;
    }

    public void SetBlackout(bool on)
    {
        // Covering leaves the advance timer running; its callback returns while a cover is up.
        if (!_presenting || _blackout == on)
            return;
        bool clearing = _blackout && !on;
        _blackout = on;
        AfterCoverChange(clearing, "blackout");
    }

    public void SetWhiteScreen(bool on)
    {
        if (!_presenting || _white == on)
            return;
        bool clearing = _white && !on;
        _white = on;
        AfterCoverChange(clearing, "white");
    }

    /// <summary>Tells the engine about the cover and restarts the authored advance
    /// once the cover is lifted.</summary>
    private void AfterCoverChange(bool uncovered, string why)
    {
        // The reason string goes to the engine with a suspend or resume. Only lifting a cover
        // restarts the advance, with a fresh full delay.
        TellEngineAboutCover(why);
        if (uncovered)
            ScheduleAutoAdvance();
        Publish();
    }

    /// <summary>Keeps the engine suspended exactly while a cover or an open cue card
    /// is shown.</summary>
    private void TellEngineAboutCover(string why)
    {
        // Blackout, white screen and an open cue share one suspend flag. Example: blackout on,
        // then white on, sends one suspend; both off sends one resume.
        bool shouldSuspend = _blackout || _white || _activeCueId is not null;
        if (shouldSuspend == _suspendSent)
            return;
        _suspendSent = shouldSuspend;
        _sync?.Suspend(shouldSuspend, why);
    }

    /// <summary>Shows an APPROVED cue card for this slide. Ignored during
    /// rehearsal.</summary>
    public void ShowCue(string cueId)
    {
        if (!_presenting || _rehearsing)
            return;
        // Only approved cues of the current slide can open. An unknown or unapproved id is
        // ignored.
        var cue = Cues.FirstOrDefault(c => c.Id == cueId && c.Approved);
        if (cue is null)
            return;
        _activeCueId = cue.Id;
        // Opening a cue retires it for the rest of the run. Showing a second cue replaces the
        // first without a resume in between.
        _retiredCues.Add(cue.Id);
        TellEngineAboutCover("cue");
        Publish();
    }

    /// <summary>The next unretired approved cue card on this slide.</summary>
    public void ShowNextCue()
    {
        // Takes the first approved cue in plan order that is not retired.
        var next = Cues.FirstOrDefault(c => c.Approved && !c.Retired);
        if (next is not null)
            ShowCue(next.Id);
    }

    public void CloseCue()
    {
        // The advance is rescheduled from its full delay, because its callback skipped while the
        // cue was open.
        if (_activeCueId is null)
            return;
        CloseCueCard();
        ScheduleAutoAdvance();
        Publish();
    }

    /// <summary>Internal close without UI publish — used when other navigation
    /// already changes state, so callers see exactly one state update.</summary>
    private void CloseCueCard()
    {
        // Resumes the engine if no cover is still shown.
        if (_activeCueId is null)
            return;
        _activeCueId = null;
        TellEngineAboutCover("cue");
    }

    /// <summary>
    /// Active means the cue is open now. Retired means it was shown earlier in this run and is not
    /// the open one.
    /// </summary>
    private List<PresentCueItem> CuesOf(int slideIndex) => _plan.Cues
        .Where(c => c.SlideIndex == slideIndex
                    // "imagine" cues are never listed for presenting.
                    && !string.Equals(c.Cue.Kind, "imagine", StringComparison.OrdinalIgnoreCase))
        .Select(c => new PresentCueItem(
            c.Cue.Id, c.Cue.Kind, c.Cue.Title, c.Cue.Approved,
            c.Cue.Id == _activeCueId,
            _retiredCues.Contains(c.Cue.Id) && c.Cue.Id != _activeCueId)
        { Choices = c.Cue.Choices })
        .ToList();

    /// <summary>The prompter's title-bar control asks; this checks the current
    /// prerequisites and only turns voice follow on when it really started.</summary>
    public async Task ToggleVoiceAsync()
    {
        // A second toggle while one is still awaiting is dropped rather than queued.
        if (_changingVoice)
            return;
        _changingVoice = true;
        try { await ChangeVoiceAsync().ConfigureAwait(true); }
        finally { _changingVoice = false; }
    }

    /// <summary>Specific strip problem → one-line notice, manual status line and the
    /// <see cref="PrompterActionRequired"/> event.</summary>
    private void RequestPrompterAction(SlideVoiceRefusal problem)
    {
        // The notice joins the title and the line. The status falls back to manual slides, and the
        // controller is told through the event.
        _notice = problem.Title + " " + problem.Line;
        _voiceStatus = "Manual slides · use the arrow keys";
        Publish();
        PrompterActionRequired?.Invoke(problem);
    }

    private async Task ChangeVoiceAsync()
    {
        if (!_presenting || _rehearsing)
            return;
        // Turning off is immediate and needs no checks. Turning on repeats a start's prerequisites
        // when the strip is required.
        bool needsStrip = _request?.RequirePrompter == true;
        if (_sync is null)
        {
            if (needsStrip)
                RequestPrompterAction(new SlideVoiceRefusal("Prompter unavailable",
                    "Reopen RALVALIA after its speech engine is ready.", false));
            return;
        }
        // After the take was handed back, the strip owns voice control, so a toggle here does
        // nothing.
        if (_takeReleased)
            return; // control moved to the strip
        if (_voice)
        {
            _voice = false;
            _sync.Voice(false);
            _voiceStatus = "Voice turns off · clicker always works";
            Publish();
            return;
        }

        // Turning on is the riskier direction: start only after the SAME prerequisites
        // a presentation start checks, and never announce something that then did not happen.
        int token = _epoch;
        if (needsStrip)
        {
            var problem = await PrompterProblemAsync(CancellationToken.None)
                .ConfigureAwait(true);
            if (token != _epoch || !_presenting)
                return;
            if (problem is not null)
            {
                RequestPrompterAction(problem);
                return;
            }
        }
        if (!_microphone())
        {
            _voiceStatus = "Voice turns off: allow the microphone in Settings";
            Publish();
            return;
        }
        // Already attached but silent: voice is switched on in place without a new attach.
        if (_sync.IsAttached)
        {
            _voice = !_voice;
            _sync.Voice(_voice);
            _voiceStatus = _voice ? VoiceAttachedStatus() : "Voice turns off · clicker always works";
            Publish();
            return;
        }
        _voiceStatus = "Preparing the slide script…";
        Publish();
        bool attached;
        try
        {
            BeginNativeLiveAttach();
            // No cancellation token is used. A run that ends during the attach is caught by the
            // epoch check below.
            attached = await _sync.AttachAsync(_plan, _request?.PlanJson, _index, true,
                default).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            attached = false;
        }
        if (token != _epoch || !_presenting)
        {
            // The attach finished after the presentation ended, so the attachment is released.
            if (attached)
                _sync.Detach(); // the presentation ended while it attached
            return;
        }
        if (attached && needsStrip)
        {
            // Never "attached" while the strip stays closed. Open it before publishing
            // the state, so the status the speaker then sees is already true.
            if (ScriptIsHidden(_window.Displays) || !OpenPrompter(token))
            {
                _sync.Detach();
                attached = false;
                _notice = "The reading strip could not open. Finish the current reading and try again.";
            }
            else
            {
                ReclaimKeysSoon(afterOpen: true);
            }
        }
        await AfterLiveAttachAsync(attached).ConfigureAwait(true);
        if (token != _epoch || !_presenting)
            return;
        _voice = attached;
        // A required strip that did not come up becomes a prompter action rather than a status
        // line.
        if (!attached && needsStrip)
        {
            RequestPrompterAction(_sync.Refusal
                ?? new SlideVoiceRefusal("The prompter could not start",
                    "Check the speech engine and selected microphone in RALVALIA, then try again.",
                    false));
            return;
        }
        _voiceStatus = attached
            ? VoiceAttachedStatus()
            : ShowLicenceRefusal()
                ? LicenceRefusedStatus
                : "Voice follow could not start. Finish the current reading and try again.";
        Publish();
    }

    /// <summary>The engine refused to resume for a licence reason: the status line
    /// says so.</summary>
    private void OnResumeRefusedByLicence()
    {
        // Only acts while presenting and when the client really holds a refusal.
        if (!_presenting || !ShowLicenceRefusal())
            return;
        _voiceStatus = LicenceRefusedStatus;
        Publish();
    }

    /// <summary>Copies the gate's refusal into the visible notice. Returns whether
    /// there was a refusal.</summary>
    private bool ShowLicenceRefusal()
    {
        // Returns false with no change when the client holds no refusal. Otherwise the notice
        // becomes the title alone, or the title and line when a line exists.
        var refusal = _sync?.Refusal;
        if (refusal is null)
            return false;
        // The mirrored-display notice outranks any refusal.
        if (_notice != MirroredNotice)
            _notice = string.IsNullOrEmpty(refusal.Line)
                ? refusal.Title
                : $"{refusal.Title} {refusal.Line}";
        return true;
    }

    // ---------- Escape and the end ----------

    public bool HasActiveOutput => _hasOutput || (AdditionalOutputActive?.Invoke() ?? false);

    private void CancelEscape()
    {
        // Disposing the timer and clearing the time together disarm a pending first Escape.
        _escapeTimer?.Dispose();
        _escapeTimer = null;
        _escapeAt = null;
    }

    /// <summary>The one rule for ending: a first Escape ARMS,
    /// a second — within the window — really ends.</summary>
    public void RequestEnd(bool fromEscape)
    {
        if (!_presenting && !HasActiveOutput)
            return;

        var now = _time.GetUtcNow();
        // PresentEndPolicy chooses the action. Confirm shows the end confirmation, End stops, and
        // ArmEscape records the time and starts a three-second window.
        switch (PresentEndPolicy.Decide(
            fromEscape,
            _endConfirmation,
            _escapeAt,
            now,
            HasActiveOutput))
        {
            case PresentEndAction.Confirm:
                _endConfirmation = true;
                _escapeAt = null;
                break;
            case PresentEndAction.End:
                _escapeAt = null;
                // Stop publishes itself, so this case returns before the shared publish below.
                Stop();
                return;
            case PresentEndAction.ArmEscape:
                _escapeAt = now;
                _escapeTimer?.Dispose();
                var armed = now;
                _escapeTimer = Schedule(
                    TimeSpan.FromSeconds(3),
                    () =>
                    {
                        // The time of this arming is the timer's identity. A later Escape re-arms
                        // with a new time and makes this callback stale.
                        if (_escapeAt != armed)
                            return; // re-armed since — this timer is stale
                        _escapeAt = null; // the window closed; the next Escape arms again
                        Publish();
                    });
                break;
        }
        Publish();
    }

    /// <summary>The deliberate end: the second Escape and the
    /// visible End button are the same command.</summary>
    public void ConfirmEnd()
    {
        // Stop returns early when nothing is presenting, so this then only clears the flag without
        // publishing.
        _endConfirmation = false;
        Stop();
    }

    public void CancelEnd()
    {
        _endConfirmation = false;
        _escapeAt = null;
        // The advance skipped while the confirmation was shown, so it starts again with a full
        // delay.
        ScheduleAutoAdvance();
        Publish();
    }

    // ---------- audience windows ----------

    private void OpenAudience(PresentRequest request)
    {
        // Only the Projector route picks a display. Fallback order: the requested candidate, any
        // candidate, the primary display, the first display. Other routes leave the target null,
        // label this screen and show no window.
        var displays = _window.Displays;
        // Only the Projector route picks a display; the chosen one comes first.
        var target = request.Route == PresentRoute.Projector
            ? displays.FirstOrDefault(d => d.Id == request.DisplayId && d.IsAudienceCandidate)
              ?? displays.FirstOrDefault(d => d.IsAudienceCandidate)
              ?? displays.FirstOrDefault(d => d.IsPrimary)
              ?? (displays.Count > 0 ? displays[0] : null)
            : null;
        _targetDisplay = target?.Id;
        _audienceTarget = target is null ? ThisScreenTarget : target.Title;
        _audienceDisplay = _targetDisplay;
        // The mirroring check runs even when no display was picked.
        if (PresentDisplaySafety.MustHideScript(displays, _targetDisplay))
            _notice = MirroredNotice;
        if (_audienceDisplay is not null)
            _window.Show(_audienceDisplay);
    }

    public void ShareSlides()
    {
        if (!_presenting || _rehearsing)
            return;

        // Pressing again withdraws the slides-only window.
        if (_sharing || (_targetDisplay is null && _window.IsShown))
        {
            StopSharing();
            return;
        }
        // A chosen audience display stays as it is, and sharing does nothing.
        if (_targetDisplay is not null)
            return; // an existing audience display stays as it is

        _sharing = true;
        // The slides go to the first other candidate display when there is one. Otherwise they go
        // to a window behind the presenter view, with the share hint.
        var other = _window.Displays.FirstOrDefault(d => d.IsAudienceCandidate);
        if (other is not null)
        {
            MoveAudience(other.Id);
            ShowHint($"The slides are on {other.Title}. Share slides again takes them down.");
            return;
        }

        MoveAudience(null);
        ShowHint(ShareBehindHint);
    }

    private void StopSharing()
    {
        _sharing = false;
        _targetDisplay = null;
        _audienceDisplay = null;
        _audienceTarget = ThisScreenTarget;
        // The mirroring notice is cleared only if the displays no longer require hiding once no
        // target is chosen.
        if (_notice == MirroredNotice
            && !PresentDisplaySafety.MustHideScript(_window.Displays, null))
            _notice = null;
        ClearHint();
        _window.Hide();
        Publish();
    }

    private void ShowHint(string line)
    {
        // A new hint replaces the old one and its timer. The reference check lets only the latest
        // hint's timer clear it.
        _hintTimer?.Dispose();
        _hint = line;
        int token = _epoch;
        _hintTimer = Schedule(
            HintDuration,
            () =>
            {
                // A newer hint — or a stop that ended the presentation — owns the
                // display now.
                if (token != _epoch || !ReferenceEquals(_hint, line))
                    return;
                _hint = null;
                _hintTimer = null;
                Publish();
            });
        Publish();
    }

    private void ClearHint()
    {
        _hintTimer?.Dispose();
        _hintTimer = null;
        _hint = null;
    }

    /// <summary>
    /// How long ShowHint keeps a hint before its timer clears it.
    /// </summary>
    public static readonly TimeSpan HintDuration = TimeSpan.FromSeconds(6);

    public void ToggleFullScreen()
    {
        if (!_presenting)
            return;
        // Only flips the flag for the published state; the windows are not touched here.
        _presenterFullScreen = !_presenterFullScreen;
        Publish();
    }

    /// <summary>The presenter's own display; the primary display is the fallback
    /// when no display is marked as the presenter's.</summary>
    private static string? OwnDisplayId(IReadOnlyList<PresentDisplay> displays) =>
        (displays.FirstOrDefault(d => d.IsPresenter)
         ?? displays.FirstOrDefault(d => d.IsPrimary))?.Id;

    public void MoveAudience(string? displayId)
    {
        if (!_presenting || _rehearsing)
            return;
        PresentDisplay? target = null;
        // A null id means a window on this PC. A non-null id must name an audience candidate, or
        // nothing changes.
        if (displayId is not null)
        {
            target = _window.Displays.FirstOrDefault(d => d.Id == displayId && d.IsAudienceCandidate);
            if (target is null)
                return; // not an audience candidate; refuse rather than guess
        }
        _targetDisplay = target?.Id;
        _audienceDisplay = _targetDisplay;
        _audienceTarget = target?.Title ?? WindowTarget;
        // An explicit choice by the speaker ends projector-loss redaction and clears any notice.
        _recoveryRequiresRedaction = false;
        _notice = null;
        _window.Show(_audienceDisplay);
        Publish();
    }

    public void ShowFullScreenHere()
    {
        if (!_presenting || _rehearsing)
            return;
        string? own = OwnDisplayId(_window.Displays);
        // Nothing happens when no own display can be found.
        if (own is null)
            return;
        // The target stays null, so ScriptIsHidden checks the displays with no chosen projector.
        _targetDisplay = null;
        _audienceDisplay = own;
        _audienceTarget = WindowTarget;
        _recoveryRequiresRedaction = false;
        _notice = null;
        _window.Show(own);
        Publish();
    }

    /// <summary>Shows a user-closed audience window again — only while the
    /// presentation still runs.</summary>
    public void ShowAudienceAgain()
    {
        if (!_presenting || _rehearsing)
            return;
        // Reopens on the last bound display, or as a plain window when that is null.
        _window.Show(_audienceDisplay);
        _notice = null;
        Publish();
    }

    private void OnDisplaysChanged()
    {
        _post(() =>
        {
            // The display list is forwarded even when nothing is presenting, so pickers refresh.
            DisplaysChanged?.Invoke();
            if (!_presenting || _rehearsing)
            {
                Publish();
                return;
            }
            var displays = _window.Displays;
            // The chosen projector vanished: the audience moves to a window and the script stays
            // hidden until a display is chosen again.
            if (_targetDisplay is { } dp && displays.All(d => d.Id != dp))
            {
                // Losing the projector moves the audience to a window on this PC
                // and keeps the script hidden until a separate display is chosen.
                _targetDisplay = null;
                _audienceDisplay = null;
                _recoveryRequiresRedaction = true;
                _audienceTarget = WindowTarget;
                _notice = "Projector disconnected · audience moved to a window. "
                    + "Your script stays hidden; reconnect a separate display to resume.";
                _window.Show(null);
            }
            else
            {
                // With no chosen projector, an audience window whose display vanished is rebound
                // to the presenter's own display.
                if (_targetDisplay is null && _audienceDisplay is { } shown
                    && displays.All(d => d.Id != shown))
                {
                    // The display of the audience window went away: keep the audience
                    // bound to a display that still exists.
                    _audienceDisplay = OwnDisplayId(displays);
                    _window.Show(_audienceDisplay);
                }
                if (PresentDisplaySafety.MustHideScript(displays, _targetDisplay))
                {
                    // The recovery notice outranks the mirroring one, so it is not replaced here.
                    if (!_recoveryRequiresRedaction)
                        _notice = MirroredNotice;
                }
                else if (_notice == MirroredNotice)
                {
                    _notice = null;
                }
            }
            Publish();
        });
    }

    /// <summary>The speaker closed the audience window: a local slides-only window
    /// simply goes away; otherwise the speaker is told how to bring it back.</summary>
    private void OnWindowClosedByUser()
    {
        _post(() =>
        {
            if (!_presenting)
                return;
            // A local window or a shared window closes quietly outside rehearsal. During
            // rehearsal, and for a window on a chosen display, the speaker gets a notice.
            if (_audienceDisplay is null || _sharing)
            {
                if (!_rehearsing)
                {
                    if (_sharing)
                    {
                        _targetDisplay = null;
                        _audienceDisplay = null;
                    }
                    _audienceTarget = ThisScreenTarget;
                    _sharing = false;
                    ClearHint();
                    Publish();
                    return;
                }
            }
            _notice = "The audience window is closed. Show it again to continue.";
            Publish();
        });
    }

    /// <summary>Marks the clicker paused while this program is inactive; only
    /// affects a presentation that is already running.</summary>
    public void SetAppActive(bool active)
    {
        if (!_presenting)
            return;
        // Nothing else is gated on this flag here; it only reaches the published state.
        _clickerPaused = !active;
        Publish();
    }

    public void DismissNotice()
    {
        _notice = null;
        Publish();
    }

    /// <summary>
    /// Replaces any notice, including the mirroring and recovery ones.
    /// </summary>
    public void SetNotice(string text)
    {
        _notice = text;
        Publish();
    }

    public void ToggleKeyboardHelp()
    {
        // Toggles even outside a presentation; StartAsync resets it to off.
        _keyboardHelp = !_keyboardHelp;
        Publish();
    }

    public void DismissRehearsalSummary()
    {
        _showRehearsalSummary = false;
        Publish();
    }

    private void BeginRehearsalVisit(string arrival)
    {
        if (!_rehearsing)
            return;
        // Starts timing the slide just entered and remembers how it was reached.
        _visitStart = _time.GetUtcNow();
        _arrival = arrival;
    }

    /// <summary>Adds the elapsed visit using the clock captured when it began.</summary>
    private void FinishRehearsalVisit()
    {
        if (!_rehearsing || _visitStart is not { } start)
            return;
        _visitStart = null;
        var slide = CurrentSlide;
        // The elapsed time is clamped at zero, so a clock that steps back adds nothing.
        double elapsed = Math.Max(0, (_time.GetUtcNow() - start).TotalSeconds);
        // One row per slide id, created on the first visit. SlideNumber is the deck index plus
        // one. Example: visits of 10 s (manual) and 5 s (voice) give 15 s, 2 visits, 1 manual turn
        // and 1 voice turn.
        var row = _rehearsal.FirstOrDefault(r => r.SlideId == slide.SlideId) ?? new RehearsalValue
        {
            SlideId = slide.SlideId, SlideNumber = _index + 1, Title = slide.Title
        };
        row.Seconds += elapsed;
        row.Visits++;
        if (_arrival == "voice") row.VoiceTurns++;
        if (_arrival == "manual") row.ManualTurns++;
        // The row is removed and added again, then the list is re-sorted, so results stay in slide
        // order.
        _rehearsal.RemoveAll(r => r.SlideId == slide.SlideId);
        _rehearsal.Add(row);
        _rehearsal.Sort((a, b) => a.SlideNumber.CompareTo(b.SlideNumber));
    }

    // ---------- helpers ----------

    private PresentSlide CurrentSlide =>
        _slides.Count == 0 ? new PresentSlide() : _slides[Math.Max(0, IndexOfVisible(_index))];

    /// <summary>
    /// Returns position 0 for an unknown deck number, so callers cannot tell it apart from the
    /// first slide.
    /// </summary>
    private int IndexOfVisible(int deckIndex)
    {
        for (int i = 0; i < _slides.Count; i++)
            if (_slides[i].SlideIndex == deckIndex)
                return i;
        return 0;
    }

    /// <summary>What the NEXT build click will do when it waits for spoken words.
    /// Null when there is nothing to name.</summary>
    private string? NextBuildStatus(PresentSlide slide)
    {
        // Only the beats a click steps through (onClick/onWords).
        var builds = _plan.Builds
            .Where(b => b.SlideIndex == slide.SlideIndex
                        && b.Trigger is "onClick" or "onWords")
            .ToList();
        // The build count indexes the next clickable beat. Example: beats [onClick, onWords "next
        // step"] at build 1 name the phrase, and at build 2 give null.
        if (_build >= builds.Count)
            return null;
        var next = builds[_build];
        // Only a word-triggered beat with a word offset and a non-empty phrase gets a status.
        if (next.Trigger != "onWords"
            || next.BeatWordOffset is not int || next.BeatPhrase.Length == 0)
            return null;
        return $"Next build on “{next.BeatPhrase}” · clicker always works";
    }

    /// <summary>
    /// A one-shot timer on the injected clock. Its callback runs through _post, so fired work lands
    /// on the same thread as everything else.
    /// </summary>
    private IDisposable Schedule(TimeSpan due, Action fire) =>
        _time.CreateTimer(_ => _post(fire), null, due, Timeout.InfiniteTimeSpan);

    private void CancelTimers()
    {
        // The hint timer and the live acknowledgement timer are left to ClearHint and EndLive.
        CancelAutoAdvance();
        _escapeTimer?.Dispose();
        _answerTimer?.Dispose();
        _escapeTimer = _answerTimer = null;
        foreach (var timer in _reclaimTimers)
            timer.Dispose();
        _reclaimTimers.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Stop runs before the disposed flag is set, then the timers are cancelled and the event
        // handlers are removed.
        Stop();
        _disposed = true;
        CancelTimers();
        _window.DisplaysChanged -= OnDisplaysChanged;
        _window.ClosedByUser -= OnWindowClosedByUser;
        DisposeLive();
        _sync?.Dispose();
    }

    private bool HasLiveMetadata
    {
        get
        {
            var metadata = _plan.Live;
            // True only for an object whose options.enabled is not literally false, and whose
            // slides array holds at least one slide with a non-empty live.items array.
            if (metadata is not { ValueKind: JsonValueKind.Object })
                return false;
            if (metadata.Value.TryGetProperty("options", out var options)
                && options.ValueKind == JsonValueKind.Object
                && options.TryGetProperty("enabled", out var enabled)
                && enabled.ValueKind == JsonValueKind.False)
                return false;
            return metadata.Value.TryGetProperty("slides", out var slides)
                && slides.ValueKind == JsonValueKind.Array
                && slides.EnumerateArray().Any(slide =>
                    slide.ValueKind == JsonValueKind.Object
                    && slide.TryGetProperty("live", out var live)
                    && live.ValueKind == JsonValueKind.Object
                    && live.TryGetProperty("items", out var items)
                    && items.ValueKind == JsonValueKind.Array
                    && items.GetArrayLength() > 0);
        }
    }

    /// <summary>
    /// Slide ids are compared case-insensitively with the snapshot's slide.
    /// </summary>
    private bool LiveMatchesCurrentSlide =>
        _live.Current is { } snapshot
        && string.Equals(snapshot.SlideId, CurrentSlide.SlideId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Managed means at least one non-static element or effect on the current slide's snapshot.
    /// </summary>
    private bool IsCurrentLiveManaged =>
        LiveMatchesCurrentSlide
        && _live.Current is { } snapshot
        && (snapshot.Elements.Any(item => !item.IsStatic)
            || snapshot.Effects.Any(effect => !effect.IsStatic));

    /// <summary>
    /// Blocks while live is pending, while an automatic target is awaited, or while the current
    /// managed slide still hides, enters or pauses an item.
    /// </summary>
    private bool LiveBlocksAutoAdvance =>
        _livePending || _liveAutoTarget is not null
        || (IsCurrentLiveManaged && (_live.HasHiddenItems || _live.EnteringItem is not null
                                     || _live.AutomationPaused));

    private void InitializeLive(PresentViewModelOptions? options)
    {
        _liveHost = options?.LiveSession;
        _reduceMotion = options?.ReduceMotion ?? (() => false);
        _liveFocusColor = options?.LiveFocusColor ?? (() => null);
        // The document host's events are subscribed once here and removed in DisposeLive.
        if (_liveHost is not null)
            _liveHost.JsonEvent += OnDocumentLiveJson;
    }

    private async Task BeginLiveAsync(CancellationToken cancellationToken)
    {
        int session = _epoch;
        _live.Clear();
        _liveAutoTarget = null;
        // A new authority is taken for this run, and live starts out pending only when the plan
        // has live metadata.
        _liveAuthority++;
        _liveUsingSync = false;
        _livePending = HasLiveMetadata;
        if (!_livePending || _liveHost is null)
            return;
        // A failed begin sets a notice only if the same run is still presenting.
        if (!await _liveHost.BeginAsync(CurrentSlide.SlideId, _reduceMotion(), cancellationToken)
                .ConfigureAwait(true)
            && session == _epoch && _presenting)
            _notice = "Live slides could not start. Reopen this presentation and try again.";
    }

    private async Task AfterLiveAttachAsync(bool attached)
    {
        _liveUsingSync = attached;
        // When the attach failed, live moves back to the document host under a new authority and
        // begins again at the current slide.
        if (!attached && HasLiveMetadata && _liveHost is not null)
        {
            _liveAuthority++;
            _liveAck?.Dispose(); _liveAck = null; _liveAckKey = "";
            _live.Clear(); _liveAutoTarget = null;
            _livePending = HasLiveMetadata;
            ScheduleAutoAdvance(reset: false);
            await _liveHost.BeginAsync(CurrentSlide.SlideId, _reduceMotion(), default).ConfigureAwait(true);
        }
        else if (attached)
        {
            // An attached client gets the current motion preference.
            _sync?.LiveReduceMotion(_reduceMotion());
        }
    }

    /// <summary>Hands live slide control to the sync client before it attaches.</summary>
    private void BeginNativeLiveAttach()
    {
        // Bumping the authority drops anything the document host still has in flight, and the
        // pending flag holds automatic advance until the client reports.
        _liveUsingSync = true;
        _liveAuthority++;
        _liveAck?.Dispose(); _liveAck = null; _liveAckKey = "";
        _live.Clear(); _liveAutoTarget = null;
        _livePending = HasLiveMetadata;
        ScheduleAutoAdvance(reset: false);
        Publish();
    }

    private void OnDocumentLiveJson(string json)
    {
        // Ignored while the sync client owns live. A snapshot parse is tried before an event
        // parse.
        if (_liveUsingSync)
            return;
        if (SlideLiveProtocol.TryParseSnapshot(json, out var snapshot))
            QueueLiveSnapshot(snapshot, fromSync: false);
        else if (SlideLiveProtocol.TryParseEvent(json, out var item))
            QueueLiveEvent(item, fromSync: false);
    }

    private void OnLiveSnapshot(LiveEngineSnapshot snapshot) =>
        QueueLiveSnapshot(snapshot, fromSync: true);

    private void QueueLiveSnapshot(LiveEngineSnapshot snapshot, bool fromSync)
    {
        int session = _epoch;
        int authority = _liveAuthority;
        // The source is checked on receipt and again after posting, because a handover can happen
        // in between.
        if (_liveUsingSync != fromSync)
            return;
        _post(() =>
        {
            if (session != _epoch || authority != _liveAuthority || _liveUsingSync != fromSync || !_presenting || _disposed)
                return;
            // A snapshot for another slide is accepted only as the awaited automatic move of the
            // document host.
            if (!string.Equals(snapshot.SlideId, CurrentSlide.SlideId, StringComparison.OrdinalIgnoreCase)
                && !AcceptDocumentAutoSlide(snapshot, fromSync))
                return;
            var previous = _live.Current;
            // Computed before Apply because Apply updates the projection's manual epoch.
            bool manualMove = snapshot.ManualEpoch > _live.ManualEpoch;
            if (!_live.Apply(snapshot, _time.GetUtcNow())) return;
            CancelEscapeAfterLiveMove(previous, manualMove);
            _livePending = false;
            ScheduleLiveCompletion();
            ScheduleAutoAdvance(reset: false);
            Publish();
        });
    }

    private void OnLiveEvent(LiveEngineEvent item) => QueueLiveEvent(item, fromSync: true);

    private void QueueLiveEvent(LiveEngineEvent item, bool fromSync)
    {
        int session = _epoch;
        int authority = _liveAuthority;
        if (_liveUsingSync != fromSync)
            return;
        _post(() =>
        {
            var previous = _live.Current;
            if (session != _epoch || authority != _liveAuthority || _liveUsingSync != fromSync || !_presenting || _disposed
                || !_live.Apply(item, _time.GetUtcNow()))
                return;
            // A reveal completing on its own never disarms a pending Escape.
            if (item.Reason != "completion")
                CancelEscapeAfterLiveMove(previous, item.Reason == "manual");
            ScheduleLiveCompletion();
            ScheduleAutoAdvance(reset: false);
            Publish();
        });
    }

    /// <summary>A live move disarms a pending Escape, except when a staged reveal
    /// merely completes on its own.</summary>
    private void CancelEscapeAfterLiveMove(LivePresentationSnapshot? previous, bool manualCompletion)
    {
        // Compares item states by id. A change disarms Escape, except Entering becoming Current
        // when the move was not manual. Items new to the snapshot are not counted.
        if (_escapeAt is null || previous is null || _live.Current is not { } current)
            return;
        var before = LivePositions(previous).ToDictionary(
            item => item.Id, item => item.State, StringComparer.OrdinalIgnoreCase);
        bool changed = LivePositions(current).Any(item => before.TryGetValue(item.Id, out var old)
            && old != item.State
            && (manualCompletion || old != LiveRevealState.Entering
                || item.State != LiveRevealState.Current));
        if (changed)
            CancelEscape();
    }

    private static IEnumerable<(string Id, LiveRevealState State)> LivePositions(
        LivePresentationSnapshot snapshot) =>
        snapshot.Elements.Where(element => !element.IsStatic)
            .Select(element => (element.ItemId, element.State))
            .Concat(snapshot.Effects.Where(effect => !effect.IsStatic)
                .Select(effect => (effect.EffectId, effect.State)));

    private void ScheduleLiveCompletion()
    {
        var entering = _live.EnteringItem;
        string key = entering is not null
            ? $"{entering.Id}:{_live.ManualEpoch.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : "";
        // Scheduling again for the same entering item and manual epoch changes nothing, so the
        // timer keeps its deadline.
        if (key == _liveAckKey)
            return;
        _liveAck?.Dispose();
        _liveAck = null;
        _liveAckKey = key;
        if (entering is null)
            return;
        // Durations are in seconds: no effect acknowledges after 0.167 s; a zoom counts its
        // duration twice plus the hold, for example 0.5 s and 1 s hold gives 2 s; kinds below
        // Zoom add duration and hold.
        double duration = entering.Effect switch
        {
            null => 0.167,
            { Kind: < LiveEffectKind.Zoom } effect => effect.DurationSeconds + effect.HoldSeconds,
            { Kind: LiveEffectKind.Zoom } effect => 2 * effect.DurationSeconds + effect.HoldSeconds,
            { } effect => effect.DurationSeconds
        };
        ulong epoch = _live.ManualEpoch;
        int session = _epoch;
        int authority = _liveAuthority;
        // Reduced motion from either the preference or the snapshot acknowledges at once.
        bool reduced = _reduceMotion() || _live.ReduceMotion;
        _liveAck = Schedule(reduced ? TimeSpan.Zero : TimeSpan.FromSeconds(duration), () =>
        {
            // The acknowledgement is sent only if the same item is still entering under the same
            // run, authority and manual epoch.
            if (!_presenting || _disposed || session != _epoch || authority != _liveAuthority
                || epoch != _live.ManualEpoch || _live.EnteringItem?.Id != entering.Id)
                return;
            if (_liveUsingSync)
                _sync?.LiveComplete(entering.Id, epoch);
            else if (_liveHost is not null)
                _ = _liveHost.CommandAsync(
                    $$"""{"op":"complete","itemId":"{{JsonEncodedText.Encode(entering.Id ?? "")}}","manualEpoch":{{epoch}}}""");
        });
    }

    private void SendLiveNext()
    {
        // Routed to whichever source currently owns live.
        if (_liveUsingSync)
            _sync?.LiveNext();
        else if (_liveHost is not null)
            _ = SendManualLiveAsync("""{"op":"next"}""");
    }

    private async Task SendManualLiveAsync(string command)
    {
        int session = _epoch;
        int authority = _liveAuthority;
        // Fire-and-forget command. A refusal sets a notice only if the same run and authority
        // still hold.
        if (_liveHost is not null && !await _liveHost.CommandAsync(command).ConfigureAwait(true)
            && _presenting && session == _epoch && authority == _liveAuthority)
        {
            _notice = "Live slides could not advance. Reopen this presentation and try again.";
            Publish();
        }
    }

    private void EnterLiveSlide(bool alreadyEntered)
    {
        _liveAutoTarget = null;
        _liveAck?.Dispose(); _liveAck = null; _liveAckKey = "";
        // Any pending acknowledgement is cancelled first. Without live metadata, the slide is
        // never marked pending.
        if (!HasLiveMetadata) return;
        _livePending = true;
        // After an automatic document move the host has already entered the slide, so no enter
        // command is sent.
        if (!alreadyEntered && !_liveUsingSync && _liveHost is not null)
            _ = SendManualLiveAsync(
                $$"""{"op":"enter","slideId":"{{JsonEncodedText.Encode(CurrentSlide.SlideId ?? "")}}"}""");
    }

    private void RequestLiveAutoAdvance()
    {
        if (LiveBlocksAutoAdvance || !IsCurrentLiveManaged)
            return;
        // The sync client picks the next slide itself.
        if (_liveUsingSync)
        {
            _sync?.AutoNext();
            return;
        }

        // Asks the document host to enter the next visible slide and remembers the request. On the
        // last slide nothing happens.
        int visible = IndexOfVisible(_index) + 1;
        if (_liveHost is null || visible >= _slides.Count)
            return;
        _liveAutoTarget = _slides[visible].SlideId;
        _liveAutoEpoch = _live.ManualEpoch;
        _ = SendDocumentAutoEnterAsync(_liveAutoTarget, _epoch, _liveAuthority);
    }

    private async Task SendDocumentAutoEnterAsync(string slideId, int session, int authority)
    {
        if (_liveHost is null)
            return;
        if (!await _liveHost.CommandAsync(
                    $$"""{"op":"auto_enter","slideId":"{{JsonEncodedText.Encode(slideId ?? "")}}"}""")
                .ConfigureAwait(true)
            && session == _epoch && authority == _liveAuthority && _liveAutoTarget == slideId)
            _liveAutoTarget = null;
    }

    private bool AcceptDocumentAutoSlide(LiveEngineSnapshot snapshot, bool fromSync)
    {
        // Accepts only the awaited target, from the document host, with the same identity, an
        // unchanged local manual epoch and a newer snapshot epoch.
        if (fromSync || _liveAutoTarget is null
            || !string.Equals(_liveAutoTarget, snapshot.SlideId, StringComparison.OrdinalIgnoreCase)
            || snapshot.Identity != _live.Identity || _live.ManualEpoch != _liveAutoEpoch
            || snapshot.ManualEpoch <= _liveAutoEpoch)
            return false;
        var slide = _slides.FirstOrDefault(candidate => string.Equals(
            candidate.SlideId, snapshot.SlideId, StringComparison.OrdinalIgnoreCase));
        if (slide is null)
            return false;
        _liveAutoTarget = null;
        // Moves at build 0 and marks the slide as already entered, so no enter command goes back.
        Move(slide.SlideIndex, 0, "auto", SlideEventReason.Auto, liveAlreadyEntered: true);
        return true;
    }

    public void ResumeLiveAutomation()
    {
        // Only acts when the live snapshot belongs to the shown slide.
        if (!_presenting || !LiveMatchesCurrentSlide)
            return;
        if (_liveUsingSync)
            _sync?.LiveResume();
        else if (_liveHost is not null)
            _ = SendManualLiveAsync("""{"op":"resume"}""");
    }

    public void RefreshLiveMotionPreference()
    {
        if (!_presenting)
            return;
        if (_liveUsingSync)
            _sync?.LiveReduceMotion(_reduceMotion());
        else if (_liveHost is not null)
            _ = _liveHost.CommandAsync(
                $$"""{"op":"reduce_motion","on":{{(_reduceMotion() ? "true" : "false")}}}""");
        // Clearing the key forces the acknowledgement to be rescheduled with the new motion delay.
        _liveAckKey = "";
        ScheduleLiveCompletion();
        Publish();
    }

    private void EndLive()
    {
        _liveAck?.Dispose(); _liveAck = null; _liveAckKey = "";
        _livePending = false; _liveAutoTarget = null;
        // The authority bump invalidates every pending live callback, and the host is told to end
        // without awaiting.
        _liveAuthority++;
        _liveUsingSync = false;
        _live.Clear();
        if (_liveHost is not null) _ = _liveHost.EndAsync();
    }

    private void DisposeLive()
    {
        _liveAck?.Dispose();
        // The event handler is removed so the host no longer calls into this object.
        if (_liveHost is not null)
            _liveHost.JsonEvent -= OnDocumentLiveJson;
    }
}
