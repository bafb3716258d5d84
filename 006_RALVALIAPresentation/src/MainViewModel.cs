using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RALVALIA.Core.Library;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;
using RALVALIA.Core.Practice;
using System.Threading;
using RALVALIA.Core.Session;
using RALVALIA.Core.Voice;
using System.ComponentModel;
using System.Runtime.InteropServices;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Presentation;

/// <summary>
/// The left pane and the commands that start and stop reading.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Settling on what the library has: the engine catches up a fraction of a
    /// second after something replaces it, and until then a click on its older
    /// text would be an error instead of a start.
    /// </summary>
    public static readonly TimeSpan GateDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>The wait between the engine finishing and the first warm-up.</summary>
    public static readonly TimeSpan PrewarmDelay = TimeSpan.FromSeconds(1);

    private readonly SettingsStore _settings;
    private readonly LicenseService _license;
    private readonly IReadingEngine _engine;
    private readonly IMicrophoneCatalog _microphones;
    private readonly IInputDeviceChoice? _devices;
    private readonly IPrompterPresenter _prompter;
    private readonly ISettingsNavigator _navigator;
    private readonly FreeTimeGate _freeTime;
    private readonly FreeTimeLedger _ledger;
    private readonly LibraryViewModel _library;
    private readonly IScriptLibrary _scripts;
    private readonly ITextServices _text;
    private readonly ILanguageIdentifier? _language;
    private readonly ISentenceSplitter? _sentences;
    private readonly IProcessPriority? _priority;
    private readonly Action<Action> _post;
    private readonly ITimer _gateTimer;
    private readonly ITimer _prewarmTimer;
    private ReadingSession? _session;
    private OtherVoiceBinding? _otherVoice;
    private FreeTimeMeter? _meter;
    private bool _starting;
    private bool _pressed;
    private CancellationTokenSource? _trialWait;
    private bool _listing;
    private string? _chosenMicrophone;
    private bool _engineSettled;
    private bool _engineReady;
    private string? _engineFailure;
    private int _engineWatchGeneration;
    private (Guid Id, Guid Revision, string Title, bool HasWords)? _words;
    private bool _showFirstPrompterLine;
    private ModelTierWarning _deviceTierWarning;
    private const string SettingsSaveFailedTitle = "RALVALIA couldn't save your settings";
    private const int EngineArgumentError = -1;
    private const string SlidesTrialConnection =
        "Connect to the internet to confirm this PC's trial, then try again.";
    private bool _practiceResultQueued;

    /// <summary>The transport handed out to the agent, made on first use.</summary>
    private TalkTransport? _transport;

    /// <summary>A start that closed its window is still settling until this completes.</summary>
    private Task _startSettling = Task.CompletedTask;

    private static bool InternalBuild => false;

    /// <summary>The device trial's coordinator, when this build has one.</summary>
    public FreeTimeTrialCoordinator? DeviceTrial { get; set; }

    /// <summary>The offer to resume a talk that closed early.</summary>
    public TalkResumeOfferState ResumeOffer { get; } = new();

    public MainViewModel(
        SettingsStore settings,
        LicenseService license,
        IReadingEngine engine,
        IMicrophoneCatalog microphones,
        IPrompterPresenter prompter,
        ISettingsNavigator navigator,
        FreeTimeGate freeTime,
        FreeTimeLedger ledger,
        LibraryViewModel library,
        IScriptLibrary scripts,
        ITextServices text,
        TimeProvider clock,
        Action<Action> post,
        ILanguageIdentifier? language = null,
        ISentenceSplitter? sentences = null,
        IProcessPriority? priority = null,
        IInputDeviceChoice? devices = null)
    {
        _language = language;
        _sentences = sentences;
        _priority = priority;
        _settings = settings;
        _license = license;
        _engine = engine;
        _microphones = microphones;
        _devices = devices;
        _prompter = prompter;
        _navigator = navigator;
        _freeTime = freeTime;
        _ledger = ledger;
        _library = library;
        _scripts = scripts;
        _text = text;
        _post = post;

        // The update event may be raised off the UI thread, so the notice is set through _post.
        _license.UpdateRequirementChanged += () => _post(() =>
        {
            Notice = new Notice(
                "", "A newer version of RALVALIA is needed. Check for updates to continue.",
                NoticeKind.Warning, true, NoticeAction.UpdateRalvalia);
        });

        // Both timers are created stopped, with infinite due time and period. Change arms them as
        // one-shots, and each callback marshals back through _post.
        _gateTimer = clock.CreateTimer(
            _ => _post(RefreshGate), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _prewarmTimer = clock.CreateTimer(
            _ => _post(RunPrewarm), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        PhaseText = "";
        StartHelp = StartGate.OrdinaryHelp(true);
        MicrophoneList = Array.Empty<Microphone>();
        ShowHero = !settings.Current.WelcomeDone;
        // Microphones are listed before the event handlers are attached. The selection made while
        // listing is not saved, and no settings change fires back into OnSettingsChanged.
        ListMicrophones();

        _library.PropertyChanged += OnLibraryPropertyChanged;
        _library.ScriptsChanged += OnScriptsChanged;
        _license.StatusChanged += RefreshGate;
        ResumeOffer.Changed += OnResumeOfferChanged;
        _settings.Changed += OnSettingsChanged;
        _settings.SaveFailingChanged += OnSettingsSaveFailing;
        RefreshGate();
        SyncTalkLock();
    }

    [ObservableProperty]
    public partial string PhaseText { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    public partial bool IsLive { get; set; }

    /// <summary>
    /// True once reading has started on the prompter, until the prompter closes.
    /// </summary>
    [ObservableProperty]
    public partial bool IsOnPrompter { get; set; }

    /// <summary>The message shown right now, or null when there is none.</summary>
    [ObservableProperty]
    public partial Notice? Notice { get; set; }

    /// <summary>The microphones there are, once listed.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<Microphone> MicrophoneList { get; set; }

    /// <summary>
    /// The microphone reading listens to. A choice made here is remembered in
    /// settings; one made while listing is not.
    /// </summary>
    [ObservableProperty]
    public partial Microphone? SelectedMicrophone { get; set; }

    /// <summary>Until the first run is done, the screen opens on the welcome view instead.</summary>
    [ObservableProperty]
    public partial bool ShowHero { get; set; }

    /// <summary>
    /// The trial indication below Start, shown while the trial's remaining time
    /// is known and the license is on free time.
    /// </summary>
    public bool ShowTrialLine
    {
        get
        {
            bool available;
            var calendar = _ledger.Calendar;
            available = calendar is not null && calendar.RemainingIsKnown;

            if (available)
            {
                var license = _license.Status;
                var state = license?.State;
                // The line shows only for a free or clock-unavailable licence with a known
                // remaining time. Claims that explicitly lack FreeSeconds hide it; a null Claims
                // does not.
                available = (state == LicenseState.None
                        || state == LicenseState.TrialNeedsRenewal)
                    && license?.Claims is not { FreeSeconds: null };
            }

            return available;
        }
    }

    public string TrialRemainingText
        => FreeTimeCopy.TrialLine(_ledger.Left);

    public string TrialGetLicence
        => _ledger.Calendar is null ? "" : FreeTimeCopy.GetLicence;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool StartEnabled { get; set; }

    /// <summary>The small line under Start, visible only when Start is not usable.</summary>
    [ObservableProperty]
    public partial string StartHelp { get; set; }

    /// <summary>True for the few seconds the countdown runs before reading starts.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StartLabel))]
    [NotifyPropertyChangedFor(nameof(StartAutomationName))]
    [NotifyPropertyChangedFor(nameof(StartGlyph))]
    public partial bool CountingDown { get; set; }

    /// <summary>The visible button label - Stop Reading while a countdown is on.</summary>
    public string StartLabel => CountingDown ? "Stop Reading" : "Start Prompter";

    public string StartAutomationName => CountingDown ? "Stop reading" : "Start prompter";

    /// <summary>
    /// Whether the Home screen still owes the not-the-Prompter line.
    /// </summary>
    public bool ShowFirstPrompterLine => _showFirstPrompterLine;

    /// <summary>The model tier host handed to each reading session.</summary>
    public IModelTierHost? ModelTiers { get; set; }

    /// <summary>
    /// The open speech model's size advice, or none when it fits this device.
    /// </summary>
    public ModelTierWarning DeviceTierWarning
    {
        get => _deviceTierWarning;
        set
        {
            if (value == _deviceTierWarning)
            {
                return;
            }
            _deviceTierWarning = value;
            OnPropertyChanged(nameof(DeviceTierWarning));
            OnPropertyChanged(nameof(DeviceTierLine));
            OnPropertyChanged(nameof(ShowDeviceTierLine));
        }
    }

    /// <summary>The one size line Home shows.</summary>
    public string DeviceTierLine => SpeechModelCopy.Warning(_deviceTierWarning) ?? "";

    /// <summary>Home shows the size line only while no talk is open.</summary>
    public bool ShowDeviceTierLine => _deviceTierWarning != ModelTierWarning.None && !TalkOpen;

    private void RefreshFirstPrompterLine()
    {
        OnPropertyChanged(nameof(ShowDeviceTierLine));

        var show = FirstPrompterLine.Shows(
            _settings.Current.FirstPrompterLineDone,
            _library.Selected is not null, !TalkOpen);
        if (show == _showFirstPrompterLine)
        {
            return;
        }
        _showFirstPrompterLine = show;
        OnPropertyChanged(nameof(ShowFirstPrompterLine));
    }

    /// <summary>Done on a successful start, queued or not.</summary>
    private void NoteFirstPrompterStart()
    {
        if (_settings.Current.FirstPrompterLineDone)
        {
            return;
        }
        _settings.Update(settings => settings with { FirstPrompterLineDone = true });
        RefreshFirstPrompterLine();
    }

    /// <summary>The Start button's label: Play, until it becomes Stop at the countdown.</summary>
    public string StartGlyph => CountingDown ? "\uE71A" : "\uE768";

    public TalkStage TalkStage => StageOf(_session?.Phase, _starting || _trialWait != null);

    /// <summary>The timeline for a session's phase, or for the start that has none yet.</summary>
    public static TalkStage StageOf(ReadingPhase? phase, bool starting) => starting
        ? TalkStage.Opening
        : phase switch
        {
            ReadingPhase.Starting => TalkStage.Opening,
            ReadingPhase.Reading => TalkStage.Reading,
            ReadingPhase.Paused => TalkStage.Paused,
            ReadingPhase.Ended => TalkStage.Finished,
            _ => TalkStage.Idle,
        };

    /// <summary>The running session, or null when there is none - test surface.</summary>
    public ReadingSession? CurrentSession => _session;

    /// <summary>
    /// Raised with the live session, its script's id and content once a talk
    /// has begun, before the prompter opens.
    /// </summary>
    public event Action<ReadingSession, Guid, string>? TalkStarted;

    /// <summary>Raised the instant a talk ends.</summary>
    public event Action? TalkClosed;

    /// <summary>
    /// Raised once the first script is actually selected, for a shell that has
    /// been holding the window back until there was something to show in it.
    /// </summary>
    public event Action? LibraryReady;

    public void NoteLibraryReady() => LibraryReady?.Invoke();

    /// <summary>Shows the resume offer for a talk that closed early.</summary>
    /// <param name="previous">The position the talk reached.</param>
    /// <param name="canContinue">Whether the licence lets the talk continue now.</param>
    public void PresentResumeOffer(
        TalkMarkerRecord previous,
        Guid scriptId,
        bool canContinue,
        Action resolved)
    {
        ResumeOffer.Present(
            scriptId,
            canContinue,
            continueTalk: () =>
            {
                // The verdict: Continue is the only thing that keeps the
                // position past this moment.
                ResumeOffer.SetPendingResume(previous);
                resolved();
                // Select comes after resolved(), so the offer is gone before the selection change
                // re-reads the gate. StartAsync runs only if that gate then enables Start.
                _library.Select(scriptId);
                if (StartEnabled)
                {
                    _ = StartAsync();
                }
            },
            startOver: () =>
            {
                ResumeOffer.SetPendingResume(null);
                resolved();
                _library.Select(scriptId);
            });
    }

    [RelayCommand]
    private void ContinueTalk() => ResumeOffer.ContinueTalk();

    [RelayCommand]
    private void StartOver() => ResumeOffer.StartOver();

    private void OnResumeOfferChanged()
    {
        // Shown exactly while a real offer is up; once it is gone, its notice
        // goes with it.
        if (ResumeOffer.IsPresented)
        {
            Notice = new Notice(
                "", "RALVALIA closed during your last talk.",
                NoticeKind.Informational, false, NoticeAction.ResumeOffer);
            return;
        }

        if (Notice is { Action: NoticeAction.ResumeOffer })
        {
            Notice = null;
        }
    }

    /// <summary>
    /// The agent's reach into this talk. Stable across talks and inert while
    /// none is running.
    /// </summary>
    public ITalkTransport Transport => _transport ??= new TalkTransport(this);

    public ReadingPhase Phase => _session?.Phase ?? ReadingPhase.Idle;

    /// <summary>
    /// True from Start until the window closes. The library's talk lock reads it,
    /// so a locked screen has nothing to answer to while a talk is going.
    /// </summary>
    public bool TalkOpen => _starting || _session is not null;

    private void SyncTalkLock()
    {
        _library.IsTalkLive = TalkOpen;
        OnPropertyChanged(nameof(TalkOpen));
        RefreshFirstPrompterLine();
    }

    /// <summary>There is something to pick - empty reads as disabled.</summary>
    public bool HasMicrophones => MicrophoneList.Count > 0;

    /// <summary>The combo's caption; explains itself only when there is no device.</summary>
    public string MicrophonePlaceholder => HasMicrophones ? "Microphone" : "No microphone found";

    /// <summary>
    /// Asks the catalogue and keeps the remembered device selected whenever it is
    /// still there. A device that has gone away shows the best-scoring one and
    /// leaves the stored preference untouched, so it is back on the morning it is
    /// plugged in again.
    /// </summary>
    public void ListMicrophones()
    {
        var listed = _microphones.List();

        // An unchanged list returns early and keeps the user's current selection as it is.
        if (MicrophoneList.SequenceEqual(listed))
        {
            return;
        }

        // _listing marks selections made by the code, so OnSelectedMicrophoneChanged does not
        // write them back to settings. Without it, a fallback device would overwrite the
        // remembered one.
        _listing = true;
        MicrophoneList = listed;

        _chosenMicrophone = _settings.Current.MicrophoneId;

        SelectedMicrophone = MicrophoneChoice.Resolve(
            listed, _chosenMicrophone, _devices).Chosen;

        _listing = false;
    }

    partial void OnMicrophoneListChanged(IReadOnlyList<Microphone> value)
    {
        OnPropertyChanged(nameof(HasMicrophones));
        OnPropertyChanged(nameof(MicrophonePlaceholder));
    }

    partial void OnSelectedMicrophoneChanged(Microphone? value)
    {
        if (!_listing && value is not null)
        {
            _settings.Update(s => s with { MicrophoneId = value.Id });
        }
    }

    private void OnSettingsChanged(AppSettings settings)
    {
        RefreshFirstPrompterLine();

        if (settings.MicrophoneId == _chosenMicrophone)
        {
            return;
        }

        _chosenMicrophone = settings.MicrophoneId;
        var resolved = MicrophoneChoice.Resolve(
            MicrophoneList, _chosenMicrophone, _devices).Chosen;
        // When the new preference is not present, or is already selected, nothing changes. The
        // stored id stays as it is until the device appears.
        if (resolved is null || SelectedMicrophone?.Id == resolved.Id)
        {
            return;
        }

        _listing = true;
        SelectedMicrophone = resolved;
        _listing = false;
    }

    private void OnSettingsSaveFailing(bool failing) => _post(() =>
    {
        if (failing)
        {
            Notice = new Notice(
                SettingsSaveFailedTitle,
                "They stay in effect while RALVALIA is open. RALVALIA tries again, so check that the disk has room.",
                NoticeKind.Warning,
                Closable: true,
                NoticeAction.None);
        }
        else if (Notice is { Title: SettingsSaveFailedTitle })
        {
            Notice = null;
        }
    });

    /// <summary>
    /// Watches the provider's voice following preparation and settles the Start
    /// gate once it is ready or has failed. Returns at once; a later watch
    /// supersedes an earlier one.
    /// </summary>
    public void WatchEngine()
    {
        // A build that bypasses the licence never starts the device trial.
        if (!BypassesLicense)
        {
            DeviceTrial?.StartAtLaunch();
        }

        // Each watch gets a generation number. A continuation from an older engine task that
        // completes late is dropped, so only the newest watch settles the gate.
        var watcher = ++_engineWatchGeneration;
        var task = _engine.Engine;

        if (task.IsCompleted)
        {
            SettleEngine(task);
            return;
        }

        // The continuation runs on the thread pool, so settling is marshalled back through _post.
        // SettleEngine touches bound properties and the gate.
        task.ContinueWith(
            settled => _post(() =>
            {
                if (watcher == _engineWatchGeneration)
                {
                    SettleEngine(settled);
                }
            }),
            TaskScheduler.Default);
    }

    private void SettleEngine(Task<IEngine> task)
    {
        _engineSettled = true;
        _engineReady = task.IsCompletedSuccessfully;
        // The failure text is the base exception's message. A task that ended with no exception
        // was cancelled, and the canned sentence stands in for it.
        _engineFailure = _engineReady ? null
            : task.Exception?.GetBaseException().Message
                ?? "Voice following preparation was canceled.";
        if (_engineFailure is not null)
        {
            Notice = new Notice(
                "RALVALIA couldn't get voice following ready", _engineFailure,
                NoticeKind.Error, true, NoticeAction.TryAgain);
        }
        else if (Notice is { Action: NoticeAction.TryAgain })
        {
            Notice = null;
        }
        RefreshGate();
        SchedulePrewarm();
    }

    private void SchedulePrewarm() => _prewarmTimer.Change(PrewarmDelay, Timeout.InfiniteTimeSpan);

    private void RunPrewarm()
    {
        // The warm-up is skipped while a start or a talk owns the engine. Loading a script then
        // would replace the one being read.
        if (!_engineReady || _starting || _session is not null)
        {
            return;
        }

        var script = _library.Selected;
        if (script is null || string.IsNullOrWhiteSpace(script.Content))
        {
            return;
        }

        var task = _engine.Engine;
        // The engine may still be loading or may have failed after the watch settled. Only a
        // finished, successful engine is warmed.
        if (task is not { IsCompletedSuccessfully: true })
        {
            return;
        }

        try
        {
            task.Result.LoadScript(script.Content, script.TitleForStage);
        }
        catch (EngineException)
        {
            // A warm-up that fails is no error; the start loads the script again.
        }
    }

    private void OnLibraryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LibraryViewModel.SelectedId))
        {
            return;
        }

        RefreshGate();
        SchedulePrewarm();
    }

    private void OnScriptsChanged(object? sender, EventArgs e)
    {
        // Quiet while somebody is still typing; the pause is the change.
        var selected = _library.Selected;
        if (selected is not null && !string.IsNullOrWhiteSpace(selected.Content))
        {
            // Edits to a script with content only restart the one-shot timer. The gate is re-read
            // GateDelay after the last change, so each keystroke does not re-measure.
            _gateTimer.Change(GateDelay, Timeout.InfiniteTimeSpan);
        }
        else
        {
            // An empty script or no selection refreshes at once, so Start disables without the
            // delay.
            RefreshGate();
        }
        SchedulePrewarm();
    }

    /// <summary>
    /// Called whenever the license status has been re-read, so the trial line
    /// under Start appears or withdraws on its own.
    /// </summary>
    public void RefreshTrial() => RefreshGate();

    /// <summary>
    /// Builds that never meet the licence: the internal build, the stand-in
    /// engine and a replayed recording.
    /// </summary>
    private bool BypassesLicense
        => InternalBuild || _engine.UsesStandInEngine || _engine.ReplaysRecording;

    /// <summary>
    /// True when this use has a verdict but no grant, so the Start gate knows a
    /// refusal the moment Home is drawn.
    /// </summary>
    private bool LicenseRefusesStart
    {
        get
        {
            if (BypassesLicense)
            {
                return false;
            }
            var license = _license.Status;
            if (license is null || license.AllowsReading)
            {
                return false;
            }
            // Free time can be refused here only when a device trial exists and is not current.
            // With no DeviceTrial, free time that is not used up lets Start through.
            if (license.CanUseFreeTime && !_ledger.IsUsedUp)
            {
                // Free time opens only once this device's trial is current.
                return DeviceTrial is not null && !DeviceTrial.HasCurrentTrial;
            }
            return true;
        }
    }

    /// <summary>
    /// Whether the slide voice's refusal should offer the prompter's licence
    /// path: true for a paying or free state whose trial has ended or whose
    /// grant is refused.
    /// </summary>
    public bool ShowsSlidesPrompterOffer
    {
        get
        {
            var license = _license.Status;
            var state = license.State;
            if (state is not (LicenseState.None or LicenseState.Active
                or LicenseState.Grace or LicenseState.TrialNeedsRenewal))
            {
                return false;
            }

            return DecideLicence(license) switch
            {
                LicenceDecision.FreeTime => _ledger.IsUsedUp,
                LicenceDecision.TrialEnded or LicenceDecision.Refused => true,
                _ => false,
            };
        }
    }

    private LicenceDecision DecideLicence(LicenseStatus license)
    {
        // Bypassed builds ignore the ledger alike: no grant is asked of them.
        if (BypassesLicense)
        {
            return LicenceDecision.Open;
        }

        // A spent trial stays ended while the trial clock can't be read:
        // reopening it here would be a way around the 7 days.
        if (license.State == LicenseState.TrialNeedsRenewal && _ledger.IsUsedUp)
        {
            return LicenceDecision.TrialEnded;
        }

        if (!license.AllowsReading)
        {
            // Free time is open to a device whose trial is current. A spent
            // ledger still counts as free time, so callers name the trial's end.
            if (license.CanUseFreeTime
                && (DeviceTrial is not { HasCurrentTrial: false }
                    || _ledger.IsUsedUp))
            {
                return LicenceDecision.FreeTime;
            }

            return LicenceDecision.Refused;
        }

        if (license.CanUseFreeTime)
        {
            return LicenceDecision.FreeTime;
        }

        return LicenceDecision.Open;
    }

    private Notice LicenceRefusalNotice(
        LicenseStatus license,
        string trialConnectionMessage = "Connect to confirm this PC's trial, then choose Start Prompter.")
    {
        // A device that still owes its trial an answer gets the waiting
        // sentence rather than the generic invalid-license one. An account
        // limit gets neither: retrying will not create a free seat.
        var awaitingTrial = DeviceTrial is { NeedsTrial: true };
        // Account-limited is only checked for a device still waiting on its trial. Otherwise the
        // licence's own headline and detail are used.
        var accountLimit = awaitingTrial && _license.NewTrialsLimited;
        return new Notice(
            accountLimit ? FreeTimeCopy.NewTrialsLimitedTitle()
                : awaitingTrial ? "Your trial needs an online check." : LicenseCopy.Headline(license),
            accountLimit ? FreeTimeCopy.NewTrialsLimitedLine()
                : awaitingTrial ? trialConnectionMessage : LicenseCopy.Detail(license),
            NoticeKind.Warning, true, NoticeAction.ActivateLicense);
    }

    /// <summary>
    /// The slide voice's door onto this window's decision. A device still
    /// waiting for its trial first gets the same attempt as Start. A refusal
    /// carries the licence notice it also left on Home.
    /// </summary>
    public async Task<SlideVoiceRefusal?> AdmitVoiceFollowAsync(CancellationToken cancellationToken)
    {
        _license.Refresh();
        _license.OpenCourtesyWindowIfNeeded();

        // The trial gets the same quick attempt as Start before DecideLicence runs, so the slide
        // voice and Home reach the same verdict.
        if (!BypassesLicense && DeviceTrial is { NeedsTrial: true } trial)
        {
            await trial.QuickAttemptAtStartAsync(cancellationToken);
        }

        var license = _license.Status;
        var notice = DecideLicence(license) switch
        {
            LicenceDecision.Refused => LicenceRefusalNotice(
                license, SlidesTrialConnection),
            LicenceDecision.TrialEnded => TrialEndedNotice,
            LicenceDecision.FreeTime when _ledger.IsUsedUp => TrialEndedNotice,
            _ => null,
        };
        if (notice is null)
        {
            return null;
        }
        Notice = notice;
        RefreshGate(); // RALVALIA's own Start takes the same grant's words
        return new SlideVoiceRefusal(
            notice.Title, notice.Message, true);
    }

    /// <summary>
    /// Whether the licence lets a paused talk resume right now: open, or free
    /// time that is not yet spent.
    /// </summary>
    public bool LicenceAllowsResume()
    {
        _license.Refresh();
        _license.OpenCourtesyWindowIfNeeded();
        return DecideLicence(_license.Status) switch
        {
            LicenceDecision.Open => true,
            LicenceDecision.FreeTime => !_ledger.IsUsedUp,
            _ => false,
        };
    }

    /// <summary>The refusal a Talk resume cites when the licence stops it.</summary>
    public SlideVoiceRefusal? PresentResumeRefusal()
    {
        if (LicenceAllowsResume())
        {
            return null;
        }
        // The notice is also left on Home, so the slide refusal and the Home screen show the same
        // words.
        var notice = Notice = ResumeRefusalNotice(SlidesTrialConnection);
        return new SlideVoiceRefusal(notice.Title, notice.Message, true);
    }

    /// <summary>The session refused a pressing resume; Home carries the reason.</summary>
    public void OnResumeRefused() =>
        Notice = ResumeRefusalNotice(
            "Connect to confirm this PC's trial, then choose Start Prompter.");

    private Notice ResumeRefusalNotice(string trialConnectionMessage)
    {
        // Anything short of a refusal is the trial's end - never the generic
        // invalid-license sentence.
        var license = _license.Status;
        if (DecideLicence(license) != LicenceDecision.Refused)
        {
            return TrialEndedNotice;
        }
        return LicenceRefusalNotice(
            license, trialConnectionMessage);
    }

    private static Notice TrialEndedNotice => new(
        "Your 7-day trial has ended.",
        "Enter your license key or buy RALVALIA.",
        NoticeKind.Warning, true, NoticeAction.ActivateLicense);

    private StartGateState ComputeGate()
    {
        var script = _library.Selected;
        return StartGate.State(
            hasScript: script is not null,
            hasWords: script is not null && HasWords(script),
            // The word measure rides the same provider load as voice following, so
            // a pause on "can't hear your words" normally lands together with the
            // message about voice following.
            waitsForModel: !_engineSettled,
            licenseRefuses: LicenseRefusesStart,
            // A counting-down reading is exactly what Start has to stop offering:
            // a second press would start a second prompter. A closed start that
            // is still settling holds it too.
            talkOpen: _starting || _trialWait != null || _session != null
                || !_startSettling.IsCompleted,
            // An open setup reading owns the shared engine.
            setupReading: VoiceSetupReading?.Invoke() ?? false,
            preparationFailure: _engineFailure);
    }

    private void RefreshGate()
    {
        OnPropertyChanged(nameof(ShowTrialLine));
        OnPropertyChanged(nameof(TrialRemainingText));

        // The Home screen and slide dock Prompter commands use this exact
        // predicate; no caller may bypass it.
        var gate = ComputeGate();
        // While counting down, Start stays enabled whatever the gate says, because the same button
        // cancels the countdown.
        StartEnabled = CountingDown || !gate.IsDisabled;
        StartHelp = CountingDown ? "Press Esc to cancel" : gate.Help;
        RefreshFirstPrompterLine();
    }

    /// <summary>
    /// Whether the loaded script has anything a measure could read. The
    /// measure is the engine's own, through the provider it already loads, so
    /// nothing here guesses at languages the engine does not know.
    /// </summary>
    private bool HasWords(ScriptRecord script)
    {
        var title = script.TitleForStage;
        // The measure is cached by script id, content revision and title. Any change to one of
        // them measures again; otherwise the earlier answer is reused on every gate refresh.
        if (_words is { } cached
            && cached.Id == script.Id
            && cached.Revision == script.ContentRevision
            && cached.Title == title)
        {
            return cached.HasWords;
        }

        bool hasWords;
        try
        {
            hasWords = _text.StageWords(script.Content, title) > 0;
        }
        catch (Exception error) when (error is TextServiceException
            or EngineException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException)
        {
            // A measure that lost its library reports through the talk instead.
            hasWords = !string.IsNullOrWhiteSpace(script.Content);
        }

        _words = (script.Id, script.ContentRevision, title, hasWords);
        return hasWords;
    }

    private bool CanStart() => StartEnabled;

    [RelayCommand(CanExecute = nameof(CanStart), AllowConcurrentExecutions = true)]
    private async Task StartAsync()
    {
        // During the countdown, the same button cancels it by closing the prompter.
        if (CountingDown)
        {
            _prompter.Close();
            return;
        }
        // _pressed drops presses that arrive while a start is still running.
        // AllowConcurrentExecutions lets the command re-enter, and this flag is what stops a
        // second start.
        if (_pressed)
        {
            return;
        }

        _pressed = true;
        try
        {
            await StartReadingAsync();
        }
        finally
        {
            _pressed = false;
        }
    }

    /// <summary>
    /// A trial wait can be stopped before any session exists. A live session can be stopped only
    /// while no stop is already in flight.
    /// </summary>
    private bool CanStop() => _trialWait is not null || (IsLive && _session?.StopInFlight != true);

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        if (_trialWait is not null)
        {
            _trialWait.Cancel();
            return;
        }

        // When the presenter takes the request, it owns the stop and calls the session itself, so
        // the session is not stopped twice here.
        if (_prompter.RequestStop())
        {
            // The presenter closes only after its gate agrees. Let it own the stop.
            return;
        }

        _session?.Stop();
    }

    private bool CanPauseResume() => Phase is ReadingPhase.Reading or ReadingPhase.Paused;

    [RelayCommand(CanExecute = nameof(CanPauseResume))]
    private void PauseResume()
    {
        if (_session is null)
        {
            return;
        }

        if (_session.Phase == ReadingPhase.Reading)
        {
            _session.Pause();
        }
        else if (_session.Phase == ReadingPhase.Paused)
        {
            _session.Resume();
        }
    }

    /// <summary>
    /// Space's reach, whatever has the keyboard: a start when no talk is open,
    /// otherwise a pause or a resume.
    /// </summary>
    public async Task SpaceAsync()
    {
        if (_session is null)
        {
            if (StartEnabled)
            {
                await StartReadingAsync();
            }
            return;
        }

        // Before the reading runs, a press is only noted.
        if (_session.ReadyStart.IsLoading || _session.Phase is not (ReadingPhase.Reading or ReadingPhase.Paused))
        {
            _session.NoteTransportPress();
            return;
        }

        if (_session.Phase == ReadingPhase.Reading)
        {
            _session.Pause();
        }
        else
        {
            _session.Resume();
        }
    }

    private async Task StartReadingAsync(bool practice = false)
    {
        // Refused when a start is already under way, a session is open, a closed start is still
        // settling, or the gate is disabled. Space and the resume offer reach this method without
        // the command's CanExecute, so these checks are the only guard they get.
        if (_starting || _session is not null || !_startSettling.IsCompleted
            || ComputeGate().IsDisabled)
        {
            return;
        }

        _license.Refresh();
        _license.OpenCourtesyWindowIfNeeded();

        // A device that still owes its trial an answer gets one quick attempt
        // before the licence decides.
        if (!BypassesLicense && DeviceTrial is { NeedsTrial: true } trial)
        {
            var stagedAtStart = _library.Selected;
            using var wait = new CancellationTokenSource();
            _trialWait = wait;
            StopCommand.NotifyCanExecuteChanged();
            RefreshGate();
            try
            {
                // The whole wait is tracked by _trialWait, so Stop and CancelOpening cancel it.
                // TalkStage reads as Opening and the gate counts the talk as live until the
                // finally block clears it.
                await trial.QuickAttemptAtStartAsync(wait.Token);
                // Selecting another script is an explicit decision and
                // supersedes the old Start. Do not silently revive it.
                if (wait.IsCancellationRequested ||
                    _library.Selected?.Id != stagedAtStart?.Id ||
                    _library.Selected?.ContentRevision != stagedAtStart?.ContentRevision)
                {
                    return;
                }
            }
            catch (OperationCanceledException) when (wait.IsCancellationRequested)
            {
                return;
            }
            finally
            {
                _trialWait = null;
                StopCommand.NotifyCanExecuteChanged();
                RefreshGate();
            }
        }

        var license = _license.Status;
        var decision = DecideLicence(license);
        switch (decision)
        {
            case LicenceDecision.TrialEnded:
                // The gate tells the user why; nothing starts.
                await _freeTime.AllowStartAsync();
                return;

            case LicenceDecision.Refused:
                Notice = LicenceRefusalNotice(license);
                return;
        }
        var usingFreeTime = decision == LicenceDecision.FreeTime;
        if (usingFreeTime)
        {
            if (!await _freeTime.AllowStartAsync())
            {
                return;
            }

            // Little time left: the user hears it before reading starts, not after.
            var low = _freeTime.LowNotice();
            if (low is not null)
            {
                Notice = low;
            }
        }

        // One measuring pass over the version that is about to run. A refusal
        // names why it can't be followed, not a generic error.
        if (_language is not null && _sentences is not null)
        {
            var staged = _library.Selected;
            if (staged is not null)
            {
                string? refusal;
                try
                {
                    // The language check runs off the UI thread. "en-US" is the language the text
                    // is checked against.
                    refusal = await Task.Run(() => LanguageNotice.StageRefusal(
                        _text.StageText(staged.Content, staged.TitleForStage),
                        "en-US", _language, _sentences));
                }
                catch (Exception error) when (error is TextServiceException
                    or EngineException
                    or DllNotFoundException
                    or EntryPointNotFoundException
                    or BadImageFormatException)
                {
                    refusal = null; // the paced start reports its own cause
                }

                if (refusal is not null)
                {
                    Notice = new Notice(
                        "Unable to start", refusal,
                        NoticeKind.Warning, true, NoticeAction.None);
                    return;
                }
            }
        }

        // A genuine start supersedes an older resume offer; practice leaves it.
        if (!practice)
        {
            // The offer is dismissed before _starting is set. A practice run keeps it, so a real
            // talk can still resume afterwards.
            ResumeOffer.Dismiss();
        }

        _starting = true;
        SyncTalkLock();
        NoteFirstPrompterStart();
        StartCommand.NotifyCanExecuteChanged();
        RefreshGate();
        PhaseText = "Getting ready…";

        IEngine engine;
        try
        {
            engine = await _engine.Engine;
        }
        catch (Exception error) when (error is EngineException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException)
        {
            Notice = new Notice(
                "RALVALIA couldn't get voice following ready",
                "Restart RALVALIA. If it keeps happening, install it again.",
                NoticeKind.Error, true, NoticeAction.TryAgain);
            return;
        }
        finally
        {
            // This runs whether the engine arrives or throws, so _starting never stays true. If it
            // did, TalkOpen, the library lock and the gate would stay stuck on a talk that never
            // began.
            _starting = false;
            SyncTalkLock();
            PhaseText = "";
            StartCommand.NotifyCanExecuteChanged();
            RefreshGate();
        }

        // Selection can move while voice following comes ready. The new gate decides; do
        // not start the script that was selected before that wait.
        var current = _library.Selected;
        // The gate is computed again after the await because the selection, the licence or another
        // reading in setup may have changed while the engine loaded.
        if (current is null || ComputeGate().IsDisabled)
        {
            return;
        }

        var source = _engine.CreateAudioSource(engine);
        if (source is null)
        {
            Notice = new Notice(
                "No microphone found",
                "Connect a microphone, then choose it in Settings › Voice.",
                NoticeKind.Warning, true, NoticeAction.OpenVoiceSettings);
            return;
        }

        var countdown = StartCountdown.ForCustomer(_settings.Current.CountdownChoice);

        var session = new ReadingSession(engine, source, _post, priority: _priority)
        {
            ModelTiers = ModelTiers,
            IsPractice = practice,
            PracticeAutoStop = practice,
            ReadyStartEnabled = countdown.ReadyStart,
            WatchesFirstAudio = true,

            // Every resume is answered by the licence for this moment.
            ResumeAllowed = LicenceAllowsResume,
        };
        session.PhaseChanged += ShowPhase;
        session.ResumeRefused += OnResumeRefused;
        if (practice)
        {
            session.PracticeEvidenceChanged += OnPracticeEvidence;
        }
        session.StatusChanged += ShowPhase;
        session.Failed += OnEngineFailed;
        session.MicrophoneFailed += OnMicrophoneFailed;
        _scripts.MarkUsed(current.Id);

        try
        {
            session.Load(current.Content, current.TitleForStage);
        }
        catch (EngineException error)
        {
            session.Dispose();
            // The argument error code means there was nothing readable to load, so it gets the
            // add-words notice rather than the restart one.
            Notice = error.Code == EngineArgumentError
                ? new Notice(
                    "", "Add some words to read first.",
                    NoticeKind.Warning, true, NoticeAction.None)
                : new Notice(
                    "RALVALIA couldn't get voice following ready",
                    "Restart RALVALIA. If it keeps happening, install it again.",
                    NoticeKind.Error, true, NoticeAction.Restart);
            return;
        }
        // _session is set only after Load succeeds. A session that failed to load is disposed
        // above and never becomes current, so OnPrompterClosed never unhooks or disposes it a
        // second time.
        _session = session;

        // One voice: the talk borrows it for its life.
        _otherVoice = Voice is null ? null : OtherVoiceBinding.Bind(session, Voice);
        SyncTalkLock();
        TalkStarted?.Invoke(session, current.Id, current.Content);
        OnPropertyChanged(nameof(Phase));

        // Free time is measured from the moment the prompter opens.
        if (usingFreeTime)
        {
            // The meter starts just before the prompter opens and is disposed in OnPrompterClosed,
            // which bounds the time charged to the window's life.
            _meter = _freeTime.StartMeter(session);
        }

        _prompter.Open(session, OnPrompterClosed);

        // With ReadyStart on, the countdown is skipped here and the session's own ready start
        // takes its place. A false result from CountdownAsync means the countdown was cancelled,
        // and nothing starts.
        if (countdown.ReadyStart || await CountdownAsync(countdown.Seconds))
        {
            // A pending resume moves the talk to where it left off; a refused
            // command puts the offer back.
            if (!practice)
            {
                // The pending resume is taken before StartAsync. Each failure path below puts it
                // back with RestoreTakenResume, and only a confirmed start settles it, so a failed
                // start keeps the offer for the next try.
                var pending = ResumeOffer.TakePendingResume(current.Id);
                if (pending is not null
                    && !engine.TryCommand(TalkMarkerJson.ResumeFromCommand(pending)))
                {
                    ResumeOffer.RestoreTakenResume();
                }
            }

            try
            {
                // A device's own setup read names its microphone in the
                // take itself; otherwise the chosen microphone is used.
                var inputDevice = InputDeviceForTake?.Invoke()
                    ?? SelectedMicrophone?.Id;
                if (engine is ITakeStartEngine takeStart)
                {
                    takeStart.ConfigureNextStart(new TakeStart(
                        practice ? TakeKind.PracticeRun : TakeKind.Talk,
                        practice ? _settings.Current.LearnsFromPracticeRuns : null,
                        inputDevice,
                        SetupProfileForDevice?.Invoke(inputDevice)));
                }
                await session.StartAsync();
                // While StartAsync was awaited, the prompter may have closed and run
                // OnPrompterClosed, which clears _session. Comparing references keeps a stale
                // start from marking the talk as being on the prompter.
                if (_session != session)
                {
                    // The window closed while it was counting down or opening.
                    return;
                }
            }
            catch (COMException)
            {
                // Unplugged between choosing and starting: a gesture is enough to retry.
                if (!practice)
                {
                    ResumeOffer.RestoreTakenResume();
                }
                _prompter.Close();
                Notice = new Notice(
                    "RALVALIA can't hear the microphone",
                    "Check that it's connected and not in use by another app, then try again.",
                    NoticeKind.Warning, true, NoticeAction.None);
                return;
            }
            catch (EngineException)
            {
                // The engine stopped between being fetched and accepting
                // audio: report it instead of letting the command throw.
                if (!practice)
                {
                    ResumeOffer.RestoreTakenResume();
                }
                _prompter.Close();
                Notice = new Notice(
                    "RALVALIA couldn't get voice following ready",
                    "Restart RALVALIA. If it keeps happening, install it again.",
                    NoticeKind.Error, true, NoticeAction.Restart);
                return;
            }

            if (!practice)
            {
                ResumeOffer.SettleTakenResume();
            }
            IsOnPrompter = true;
            if (!practice)
            {
                Notice = new Notice(
                    "", "This script is on the Prompter. Editing opens when the reading ends.",
                    NoticeKind.Informational, false, NoticeAction.None);
            }
            ShowPhase();
        }
    }

    /// <summary>
    /// The short pause before reading starts. CountingDown is what flips the
    /// button, so it is raised before the wait rather than after it.
    /// </summary>
    private async Task<bool> CountdownAsync(int seconds)
    {
        // CountingDown is set and the gate refreshed before the await, so the button already reads
        // Stop while the countdown runs.
        CountingDown = true;
        StartCommand.NotifyCanExecuteChanged();
        RefreshGate();
        try
        {
            return await _prompter.CountdownAsync(seconds);
        }
        finally
        {
            // This is restored in finally, so a countdown that throws or is cancelled still gives
            // back the Start label.
            CountingDown = false;
            StartCommand.NotifyCanExecuteChanged();
            RefreshGate();
        }
    }

    /// <summary>The one process-wide voice; the shell's, injected before any reading.</summary>
    public VoiceHub? Voice { get; set; }

    /// <summary>
    /// The Start gate's word for another reading owning the shared engine.
    /// </summary>
    public Func<bool>? VoiceSetupReading { get; set; }

    /// <summary>Re-reads the shared-engine word into the Start gate.</summary>
    public void RefreshStartGate() => RefreshGate();

    private void OnPrompterClosed()
    {
        var practice = _session?.IsPractice == true;
        _otherVoice?.Dispose();
        _otherVoice = null;
        if (_session is not null)
        {
            // The session is disposed next, but its start may still be settling. The gate holds
            // Start off until that task completes, and the continuation refreshes the gate once it
            // does.
            _startSettling = _session.StartSettled;
            if (!_startSettling.IsCompleted)
            {
                // Fire and forget: the refresh goes through _post and only re-reads the gate.
                _ = _startSettling.ContinueWith(_ => _post(RefreshGate), TaskScheduler.Default);
            }
            _session.PhaseChanged -= ShowPhase;
            _session.PracticeEvidenceChanged -= OnPracticeEvidence;
            _session.StatusChanged -= ShowPhase;
            _session.Failed -= OnEngineFailed;
            _session.MicrophoneFailed -= OnMicrophoneFailed;
            _session.ResumeRefused -= OnResumeRefused;
            _session.Dispose();
        }

        _session = null;

        // Start is available again the moment the window is gone.
        SyncTalkLock();
        TalkClosed?.Invoke();
        // The resume offer survives a practice run and a staged record nobody has touched yet. Any
        // other close clears it.
        if (!practice && !ResumeOffer.HoldsUntouchedStagedRecord)
        {
            ResumeOffer.ClearForStop();
        }

        _meter?.Dispose();
        _meter = null;
        if (!BypassesLicense)
        {
            // The trial request after a talk is not awaited, so a slow network never delays the
            // close.
            _ = DeviceTrial?.RequestAfterTalkAsync();
        }

        IsOnPrompter = false;
        // Notices that cannot be closed belong to the talk, like the on-the-Prompter line, so they
        // leave with it. The resume offer's notice is the one exception and stays.
        if (Notice is { Closable: false, Action: not NoticeAction.ResumeOffer })
        {
            Notice = null;
        }

        ShowPhase();
        // The licence check was held off during the talk and runs now, since _session is null.
        _ = CheckLicenseWhenDueAsync();

        // Warm the engine again so the next press meets it ready.
        SchedulePrewarm();
    }

    /// <summary>Re-reads the session's phase and its user-facing line.</summary>
    private void ShowPhase()
    {
        var phase = _session?.Phase;
        IsLive = phase is ReadingPhase.Starting or ReadingPhase.Reading or ReadingPhase.Paused;
        PhaseText = phase switch
        {
            ReadingPhase.Starting => "Getting ready…",
            ReadingPhase.Reading or ReadingPhase.Paused or ReadingPhase.Ended
                => _session!.Status.Title,
            _ => "",
        };
        OnPropertyChanged(nameof(Phase));
        StopCommand.NotifyCanExecuteChanged();
        PauseResumeCommand.NotifyCanExecuteChanged();
        RefreshGate();
        // A phase change to Finished may be the moment a practice review completes, so the
        // evidence is checked on every phase update.
        OnPracticeEvidence();
    }

    private void OnEngineFailed(EngineError error) => Notice = new Notice(
        "RALVALIA stopped following",
        "Stop the reading and start it again. If it keeps happening, restart RALVALIA.",
        NoticeKind.Error, true, NoticeAction.Restart);

    private void OnMicrophoneFailed()
    {
        // The session pauses and is restartable in place: say what happened
        // and what resumes it.
        _session?.Pause();
        if (_session?.LastMicrophoneFailure is MicrophoneAccessDeniedException)
        {
            Notice = new Notice(
                "RALVALIA can't hear the microphone",
                "Let desktop apps use the microphone in Windows privacy settings, then resume.",
                NoticeKind.Warning, true, NoticeAction.OpenMicrophoneSettings);
            return;
        }
        Notice = new Notice(
            "RALVALIA can't hear the microphone",
            "Check that it's connected and not in use by another app, then resume.",
            NoticeKind.Warning, true, NoticeAction.None);
    }

    [RelayCommand]
    private void TryEngineAgain()
    {
        // When TryAgain refuses, state and notice are kept, so the failure stays on screen.
        if (!_engine.TryAgain())
        {
            return;
        }

        Notice = null;
        _engineSettled = false;
        _engineReady = false;
        _engineFailure = null;
        RefreshGate();
        WatchEngine();
    }

    [RelayCommand]
    private void OpenSettings() => _navigator.Open(null);

    [RelayCommand]
    private void OpenVoiceSettings() => _navigator.Open(SettingsSection.Voice);

    [RelayCommand]
    private void ActivateLicense() => _navigator.Open(SettingsSection.License);

    /// <summary>Leaves the first-run window for Talk; it does not open a second window.</summary>
    [RelayCommand]
    private void ContinueFromHero()
    {
        ShowHero = false;
        _settings.Update(s => s with { WelcomeDone = true });
    }

    /// <summary>Leaves the first-run window and opens the license page in this one.</summary>
    [RelayCommand]
    private void ActivateFromHero()
    {
        ContinueFromHero();
        _navigator.Open(SettingsSection.License);
    }

    public void Dispose()
    {
        _trialWait?.Cancel();
        DeviceTrial?.Dispose();
        _library.PropertyChanged -= OnLibraryPropertyChanged;
        _library.ScriptsChanged -= OnScriptsChanged;
        _license.StatusChanged -= RefreshGate;
        ResumeOffer.Changed -= OnResumeOfferChanged;
        _settings.Changed -= OnSettingsChanged;
        _settings.SaveFailingChanged -= OnSettingsSaveFailing;
        _gateTimer.Dispose();
        _prewarmTimer.Dispose();
        _session?.Dispose();
        _meter?.Dispose();
    }

    /// <summary>
    /// Asks the server once the cache's hour is up. A valid answer re-reads the status and
    /// so the gate; a failure is one warning and the cached status keeps working. Never
    /// asked during a talk: the window re-checks when its talk closes.
    /// </summary>
    public async Task CheckLicenseWhenDueAsync()
    {
        _license.Refresh();
        if (_session is null && _license.NeedsCheck)
        {
            await _license.CheckAsync(CancellationToken.None);
        }
    }

    /// <summary>The setup gain profile measured for an input device, if any.</summary>
    public Func<string, SetupGainProfile?>? SetupProfileForDevice { get; set; }

    /// <summary>
    /// The input device a device's own setup questions measured on, when any
    /// remains. The take starts on it; otherwise the chosen microphone is used.
    /// </summary>
    public Func<string?>? InputDeviceForTake { get; set; }

    /// <summary>
    /// Raised with the summary of a practice run once it has finished.
    /// </summary>
    public event Action<PracticeResult>? PracticeResultReady;

    public async Task StartPracticeAsync()
    {
        if (!PracticeRunRules.EntryEnabled(!TalkOpen, _library.HasSelection, true))
        {
            return;
        }
        // The flag is cleared per run, so each practice run hands over at most one result.
        _practiceResultQueued = false;
        await StartReadingAsync(practice: true);
    }

    private void OnPracticeEvidence()
    {
        var session = _session;
        // The result is built once, only for an auto-stopping practice run that has finished with
        // a review and a summary. The flag stops repeated evidence events from queuing it again.
        if (session is not { IsPractice: true, PracticeAutoStop: true } ||
            session.Phase != ReadingPhase.Ended ||
            !session.HasPracticeReview ||
            session.PracticeSummary is null ||
            _practiceResultQueued)
        {
            return;
        }

        _practiceResultQueued = true;
        var result = PracticeRunRules.Result(
            session.PracticeSummary,
            PracticeRunRules.Lines(session.Paragraphs),
            session.PracticeSpanEnd);

        // Close the prompter first, then hand the result over - only if this
        // is still the running session.
        _post(() =>
        {
            // By the time the posted work runs, the prompter may have closed or another talk may
            // have started. The result then belongs to nothing and is dropped.
            if (!ReferenceEquals(_session, session))
            {
                return;
            }
            _prompter.Close();
            PracticeResultReady?.Invoke(result);
        });
    }

    private enum LicenceDecision
    {
        Open,
        FreeTime,
        TrialEnded,
        Refused,
    }

    private sealed class TalkTransport(MainViewModel model) : ITalkTransport
    {
        public TalkStage Stage => model.TalkStage;
        /// <summary>
        /// 0 stands for no talk. Callers comparing generations see a change whenever a session
        /// begins or ends.
        /// </summary>
        public int TransportGeneration => model._session?.TransportGeneration ?? 0;

        public void Pause(TalkPauseCause cause)
        {
            if (model._session is { } session)
            {
                session.Pause(cause switch
                {
                    TalkPauseCause.Sleep => PauseCause.Sleep,
                    TalkPauseCause.Session => PauseCause.Session,
                    TalkPauseCause.KeepTalk => PauseCause.KeepTalk,
                    _ => PauseCause.User,
                });
            }
        }

        public void Resume(TalkResumeCause cause)
        {
            if (model._session is { } session)
            {
                session.Resume(cause switch
                {
                    TalkResumeCause.Wake => ResumeCause.Wake,
                    TalkResumeCause.KeepTalk => ResumeCause.KeepTalk,
                    _ => ResumeCause.User,
                });
            }
        }

        public void CancelOpening()
        {
            // Cancelling the trial wait covers an opening that has no session or prompter yet.
            // Closing the prompter covers one that has.
            model._trialWait?.Cancel();
            model._prompter.Close();
        }

        public void Stop()
        {
            model._trialWait?.Cancel();
            model._session?.Stop();
        }

        public void PlayPause()
        {
            var session = model._session;
            if (session is null)
            {
                return;
            }
            if (session.ReadyStart.IsLoading || session.Phase is not (ReadingPhase.Reading or ReadingPhase.Paused))
            {
                session.NoteTransportPress();
            }
            else if (session.Phase == ReadingPhase.Reading)
            {
                session.Pause();
            }
            else
            {
                session.Resume();
            }
        }
    }
}
