using System;

namespace RALVALIA.Core.Updates;

/// <summary>Inputs established before a deferred check was scheduled and after its delay.</summary>
/// <param name="TakeOpen">A take, its review, or publish preparation/execution is open.</param>
/// <param name="LiveSession">Dictation, live translation, guided tour, or audio playback is present.</param>
/// <param name="MicrophoneInUse">Whether a recent microphone sample reported use.</param>
/// <param name="LaunchSettled">Launch and first-run setup have settled, including history recovery.</param>
/// <param name="SetupAssistantOpen">First-run guide or Slide Assistant first-use setup is open.</param>
/// <param name="VoiceMemoryRoundRunning">A voice-memory answer or learn round is running.</param>
/// <param name="IdleSeconds">Seconds since the last keyboard or pointer input, when observable.</param>
/// <param name="NetworkConstrained">The current network is cellular-metered or explicitly low quality.</param>
public sealed record UpdateQuietInputs(
    bool TakeOpen,
    bool LiveSession,
    bool? MicrophoneInUse,
    bool LaunchSettled,
    bool SetupAssistantOpen,
    bool VoiceMemoryRoundRunning,
    double? IdleSeconds,
    bool NetworkConstrained)
{
    /// <summary>
    /// Every gate must pass. MicrophoneInUse must be exactly false, so an unknown (null) microphone
    /// state blocks a check just as active use does.
    /// </summary>
    public bool PresentationAllowed =>
        !TakeOpen && !LiveSession && MicrophoneInUse == false && LaunchSettled && !SetupAssistantOpen;

    /// <summary>
    /// IdleSeconds &gt;= 300 is false when IdleSeconds is null, so a background check needs at
    /// least five observed idle minutes.
    /// </summary>
    public bool BackgroundAllowed =>
        PresentationAllowed &&
        !VoiceMemoryRoundRunning &&
        IdleSeconds >= 300 &&
        !NetworkConstrained;
}

public static class UpdatePolicy
{
    public static readonly TimeSpan QuietPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>Minimum time between automatic checks.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// A sample counts only if it is under ten seconds old and not dated in the future. For
    /// example, a sample taken 9.9 s ago is fresh, but one taken 10 s ago is not.
    /// </summary>
    public static bool IsMicrophoneSampleFresh(DateTimeOffset now, DateTimeOffset sampledAt) =>
        now >= sampledAt && now - sampledAt < TimeSpan.FromSeconds(10);

    /// <summary>
    /// A user-initiated check skips the idle, voice-memory and network gates but still needs
    /// PresentationAllowed. Nothing runs while the row is hidden.
    /// </summary>
    public static bool MayCheck(bool rowShown, bool automatic, bool userInitiated, UpdateQuietInputs quiet) =>
        rowShown && quiet.PresentationAllowed && (userInitiated || (automatic && quiet.BackgroundAllowed));

    /// <summary>An automatic check is due when none has completed yet or twenty-four hours have elapsed since the last one.</summary>
    public static bool IsDue(DateTimeOffset now, DateTimeOffset? lastCheck) =>
        lastCheck is not { } last || (now - last) >= CheckInterval;
}
