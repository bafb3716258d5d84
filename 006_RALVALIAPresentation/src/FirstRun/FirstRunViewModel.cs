/*
 * Turns a FirstReadModel into the flags and strings a first-run view binds to. These cover which
 * card shows and the titles, captions and buttons for voice access, microphone, reading hints,
 * failure and licence. Every property is computed from the model each time it is read, so nothing
 * here can fall out of step with it. The constructor subscribes to the model's Changed event, and
 * each change raises one PropertyChanged that covers every property. Dispose removes that
 * subscription. An optional delegate chooses between the two licence lines.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Setup;

namespace RALVALIA.Presentation.FirstRun {
  /// <summary>
  /// A self-contained, non-hostile moment between installing RALVALIA and reading: invite, read,
  /// see it follow, and hand back to your own script.
  ///
  /// This VM owns presentation state only: which step to show, captions and titles.
  /// </summary>
  public sealed class FirstRunViewModel : ObservableObject, IDisposable {
    /// <summary>
    /// Invoked on every read of LicenceLine rather than once, so its answer can change between
    /// reads.
    /// </summary>
    private readonly Func<bool>? _freeTimeRemains;

    public FirstRunViewModel(FirstReadModel model, Func<bool>? freeTimeRemains = null) {
      Model = model;
      _freeTimeRemains = freeTimeRemains;
      // This handler keeps the instance reachable from the model until Dispose removes it.
      Model.Changed += OnChanged;
    }

    public FirstReadModel Model { get; }

    //  Which card is showing
    public bool ShowWelcome => Model.MicrophoneSetupOnly && Model.Step == FirstRunStep.Welcome;
    /// <summary>
    /// The pattern reads as Step is (Welcome or Preparing). In a microphone-setup-only run Welcome
    /// goes to the welcome card instead, and Preparing then shows neither card.
    /// </summary>
    public bool ShowInvitation => !Model.MicrophoneSetupOnly
                                  && Model.Step is FirstRunStep.Welcome or FirstRunStep.Preparing;
    public bool ShowMicrophone => Model.Step == FirstRunStep.Microphone;
    /// <summary>
    /// ShowReading and ShowFailure split the Reading step on whether reading Failed, so during that
    /// step exactly one of them is true.
    /// </summary>
    public bool ShowReading => Model.Step == FirstRunStep.Reading
                               && Model.Reading != FirstReadReading.Failed;
    public bool ShowFailure => Model.Step == FirstRunStep.Reading
                               && Model.Reading == FirstReadReading.Failed;
    public bool ShowNowYours => Model.Step == FirstRunStep.Done;

    //  Invitation
    public string InvitationTitle => Model.VoiceAccess switch {
      VoiceAccess.Preparing => "Getting your voice ready.",
      VoiceAccess.NeedsRepair => "Let’s get voice following ready.",
      _                      => "A voice to remember.",
    };

    /// <summary>
    /// Only Preparing and NeedsRepair get their own text. Ready and any other value fall through to
    /// the sample invitation, matching InvitationTitle.
    /// </summary>
    public string InvitationSub => Model.VoiceAccess switch {
      VoiceAccess.Preparing =>
        "RALVALIA is preparing voice following on this PC. You can continue to your scripts while it finishes.",
      VoiceAccess.NeedsRepair =>
        "Voice following needs attention before you can read. Check My Setup shows the next step. Your scripts are ready to use.",
      _                      =>
        "RALVALIA learns your voice during your first reading in the prompter. You can also try a short sample now.",
    };

    //  "Your voice stays on this PC.", never "learns on your device"
    public string InvitationCaption =>
        Model.VoiceAccess == VoiceAccess.Ready
            ? "Optional sample · 30 s · English"
            : "Your voice stays on this PC.";

    /// <summary>
    /// At most one of these three is true, and all are false for a VoiceAccess value outside the
    /// three named.
    /// </summary>
    public bool InvitationIsReady => Model.VoiceAccess == VoiceAccess.Ready;
    public bool InvitationIsPreparing => Model.VoiceAccess == VoiceAccess.Preparing;
    public bool InvitationNeedsRepair => Model.VoiceAccess == VoiceAccess.NeedsRepair;

    //  The quiet alternative that can ask for no voice at all
    public bool InvitationQuietContinue => Model.VoiceAccess != VoiceAccess.Ready;

    //  Microphone
    public string MicrophoneTitle => Model.Microphone switch {
      FirstReadMicrophone.Asking     => "Let’s hear you.",
      FirstReadMicrophone.Denied      => "Allow your microphone.",
      FirstReadMicrophone.Restricted => "Microphone access is managed on this PC.",
      FirstReadMicrophone.Unavailable    => "No microphone found.",
      _                               => "Let’s hear you.",
    };

    /// <summary>
    /// Asking and every unlisted value, Granted included, share the same line.
    /// </summary>
    public string MicrophoneSub => Model.Microphone switch {
      FirstReadMicrophone.Asking     => "Your voice stays here.",
      FirstReadMicrophone.Denied      => "Turn it on in Settings › Privacy & security › Microphone, then come back.",
      FirstReadMicrophone.Restricted => "Ask your administrator to allow RALVALIA to use the microphone, then come back.",
      FirstReadMicrophone.Unavailable    => "Connect a microphone to continue.",
      _                               => "Your voice stays here.",
    };

    public bool MicrophoneShowsOpenSettings => Model.Microphone == FirstReadMicrophone.Denied;
    public bool MicrophoneShowsTryAgain => Model.Microphone == FirstReadMicrophone.Unavailable;
    public bool MicrophoneShowsAllow => Model.Microphone == FirstReadMicrophone.Asking;
    /// <summary>
    /// Granted access shows this button only in microphone-setup-only runs. Otherwise none of the
    /// microphone buttons here is true for Granted.
    /// </summary>
    public bool MicrophoneShowsContinue => Model.MicrophoneSetupOnly
                                           && Model.Microphone == FirstReadMicrophone.Granted;

    /// <summary>
    /// For Restricted this is the only microphone button, since no other flag matches it.
    /// </summary>
    public bool MicrophoneShowsContinueWithout =>
        Model.Microphone is FirstReadMicrophone.Denied
                         or FirstReadMicrophone.Restricted
                         or FirstReadMicrophone.Unavailable;

    //  Reading
    public string ReadingHintLine => Model.Hint switch {
      FirstReadHint.Listening => Model.ReadingRestartedAfterGrant
                                     ? "Microphone access is back on. The read starts again from the top."
                                     : "Listening…",
      FirstReadHint.NotHeard       => "RALVALIA hasn’t heard you yet.",
      FirstReadHint.Paused     => "Paused",
      _                        => "",
    };

    /// <summary>
    /// Non-empty only when paused, the same condition ReadingShowsSecondLine tests.
    /// </summary>
    public string ReadingHintSecondLine =>
        Model.Hint == FirstReadHint.Paused ? "Choose Resume in RALVALIA." : "";

    /// <summary>
    /// A hint value not named in ReadingHintLine still shows the hint, but with an empty line.
    /// </summary>
    public bool ReadingShowsHint => Model.Hint != FirstReadHint.None;
    public bool ReadingShowsSecondLine => Model.Hint == FirstReadHint.Paused;
    public bool ReadingShowsCheckSetup => Model.Hint == FirstReadHint.NotHeard;

    //  The status fact RALVALIA announces on read, never the excerpt
    public string ReadingAnnouncement =>
        Model.Hint == FirstReadHint.Paused ? "Paused. Choose Resume in RALVALIA." : ReadingHintLine;

    //  Failure: one next action, never a select
    public string FailureTitle => Model.FailureView.Title;
    /// <summary>
    /// All failure text and actions come from FailureView. At most one primary flag is true, and
    /// none is if Primary holds another value.
    /// </summary>
    public string FailureSub => Model.FailureView.Sub;
    public bool FailurePrimaryIsSettings => Model.FailureView.Primary == FirstReadFailureAction.OpenSettings;
    public bool FailurePrimaryIsReadAgain => Model.FailureView.Primary == FirstReadFailureAction.ReadAgain;
    public bool FailurePrimaryIsCheckSetup => Model.FailureView.Primary == FirstReadFailureAction.CheckMySetup;
    public bool FailureShowsQuietReadAgain => Model.FailureView.QuietReadAgain;

    //  Opt-in voice line
    public string VoiceLine1 => Model.VoiceLines.Count > 0 ? Model.VoiceLines[0] : "";
    /// <summary>
    /// The count checks return an empty string instead of indexing past the end. Lines after the
    /// second are never shown.
    /// </summary>
    public string VoiceLine2 => Model.VoiceLines.Count > 1 ? Model.VoiceLines[1] : "";
    public bool HasVoiceLine1 => Model.VoiceLines.Count > 0;
    public bool HasVoiceLine2 => Model.VoiceLines.Count > 1;

    /// <summary>
    /// The first-run licence blurb, shown when <see cref="FirstReadModel.NeedsLicence"/> says so.
    /// </summary>
    public bool ShowLicenceCard => Model.NeedsLicence;

    /// <summary>
    /// Only an explicit true from the delegate picks the trial line. With no delegate, or a false
    /// result, the Pro line is shown.
    /// </summary>
    public string LicenceLine =>
        _freeTimeRemains?.Invoke() == true
            ? "After your 7-day trial, a licence keeps RALVALIA following your voice."
            : "Reading with RALVALIA needs RALVALIA Pro. Your scripts and slides stay yours to open and export.";

    /// <summary>
    /// After this the model's changes no longer raise PropertyChanged here.
    /// </summary>
    public void Dispose() => Model.Changed -= OnChanged;

    /// <summary>
    /// An empty property name tells bindings that every property may have changed, so each one
    /// re-reads the model.
    /// </summary>
    private void OnChanged() => OnPropertyChanged(string.Empty);
  }
}
