namespace RALVALIA.Presentation.Status;

/// <summary>
/// The five things the menu bar tells you about RALVALIA.
/// </summary>
/// <remarks>
/// This decides what is on the menu bar. It says nothing about how the
/// signal is produced.
///
/// Silence for a fraction of a second is not shown. So the light waits.
/// See <see cref="StatusLight.RevealSeconds"/>.
/// </remarks>
public enum StatusLightState
{
    /// <summary>RALVALIA is not reading anything</summary>
    Idle,
    /// <summary>Following your voice</summary>
    Following,
    /// <summary>
    /// Reading, but RALVALIA cannot follow the script at this spot.
    /// </summary>
    Waiting,
    /// <summary>
    /// You pressed Pause.
    /// </summary>
    Paused,
    /// <summary>
    /// The microphone has gone silent.
    /// </summary>
    CantHearMic
}

/// <summary>
/// What the status surface is given to decide the light.
/// </summary>
public readonly record struct StatusLightInputs(
    bool Reading,
    bool Paused           = false,
    bool MicSilent        = false,
    double? WaitingSince  = null,
    bool GettingReady     = false,
    double Now            = 0);

/// <summary>
/// The five states, and the one rule.
/// </summary>
/// <remarks>
/// A word that was silent for less than <see cref="RevealSeconds"/> is
/// not a change and does not show. Once it has been silent for longer,
/// the light says so.
/// </remarks>
public static class StatusLight
{
    /// <summary>
    /// How long RALVALIA has to have been unable to follow before it says so.
    /// </summary>
    public const double RevealSeconds = 1.2;

    /// <summary>What to show right now.</summary>
    public static StatusLightState Make(StatusLightInputs inputs)
    {
        // Not reading outranks everything else, so a paused or silent microphone with no session
        // still shows Idle.
        if (!inputs.Reading) return StatusLightState.Idle;
        // Pause is checked before the microphone, so a deliberate pause never reads as a fault.
        if (inputs.Paused) return StatusLightState.Paused;

        // Counted as soon as it happens, and not subject to the rule.
        if (inputs.MicSilent) return StatusLightState.CantHearMic;

        // Getting ready shows Waiting at once, without the grace period.
        if (inputs.GettingReady) return StatusLightState.Waiting;

        // How long the words behind this have been silent.
        double gap = inputs.WaitingSince.HasValue
            ? inputs.Now - inputs.WaitingSince.Value
            : 0;

        // At exactly RevealSeconds the light turns: since 10.0 and now 11.2 gives 1.2, which is
        // Waiting. With no WaitingSince the gap is 0, so it stays Following.
        return gap >= RevealSeconds
            ? StatusLightState.Waiting
            : StatusLightState.Following;
    }

    /// <summary>
    /// When the light can next change, if something stays the same
    /// until then.
    /// </summary>
    public static double? NextChange(StatusLightInputs inputs)
    {
        // Only a silence that has not been shown yet has a change ahead.
        if (!inputs.Reading || inputs.Paused || inputs.MicSilent
         || inputs.GettingReady || inputs.WaitingSince is not { } since)
            return null;

        // Mirrors Make: since 10.0 gives a change at 11.2. Once now has reached that time the
        // light has already turned, so nothing is ahead and null is returned.
        double at = since + RevealSeconds;
        return at > inputs.Now ? at : null;
    }

    /// <summary>
    /// How the state is drawn. One shape for each of the five states.
    /// </summary>
    public static StatusLightShape ShapeOf(StatusLightState state) => state switch
    {
        StatusLightState.Idle        => StatusLightShape.Mark,
        StatusLightState.Following   => StatusLightShape.FullDot,
        StatusLightState.Waiting     => StatusLightShape.HalfDot,
        StatusLightState.Paused      => StatusLightShape.Ring,
        StatusLightState.CantHearMic => StatusLightShape.GappedRing,
        _ => throw new ArgumentOutOfRangeException(nameof(state)),
    };

    /// <summary>
    /// What each status says and which light it lands on, positively.
    /// </summary>
    /// <remarks>
    /// Every status is named here; an unknown one throws rather than
    /// falling through to a default light.
    /// </remarks>
    public static StatusLightState Light(RALVALIA.Core.Reading.ReadingStatusKind kind) =>
        kind switch
        {
            RALVALIA.Core.Reading.ReadingStatusKind.Listening
         or RALVALIA.Core.Reading.ReadingStatusKind.Scrolling
         or RALVALIA.Core.Reading.ReadingStatusKind.CatchingUp
         or RALVALIA.Core.Reading.ReadingStatusKind.LightModel
         or RALVALIA.Core.Reading.ReadingStatusKind.InputKept
         or RALVALIA.Core.Reading.ReadingStatusKind.DisplayIssue
         or RALVALIA.Core.Reading.ReadingStatusKind.LinesCovered
                => StatusLightState.Following,

            RALVALIA.Core.Reading.ReadingStatusKind.Waiting
         or RALVALIA.Core.Reading.ReadingStatusKind.FindingPlace
         or RALVALIA.Core.Reading.ReadingStatusKind.Reconnecting
         or RALVALIA.Core.Reading.ReadingStatusKind.CheckingAudio
         or RALVALIA.Core.Reading.ReadingStatusKind.VoiceRevoked
                => StatusLightState.Waiting,

            RALVALIA.Core.Reading.ReadingStatusKind.Paused
                => StatusLightState.Paused,

            RALVALIA.Core.Reading.ReadingStatusKind.MicrophoneOff
         or RALVALIA.Core.Reading.ReadingStatusKind.Interrupted
                => StatusLightState.CantHearMic,

            RALVALIA.Core.Reading.ReadingStatusKind.Starting
                => StatusLightState.Waiting,

            RALVALIA.Core.Reading.ReadingStatusKind.Ready
         or RALVALIA.Core.Reading.ReadingStatusKind.Stopping
         or RALVALIA.Core.Reading.ReadingStatusKind.Done
         or RALVALIA.Core.Reading.ReadingStatusKind.UnableToStart
         or RALVALIA.Core.Reading.ReadingStatusKind.NeedsPro
         or RALVALIA.Core.Reading.ReadingStatusKind.VoiceNotSetUp
                => StatusLightState.Idle,

            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// Every state, for tests that want to talk about all of them.
    /// </summary>
    public static IReadOnlyList<StatusLightState> All { get; } =
        [
            StatusLightState.Idle,
            StatusLightState.Following,
            StatusLightState.Waiting,
            StatusLightState.Paused,
            StatusLightState.CantHearMic
        ];
}
