using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Voice;

namespace RALVALIA.Presentation.Voice;

/// <summary>
/// FF-0564/FF-0997: the guided My Voice walkthrough as one page — pitch, read, trial,
/// done — and its failure states.
/// </summary>
public sealed class GuidedVoiceReadViewModel : ObservableObject, IDisposable
{
    private readonly GuidedVoiceFlow _flow;
    private readonly Action _openLicense;

    public GuidedVoiceReadViewModel(GuidedVoiceFlow flow, Action openLicense)
    {
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(openLicense);
        _flow = flow;
        _openLicense = openLicense;
        _flow.Changed += OnChanged;
    }

    /// <summary>FF-FOUND-0023: the guide reads as its own window.</summary>
    public static string WindowTitle => "RALVALIA setup";

    /// <summary>
    /// Only the read and trial steps can fail; pitch and done never show failure text.
    /// </summary>
    private bool Failed => _flow.Step switch
    {
        GuidedStep.VoiceReading => _flow.Reading.Kind == GuidedReadingKind.Failed,
        GuidedStep.VoiceTrial => _flow.TrialState.Kind == GuidedReadingKind.Failed,
        _ => false,
    };

    private bool NeedsPro => _flow.VoiceAccess == GuidedVoiceAccess.RequiresPro;

    /// <summary>FF-FOUND-0027: the header shows only on the read and trial steps, and not
    /// in a failure state.</summary>
    public bool ShowsHeader
    {
        // `is` binds tighter than &&, so this reads as !Failed && (Step is Read or Trial).
        get => !Failed && _flow.Step is GuidedStep.VoiceReading or GuidedStep.VoiceTrial;
    }

    public static string Header => "My Voice";

    // —— prompter surface ——

    /// <summary>True while the read or the trial is listening.</summary>
    public bool IsListening => _flow.Step switch
    {
        GuidedStep.VoiceReading => _flow.Reading.Kind == GuidedReadingKind.Listening,
        GuidedStep.VoiceTrial => _flow.TrialState.Kind == GuidedReadingKind.Listening,
        _ => false,
    };

    // —— page surface ——

    public string Title => _flow.Step switch
    {
        GuidedStep.VoiceIntro => _flow.IntroTitle,
        GuidedStep.VoiceReading => Failed ? FailureTitle : "",
        GuidedStep.VoiceTrial => Failed ? FailureTitle : "Give it a try.",
        _ => _flow.DoneTitle,
    };

    public string Subtitle => _flow.Step switch
    {
        GuidedStep.VoiceIntro => _flow.IntroSubtitle,
        GuidedStep.VoiceReading => Failed ? FailureSubtitle : "",
        GuidedStep.VoiceTrial => Failed ? FailureSubtitle : _flow.TrialOutcomeLine,
        _ => _flow.DoneSubtitle,
    };

    public bool HasTitle => Title.Length > 0;

    public bool HasSubtitle => Subtitle.Length > 0;

    public bool HasCaption => Caption.Length > 0;

    public string Caption => _flow.Step switch
    {
        GuidedStep.VoiceIntro => _flow.IntroCaption,
        GuidedStep.VoiceReading when !Failed => _flow.AsksToKeepReading
            ? "Keep reading a little longer." : "Read at your own pace.",
        _ => "",
    };

    /// <summary>The progress bar shows while reading.</summary>
    public bool ShowsProgress => _flow.Step == GuidedStep.VoiceReading && !Failed;

    /// <summary>
    /// Capped at 1.0 because the lit count can go past the sample word count; 30 lit of 25 words
    /// shows full.
    /// </summary>
    public double Progress => Math.Min(
        1.0, (double)_flow.ReadingLit / GuidedVoiceFlow.SampleWords.Count);

    public bool ShowsPreparing => _flow.Step == GuidedStep.VoiceIntro
        && _flow.VoiceAccess == GuidedVoiceAccess.Preparing;

    public static string PreparingLine => "Setting up voice following…";

    public string PrimaryText => _flow.Step switch
    {
        GuidedStep.VoiceIntro => NeedsPro ? "Get or Activate RALVALIA Pro…" : "Read in the Prompter",
        GuidedStep.VoiceReading => Failed
            ? (NeedsPro ? "Get or Activate RALVALIA Pro…" : "Read Again")
            : "Try It",
        GuidedStep.VoiceTrial => Failed ? "Read Again" : "Continue",
        _ => "Done",
    };

    /// <summary>No primary button while preparing.</summary>
    public bool PrimaryVisible => !ShowsPreparing;

    /// <summary>
    /// Every failed state and the pitch and done steps leave the primary button enabled; only a
    /// working read or trial waits on the flow.
    /// </summary>
    public bool PrimaryEnabled => _flow.Step switch
    {
        GuidedStep.VoiceReading when !Failed => _flow.CanTryIt,
        GuidedStep.VoiceTrial when !Failed => _flow.CanContinueFromTrial,
        _ => true,
    };

    public static string SecondaryText => "Read Again";

    /// <summary>
    /// On the trial the secondary reread is offered only after enrolment was refused.
    /// </summary>
    public bool SecondaryVisible
        => !Failed && (_flow.Step == GuidedStep.VoiceReading
            || (_flow.Step == GuidedStep.VoiceTrial && _flow.EnrolmentRefused));

