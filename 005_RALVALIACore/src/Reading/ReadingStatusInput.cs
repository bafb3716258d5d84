using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>
/// Every fact RALVALIA reads to decide the single status the user sees, taken as one immutable
/// snapshot so the same inputs always decide the same status wherever it is read.
/// </summary>
public sealed record ReadingStatusInput
{
    public ReadingStatusPhase Phase { get; init; }
    public string StartingTitle { get; init; } = "";
    public MicrophoneAccess Permission { get; init; } = MicrophoneAccess.Unknown;
    public string DisplayIssue { get; init; }
    public string BlockReason { get; init; }
    public bool StartFailed { get; init; }
    public bool Interrupted { get; init; }
    public bool Reconnecting { get; init; }
    public bool UncertainInput { get; init; }
    public bool NoAudioReached { get; init; }
    public bool Holding { get; init; }
    public int Progress { get; init; }
    public bool LinesCovered { get; init; }
    public string FindingPlace { get; init; }
    public bool InputKept { get; init; }
    public bool CatchingUp { get; init; }
    public bool LightModelNote { get; init; }
    public string FailureLine { get; init; }
    public bool OwnOtherSpeakerPress { get; init; }
    public string ResumeKey { get; init; }
    public bool ReconnectingMicrophone { get; init; }
    public string PausedBlockLine { get; init; }
    public string VoiceRevokedLine { get; init; }
    public IdleModelsReason? IdleModels { get; init; }

    /// <summary>
    /// The line for RALVALIA retrying a speech-engine failure on its own. While paused the
    /// paused line always wins; otherwise a stream failure names the stopped microphone and
    /// any other cause reads as listening again shortly.
    /// </summary>
    public static string BuildFailureLine(
        KeepTalkCause? cause,
        bool paused,
        string key)
    {
        // Built up front because every branch below returns it whenever paused, so a paused page
        // never shows a failure or "listening again" line.
        var pausedLine = key != null ? ReadingStatusCopy.ListeningPaused(key) : "Listening paused — choose Resume in RALVALIA.";
        switch (cause)
        {
            // These two causes mean the audio stream itself stopped, so the line points at the
            // microphone and the Pause-then-Resume step instead of a silent retry.
            case KeepTalkCause.EngineStopped:
            case KeepTalkCause.AudioInputSilent:
                return paused ? pausedLine : key != null ? ReadingStatusCopy.AudioStopped(key) : "The microphone stopped sending audio — choose Pause, then Resume in RALVALIA.";
            // Any other cause, including a null one, is treated as a retry RALVALIA recovers from
            // without the user acting.
            default:
                return paused ? pausedLine : "Listening again in a moment";
        }
    }

    /// <summary>
    /// Names the recovery while RALVALIA is working out where the spoken lines are — the view
    /// re-listens through the hold and the tracker is searching — so hold, recognition
    /// trouble and a finding place still read as the one condition they are together
    /// instead of jumping between statuses.
    /// </summary>
    public static string FindingPlaceLine(
        bool stageIsHold,
        RecognitionHealth health,
        bool trackerSearching)
    {
        // A hold with failing recognition takes priority over searching, so while both hold the
        // user sees that listening restarts and their place is kept.
        if (stageIsHold && health == RecognitionHealth.Failing)
            return "Starting to listen again — RALVALIA keeps your place.";
        if (trackerSearching)
            return "Finding your place";
        // Null means no finding-place line applies, and the caller falls back to its other
        // statuses.
        return null;
    }

    /// <summary>
    /// Folds the shared model cache's readiness into the status of a page that has not
    /// started yet, so it is shown the actual problem instead of "Ready": preparing reads as
    /// starting, and a missing activation, a needed restore or a failed restore surfaces as
    /// its idle-models reason unless another reason is already shown. Any other phase passes
    /// through untouched.
    /// </summary>
    public static (ReadingStatusPhase Phase,
                   string StartingTitle,
                   string IdlePrimary,
                   IdleModelsReason? IdleModels) ModelsGate(
        ReadingStatusPhase phase,
        string startingTitle,
        ModelsReadiness readiness,
        string restoreFailureLine,
        string reason)
    {
        // Only an idle page is gated; a running page keeps its phase and title and never gets an
        // idle-models reason.
        if (phase != ReadingStatusPhase.Idle)
            return (phase, startingTitle, reason, null);
        switch (readiness)
        {
            case ModelsReadiness.Preparing:
                // Preparing models turns the idle page into a starting one, so it never shows
                // "Ready" before voice following can run.
                return (ReadingStatusPhase.Starting, "Setting up voice following…", reason, null);
            case ModelsReadiness.NotActivated:
                // An existing reason wins, so the models reason stays null and the two never show
                // at once.
                return (phase, startingTitle, reason,
                        reason != null ? null : new IdleModelsReason(IdleModelsKind.NeedsPro, null));
            case ModelsReadiness.RestoreNeeded:
                return (phase, startingTitle, reason,
                        reason != null ? null : new IdleModelsReason(IdleModelsKind.NotSetUp, null));
            case ModelsReadiness.RestoreFailed:
                // Only the failed restore carries a line, the restore failure text to show with
                // the set-up-failed reason.
                return (phase, startingTitle, reason,
                        reason != null ? null : new IdleModelsReason(IdleModelsKind.SetUpFailed, restoreFailureLine));
            default:
                return (phase, startingTitle, reason, null);
        }
    }
}
