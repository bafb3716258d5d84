using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Readiness;

/// <summary>
/// What the Check control can offer to repair a problem.
/// </summary>
public enum ReadinessFixKind
{
    /// <summary>
    /// Open the microphone privacy page in Windows Settings.
    /// </summary>
    OpenMicrophonePrivacy,

    /// <summary>
    /// Open the sound input devices in Windows Settings.
    /// </summary>
    OpenSoundInput,

    /// <summary>
    /// Unmute the chosen device.
    /// </summary>
    Unmute,

    /// <summary>
    /// Raise the chosen device's input level back above silence.
    /// </summary>
    RaiseInputLevel,

    /// <summary>
    /// Open the storage panel, so the person can see what is in it before deciding what
    /// goes.
    /// </summary>
    OpenStorage,
}

/// <summary>
/// What a fix does, as an instruction to carry rather than an action the caller performs.
/// </summary>
public sealed record ReadinessFix(ReadinessFixKind Kind, string? DeviceId = null);

/// <summary>
/// One thing about the microphone, the storage or the battery that an answer depends on
/// and that RALVALIA can say plainly.
/// </summary>
/// <param name="Sentence">
/// Shown exactly as written.
/// </param>
/// <param name="ButtonTitle">
/// Null where there is nothing to offer.
/// </param>
/// <param name="Fix">
/// What <paramref name="ButtonTitle"/> does. Null exactly when the title is null.
/// </param>
public sealed record SetupReadinessIssue(
    string Sentence, string? ButtonTitle = null, ReadinessFix? Fix = null)
{
}

/// <summary>
/// What is known about the microphone, reduced to what the verdict is made on.
/// </summary>
public sealed record MicrophoneReadiness(
    MicrophoneAccess Access,
    bool? HasInput,
    string? DeviceId,
    bool? Muted,
    float? Level,
    bool Fixable)
{
}

/// <summary>
/// Turns what RALVALIA knows about the machine into what the Check panel says. Pure: the host
/// reads the world, and this decides the wording.
/// </summary>
public static class SetupReadinessRules
{
    /// <summary>
    /// Free space below which the disk is reported as almost full.
    /// </summary>
    public const long DiskCriticalBytes = 1_000_000_000;

    /// <summary>
    /// Free space below which RALVALIA may not be able to save what it learns.
    /// </summary>
    public const long TalkWriteBytes = 56_819_712;

    /// <summary>
    /// Everything that is presently wrong, in the order a person should meet it in — voice
    /// before the battery, since a talk that cannot be heard is the one that cannot start.
    /// <para>
    /// A reading RALVALIA does not have adds nothing rather than a problem.
    /// </para>
    /// </summary>
    public static IReadOnlyList<SetupReadinessIssue> Issues(
        MicrophoneReadiness microphone,
        long? freeBytes,
        PowerSourceReading? power)
    {
        // A denied or restricted microphone is the only row returned; disk and battery rows are
        // held back until access is granted.
        if (microphone?.Access == MicrophoneAccess.Denied)
        {
            return
            [
                new SetupReadinessIssue(
                    "Microphone access is off.",
                    "Open Windows Settings",
                    new ReadinessFix(ReadinessFixKind.OpenMicrophonePrivacy)),
            ];
        }

        if (microphone?.Access == MicrophoneAccess.Restricted)
        {
            return
            [
                new SetupReadinessIssue("This PC’s administrator manages microphone access."),
            ];
        }

        // Unknown access, or a null microphone, shows nothing at all, not even disk or battery
        // rows.
        if (microphone is not { Access: MicrophoneAccess.Allowed })
        {
            return [];
        }

        var issues = new List<SetupReadinessIssue>();
        // Only one microphone row is shown, in this order: no device, then muted, then silent
        // level. A null flag is not treated as a problem.
        if (microphone.HasInput == false)
        {
            issues.Add(new SetupReadinessIssue(
                "RALVALIA finds no microphone on this PC.",
                "Open Sound Settings",
                new ReadinessFix(ReadinessFixKind.OpenSoundInput)));
        }
        else if (microphone.Muted == true)
        {
            // When the device cannot be changed from here, the row falls back to opening Sound
            // Settings, still carrying the device id.
            issues.Add(new SetupReadinessIssue(
                "The microphone is muted.",
                microphone.Fixable ? "Unmute" : "Open Sound Settings",
                new ReadinessFix(
                    microphone.Fixable ? ReadinessFixKind.Unmute : ReadinessFixKind.OpenSoundInput,
                    microphone.DeviceId)));
        }
        else if (microphone.Level is { } level && level <= 0.001f)
        {
            issues.Add(new SetupReadinessIssue(
                "The microphone’s input level is at zero.",
                microphone.Fixable ? "Raise Input Level" : "Open Sound Settings",
                new ReadinessFix(
                    microphone.Fixable ? ReadinessFixKind.RaiseInputLevel : ReadinessFixKind.OpenSoundInput,
                    microphone.DeviceId)));
        }

        // Disk and battery rows follow any microphone row, matching the order the summary
        // promises.
        if (DiskIssue(freeBytes) is { } disk)
        {
            issues.Add(disk);
        }
        if (BatteryIssue(power) is { } battery)
        {
            issues.Add(battery);
        }
        return issues;
    }

    /// <summary>
    /// The smaller threshold is tested first; reversed, every disk below DiskCriticalBytes would
    /// get the milder sentence. A null free-space reading gives no row.
    /// </summary>
    private static SetupReadinessIssue? DiskIssue(long? freeBytes) =>
        freeBytes switch
        {
            { } bytes when bytes < TalkWriteBytes => new SetupReadinessIssue(
                "The disk is almost full; RALVALIA may not save what it learns.",
                "Open Storage Settings",
                new ReadinessFix(ReadinessFixKind.OpenStorage)),

            { } bytes when bytes < DiskCriticalBytes => new SetupReadinessIssue(
                "The disk is almost full.",
                "Open Storage Settings",
                new ReadinessFix(ReadinessFixKind.OpenStorage)),

            _ => null,
        };

    /// <summary>
    /// Carries no button, since RALVALIA has no fix to offer for the battery.
    /// </summary>
    private static SetupReadinessIssue? BatteryIssue(PowerSourceReading? power) =>
        BatteryReadiness.StateOf(power) == BatteryState.Low
            ? new SetupReadinessIssue(BatteryReadiness.RowText)
            : null;
}

/// <summary>
/// Everything the Setup panel's Check control needs in order to be drawn, derived in one
/// place so the control itself stays a pure view.
/// </summary>
public sealed record SetupReadinessSnapshot(
    IReadOnlyList<SetupReadinessIssue> Issues,
    bool ChecksComplete,
    Setup.EngineReadiness EngineState);
