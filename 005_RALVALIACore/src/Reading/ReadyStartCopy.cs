namespace RALVALIA.Core.Reading;

public static class ReadyStartCopy
{
    // "Getting ready…" — the start is under way, audio may still be missing.
    // "Waiting for audio." — the microphone is live, no sound has arrived yet.
    public const string Preparing = "Getting ready…";
    /// <summary>
    /// Shown once the microphone is live but before first audio; distinct from Preparing.
    /// </summary>
    public const string WaitingForAudio = "Waiting for audio.";

    public const string Cue = "Read now.";
    public const string CueSpoken = "Ready. Read now.";

    /// <summary>
    /// Stall wording: the wait goes on after a stall, so the line says RALVALIA is still listening.
    /// </summary>
    public const string NoAudio = "No sound reaches RALVALIA yet — still listening";
    public const string MicrophoneGettingReady = "Getting the microphone ready…";
    public const string HoldEscToCancel = "Hold Esc to cancel";
    public const string HoldEscToCancelSpoken = "Hold Escape to cancel.";

    /// <summary>
    /// Display names for each step.
    /// </summary>
    public static string StepName(ReadyStart.Step step) => step switch
    {
        ReadyStart.Step.Script => "Script",
        ReadyStart.Step.Model => "Speech model",
        ReadyStart.Step.Microphone => "Microphone",
        ReadyStart.Step.FirstAudio => "First sound",
        // A future Step case must fail loudly, never read as a plausible step.
        _ => throw new ArgumentOutOfRangeException(nameof(step)),
    };
}

public static class RemoteAudioEndpoint
{
    /// <summary>Windows' remote-audio endpoint form factor.</summary>
    public const uint RemoteNetworkDeviceFormFactor = 0; // RemoteNetworkDevice, Mmdeviceapi.h

    /// <summary>
    /// Matched case-insensitively anywhere in the friendly name.
    /// </summary>
    public const string RemoteAudioName = "Remote Audio";
    public const string LoggedOnlyNote = "RDP endpoint, logged only";

    // A remote session, a remote form factor, or a remote-audio name each
    // mark the endpoint as remote.
    public static bool IsRemote(string? friendlyName, uint? formFactor, bool inRemoteSession)
        => inRemoteSession
           || formFactor == RemoteNetworkDeviceFormFactor
           || (friendlyName?.Contains(RemoteAudioName, StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Whether a rate-change error restarts capture: a remote endpoint is left
    /// alone, a local one is restarted.
    /// </summary>
    public static bool RateErrorRestartsCapture(bool remoteEndpoint) => !remoteEndpoint;
}
