namespace RALVALIA.Core.Voice;

/// <summary>
/// The facts the Voice Settings page shows about recognizing your voice,
/// derived from the hub's current snapshot.
///
/// The Recognize row and the Forget and Set Up buttons are disabled while a
/// talk is running; the rest of the page stays readable.
/// </summary>
public sealed class VoiceSettingsModel : IDisposable
{
    /// <summary>
    /// Names a pane that exists but does nothing here yet, so no platform's
    /// accessible name contains an empty word.
    /// </summary>
    public const string ComingSoon = "Coming soon";

    private readonly VoiceHub _hub;
    private readonly IVoiceDialogs _dialogs;
    private readonly IGuidedVoiceLauncher? _launcher;
    private ForgetResult _forgetResult = ForgetResult.None;
    private bool _refusedForTalk;
    private bool _confirming;
    private bool _takeBegan;

    public VoiceSettingsModel(
        VoiceHub hub,
        IVoiceDialogs dialogs,
        IGuidedVoiceLauncher? launcher = null)
    {
        ArgumentNullException.ThrowIfNull(hub);
        ArgumentNullException.ThrowIfNull(dialogs);
        _hub = hub;
        _dialogs = dialogs;
        _launcher = launcher;
        // Subscribed for the model's whole life; Dispose removes the handler, so a host that never
        // disposes keeps this model reachable from the hub.
        _hub.Changed += OnHubChanged;
    }

    /// <summary>
    /// Raised when any row may have changed. The host re-binds the whole page
    /// on the signal rather than patching labels one at a time.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Set by the host when this run took part in voice comparison, so Forget
    /// stays drawn even without a saved voice.
    /// </summary>
    public bool VoiceMemoryWitnessRuns { get; set; }

    /// <summary>
    /// Whether there is a voice model to ask. While false every row reports
    /// its default rather than whatever an empty snapshot would.
    /// </summary>
    public bool Available => _hub.Available;

    /// <summary>
    /// The row's inputs. Before the hub has a snapshot this answers for the
    /// defaults of <see cref="VoiceRecognitionInputs"/>.
    /// </summary>
    public VoiceRecognitionInputs Inputs => _hub.Current?.ToInputs() ?? new VoiceRecognitionInputs();

    /// <summary>
    /// Whether the page is locked because a talk is running.
    /// </summary>
    public bool Locked => Available && Inputs.IsLocked;

    public static string Title => "Recognize my voice";

    /// <summary>
    /// The chooser's labels, in the order of <see cref="VoiceRecognitionRowModel.Settings"/>.
    /// </summary>
    public IReadOnlyList<string> Choices { get; } =
        [.. VoiceRecognitionRowModel.Settings.Select(VoiceRecognitionRowModel.Label)];

    /// <summary>The chooser's selected index.</summary>
    public int SettingIndex =>
        Available
            ? Math.Max(0, VoiceRecognitionRowModel.Settings.ToList().IndexOf(Inputs.Setting))
            : 0;

    /// <summary>The control's reading and its voice-over name.</summary>
    public string StatusLine => Available ? VoiceRecognitionRowModel.StatusLine(Inputs) : ComingSoon;

    /// <summary>Why the row is off, when it is. Nothing while it works.</summary>
    public string? LockedLine => Available ? VoiceRecognitionRowModel.LockedLine(Inputs) : null;

    /// <summary>The row's explanation; see VoiceRecognitionRowModel.Help.</summary>
    public string Help => VoiceRecognitionRowModel.Help(Inputs);

    /// <summary>
    /// Whether the Recognize row's chooser can be driven at all. It is disabled
    /// when <see cref="Locked"/> or when the launch argument chose the mode.
    /// </summary>
    public bool PopUpEnabled =>
        Available && !VoiceRecognitionRowModel.PopUpIsDisabled(Inputs);

    /// <summary>The row's accessible name.</summary>
    public string AccessibleName => Available ? VoiceRecognitionRowModel.VoiceOverLabel(Inputs) : Title;

    /// <summary>Applies a choice from the Recognize row, when the row may be driven.</summary>
    public void Choose(VoiceRecognitionSetting setting)
    {
        // The chooser is only a first guard; a call made while locked or while a launch argument
        // chose the mode changes nothing and raises no Changed.
        if (!PopUpEnabled)
        {
            return;
        }

        // Raise follows so the page re-binds even if the hub does not signal the new setting
        // itself.
        _hub.SetRecognition(setting);
        Raise();
    }

    /// <summary>
    /// Whether "Set Up Voice Recognition Again" is offered: only when the host
    /// supplied a launcher.
    /// </summary>
    public bool SetUpAvailable => Available && _launcher != null;

    /// <summary>Whether it may be pressed: never while a talk is running.</summary>
    public bool SetUpEnabled => SetUpAvailable && !Locked;

    /// <summary>
    /// What it says: offered where it can be done, and said where it cannot.
    /// </summary>
    public string SetUpHelp
    {
        get
        {
            if (!SetUpAvailable)
            {
                return ComingSoon;
            }

            return Locked
                ? "Available when you stop reading."
                : "For a new microphone or another presenter. RALVALIA keeps one voice per user account on this PC.";
        }
    }

