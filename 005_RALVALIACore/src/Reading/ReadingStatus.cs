/*
 * Describes one user-visible reading status and derives, from its kind alone, whether a change is
 * announced, what is spoken, whether it counts as live and whether the stage owns it. Shared
 * instances that need no detail are exposed as static properties.
 */
namespace RALVALIA.Core.Reading;

/// <summary>
/// The single status the user sees: its kind, title, symbol, optional detail and tone,
/// with the shared statuses that need no detail.
/// </summary>
public sealed record ReadingStatus(
    ReadingStatusKind Kind,
    string Title,
    string Symbol,
    string Detail = null,
    ReadingStatusTone Tone = ReadingStatusTone.Neutral)
{
    /// <summary>Whether a change to this status is announced.</summary>
    public bool Announces =>
        Kind is ReadingStatusKind.MicrophoneOff
            or ReadingStatusKind.Interrupted
            or ReadingStatusKind.Reconnecting
            or ReadingStatusKind.CheckingAudio
            or ReadingStatusKind.DisplayIssue
            or ReadingStatusKind.VoiceRevoked;

    /// <summary>The text spoken for this status; some kinds add their detail.</summary>
    public string Spoken
    {
        get
        {
            // CheckingAudio is announced but left out here, so it speaks only its title.
            var withDetail = Kind is ReadingStatusKind.MicrophoneOff
                or ReadingStatusKind.Interrupted
                or ReadingStatusKind.Reconnecting
                or ReadingStatusKind.DisplayIssue
                or ReadingStatusKind.VoiceRevoked;
            // A listed kind with a null detail still speaks its title alone.
            if (!withDetail || Detail == null)
                return Title;
            return ReadingStatusCopy.Spoken(Title, Detail);
        }
    }

    /// <summary>
    /// Excludes pre-start, finished and setup-blocked kinds; any other kind, including kinds not
    /// listed, counts as live.
    /// </summary>
    public bool IsLive =>
        Kind is not (ReadingStatusKind.Ready
            or ReadingStatusKind.Starting
            or ReadingStatusKind.Done
            or ReadingStatusKind.NeedsPro
            or ReadingStatusKind.VoiceNotSetUp);

    /// <summary>
    /// Same exclusions as IsLive plus UnableToStart, so a failed start is live while the stage does
    /// not own its status.
    /// </summary>
    public bool StageOwnsStatus =>
        Kind is not (ReadingStatusKind.Ready
            or ReadingStatusKind.Starting
            or ReadingStatusKind.UnableToStart
            or ReadingStatusKind.Done
            or ReadingStatusKind.NeedsPro
            or ReadingStatusKind.VoiceNotSetUp);

    /// <summary>
    /// These shared instances have a null detail and Neutral tone, so Spoken returns just their
    /// title.
    /// </summary>
    public static ReadingStatus Ready { get; } =
        new(ReadingStatusKind.Ready, "Ready", "checkmark.circle");

    public static ReadingStatus Listening { get; } =
        new(ReadingStatusKind.Listening, "Following", "mic");

    public static ReadingStatus Waiting { get; } =
        new(ReadingStatusKind.Waiting, "Waiting for you", "hourglass");

    public static ReadingStatus CatchingUp { get; } =
        new(ReadingStatusKind.CatchingUp, "Catching up…", "waveform");

    public static ReadingStatus LightModel { get; } =
        new(ReadingStatusKind.LightModel, "Switched to the light speech model.", "waveform");
}