    /// <summary>The quiet exit, labelled by what it does.</summary>
    public string TertiaryText => _flow.Step switch
    {
        GuidedStep.VoiceIntro => "Do This Later",
        _ when Failed => "Continue to My Scripts",
        _ => "Continue Without My Voice",
    };

    /// <summary>FF-0997: always on the pitch; on the read once failed or once the exit is
    /// offered; on the trial only once failed.</summary>
    public bool TertiaryVisible => _flow.Step switch
    {
        GuidedStep.VoiceIntro => true,
        GuidedStep.VoiceReading => Failed || _flow.ExitOffered,
        GuidedStep.VoiceTrial => Failed,
        _ => false,
    };

    // —— commands ——

    public void Primary()
    {
        // Without access, the pitch and the failures open the license page.
        if (NeedsPro && (_flow.Step == GuidedStep.VoiceIntro || Failed))
        {
            // Checked before Failed, so with account access a failure opens the licence page
            // rather than rereading.
            _openLicense();
            return;
        }
        if (Failed)
        {
            // FF-FOUND-0027: a failed trial returns to the read.
            if (_flow.Step == GuidedStep.VoiceTrial)
            {
                _flow.RereadFromTrial();
                return;
            }
            _flow.RestartReading();
            return;
        }
        _flow.Next();
    }

    public void Secondary()
    {
        if (_flow.Step == GuidedStep.VoiceTrial)
        {
            _flow.RereadFromTrial();
            return;
        }
        _flow.RestartReading();
    }

    public void Tertiary()
    {
        // From a failure the exit finishes the guide; otherwise it continues without voice.
        if (Failed)
        {
            _flow.Finish();
            return;
        }
        _flow.ContinueWithoutVoice();
    }

    private string FailureTitle
    {
        get
        {
            // Order matters: the access case overrides the microphone and input-loss messages.
            if (NeedsPro) return "Your voice. Your RALVALIA.";
            if (_flow.FailureIsMicrophone) return "The reading stopped.";
            return _flow.FailureIsInputLoss
                ? "The microphone stopped sending sound."
                : "RALVALIA couldn't get voice following ready";
        }
    }

    private string FailureSubtitle
    {
        get
        {
            if (NeedsPro) return "My Voice unlocks with RALVALIA Pro. Your scripts and slides stay yours to open and export.";
            if (_flow.FailureIsMicrophone) return "Turn it on in Windows Settings › Privacy & security › Microphone, then come back.";
            return _flow.FailureIsInputLoss
                ? "Choose Read Again to start the read over."
                : "Restart RALVALIA. If it keeps happening, install it again.";
        }
    }

    public void Dispose()
    {
        _flow.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        // An empty name raises a change for every property, since any flow change can alter most
        // of them.
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>
/// FF-0564: the prompter seam for the walkthrough, so Core never names a Presentation type.
/// </summary>
public sealed class PrompterAdapter : IGuidedPrompter
{
    private readonly IPrompterPresenter _presenter;

    public PrompterAdapter(IPrompterPresenter presenter)
    {
        _presenter = presenter;
    }

    public void Open(Core.Reading.ReadingSession session, Action closed)
    {
        _presenter.Open(session, closed);
    }

    public void Close()
    {
        _presenter.Close();
    }
}

/// <summary>
/// FF-0513/FF-0564: the bindable wrapper over the voice settings page model — the state line,
/// the setting picker, set up, and forget.
/// </summary>
public sealed class VoiceSettingsViewModel : ObservableObject, IDisposable
{
    private readonly VoiceSettingsModel _model;

    public VoiceSettingsViewModel(VoiceSettingsModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        _model.Changed += OnChanged;
    }

    public static string Title => VoiceSettingsModel.Title;

    /// <summary>The picker's items; the selection binds to <see cref="SettingIndex"/>.</summary>
    public IReadOnlyList<string> Choices => _model.Choices;

    public int SettingIndex
    {
        get => _model.SettingIndex;
        set
        {
            // An index out of range is ignored instead of throwing, which covers the -1 a picker
            // sends when it clears.
            if (value >= 0 && value < VoiceRecognitionRowModel.Settings.Count)
            {
                _model.Choose(VoiceRecognitionRowModel.Settings[value]);
            }

            // Notify even when Choose refused the row, so the view's selection corrects.
            OnPropertyChanged(nameof(SettingIndex));
        }
    }

    public string StatusLine => _model.StatusLine;

    public string LockedLine => _model.LockedLine ?? "";

    public bool HasLockedLine => _model.LockedLine != null;

    public string Help => _model.Help;

    public bool PopUpEnabled => _model.PopUpEnabled;

    /// <summary>The picker's automation name.</summary>
    public string AccessibleName => _model.AccessibleName;

    public string RecognizeTip => _model.Available ? "" : "Coming soon";

    public bool SetUpEnabled => _model.SetUpEnabled;

    public string SetUpHelp => _model.SetUpHelp;

    public string SetUpTip => _model.SetUpAvailable ? "" : "Coming soon";

    public Task SetUpAgainAsync() => _model.SetUpAgainAsync();

    public bool ForgetDrawn => _model.ForgetDrawn;

    public bool ForgetEnabled => _model.ForgetEnabled;

    public string ForgetHelp => _model.ForgetHelp;

    public Task ForgetAsync() => _model.ForgetAsync();

    public void PageShown() => _model.PageShown();

    public void Dispose() => _model.Changed -= OnChanged;

    private void OnChanged() => OnPropertyChanged(string.Empty);
}