    /// <summary>
    /// Press it. Asked first, because doing it replaces the saved voice.
    /// The lock is checked again here: disabling the control is only a first guard.
    /// </summary>
    public async Task SetUpAgainAsync()
    {
        // Also covers an unavailable hub, since SetUpAvailable needs both a model and a launcher.
        if (_launcher == null || !SetUpAvailable)
        {
            return;
        }

        // Focus belongs with the window that is already open.
        if (_launcher.IsOpen)
        {
            _launcher.BringToFront();
            return;
        }

        // The lock is checked after the open-window case, so a setup window already open is still
        // brought forward during a talk.
        if (Locked)
        {
            await _dialogs.InformBusyAsync();
            return;
        }

        // A declined or dismissed prompt leaves everything as it was and raises nothing.
        if (!await _dialogs.ConfirmReplaceAsync())
        {
            return;
        }

        _launcher.Open();
    }

    /// <summary>
    /// Whether the Forget button is drawn: only while there is something the
    /// press could change or a result to say.
    /// </summary>
    public bool ForgetDrawn =>
        Available
        && ForgetVoiceRules.IsDrawn(
            hasVoice: _hub.Current?.HasVoice ?? false,
            witnessRuns: VoiceMemoryWitnessRuns,
            resultToSay: _forgetResult != ForgetResult.None);

    /// <summary>
    /// The kind of result <see cref="ForgetAsync"/> last learned, so the host can
    /// announce it. None when no request has completed this showing.
    /// </summary>
    private enum ForgetResult
    {
        None,
        Deleted,
        NoneSaved,
    }

    /// <summary>Whether the Forget button may be pressed: never while a talk is running.</summary>
    public bool ForgetEnabled => Available && !Locked;

    /// <summary>
    /// Why the button is off when it is, or what the last press did. A refusal
    /// overrides the rest until the next showing or press.
    /// </summary>
    public string ForgetHelp
    {
        get
        {
            // A refusal is sticky until PageShown or the next press, even after the talk ends and
            // Locked turns false.
            if (_refusedForTalk || Locked)
            {
                return "Available when you stop reading.";
            }

            return _forgetResult switch
            {
                ForgetResult.Deleted => "Deleted. The next talk learns from scratch.",
                ForgetResult.NoneSaved => "No voice was saved. The next talk learns from scratch.",
                _ => "Deletes only My Voice on this PC; learned words and the rest stay. Set it up again from the row above.",
            };
        }
    }

    public async Task ForgetAsync()
    {
        if (!ForgetEnabled)
        {
            return;
        }

        // Both flags start clear for each press, so a refusal from an earlier press cannot block
        // this one.
        _refusedForTalk = false;
        _takeBegan = false;

        // The prompt is async; a talk that begins while it is open is recorded
        // by OnHubChanged and refuses the delete.
        _confirming = true;
        // The finally clears _confirming even when the dialog throws, so later hub changes are not
        // mistaken for a talk beginning mid-prompt.
        bool confirmed;
        try
        {
            confirmed = await _dialogs.ConfirmForgetAsync();
        }
        finally
        {
            _confirming = false;
        }

        if (!confirmed)
        {
            return;
        }

        // Checked again after the await: the lock can have come and gone while the prompt was
        // open, which _takeBegan records, or be on now.
        if (!ForgetVoiceRules.MayDelete(_takeBegan, Locked))
        {
            _refusedForTalk = true;
            Raise();
            return;
        }

        // The helper reports only ok/error; whether anything was saved is read
        // from the snapshot before the delete.
        bool hadVoice = _hub.Current?.HasVoice == true;

        // Any status other than Ok or Refused leaves the earlier result and flags untouched,
        // though the page is still re-bound.
        switch (_hub.ForgetVoice())
        {
            case VoiceCommandStatus.Ok:
                // The result keeps the Forget button drawn after the saved voice is gone, so the
                // outcome can still be said.
                _forgetResult = hadVoice ? ForgetResult.Deleted : ForgetResult.NoneSaved;
                break;
            case VoiceCommandStatus.Refused:
                _refusedForTalk = true;
                break;
        }

        Raise();
    }

    /// <summary>
    /// Once per showing: clears the last press's result and refreshes the
    /// snapshot so the text does not predate the showing.
    /// </summary>
    public void PageShown()
    {
        _forgetResult = ForgetResult.None;
        _refusedForTalk = false;
        // Refresh may raise hub Changed itself; the extra Raise makes sure the cleared result is
        // shown either way.
        _hub.Refresh();
        Raise();
    }

    public void Dispose()
    {
        _hub.Changed -= OnHubChanged;
    }

    private void OnHubChanged()
    {
        // A talk that locks the page while the Forget prompt is open refuses
        // the delete once the prompt answers.
        if (_confirming && Locked)
        {
            // Only set while the prompt is open; a lock seen at other times is left to Locked
            // itself.
            _takeBegan = true;
        }

        Raise();
    }

    private void Raise() => Changed?.Invoke();
}
