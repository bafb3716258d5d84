using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using RALVALIA.Core.Readiness;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;
using RALVALIA.Infrastructure.Audio;
using Windows.System;

namespace RALVALIA.App.Repair;

/// <summary>
/// Reports and fixes what keeps talk from working on Windows: microphone access, the
/// selected input's mute and volume (<see cref="InputLevelControl"/>), free disk space,
/// the power source and the engine's state.
/// </summary>
internal sealed class WindowsSetupReadiness(
    string dataFolder,
    IMicrophoneAccessSource access,
    IInputDeviceChoice input,
    IReadingEngine engines,
    Func<PowerSourceReading?> power,
    Func<bool> talkRunning) : ISetupReadiness
{
    /// <summary>
    /// Microphones whose volume could not be changed; they are no longer offered as fixable.
    /// </summary>
    private readonly HashSet<string> _unfixable = new();

    /// <summary>
    /// How long any single read may take before it counts as unavailable.
    /// </summary>
    private static readonly TimeSpan CheckBound = TimeSpan.FromSeconds(1);

    public async Task<SetupReadinessSnapshot> CheckAsync()
    {
        // Nothing is checked while talk runs.
        if (talkRunning()) return new SetupReadinessSnapshot(Array.Empty<SetupReadinessIssue>(), false, EngineState());

        // A copy, so the reads on other threads never see the set change.
        var unfixable = _unfixable.ToHashSet(StringComparer.Ordinal);
        var microphone = ReadWithinAsync(() => ReadMicrophone(unfixable), unavailable: null);
        // The free space is read from the root of the drive that holds the data folder, resolved
        // to a full path first so a relative folder works.
        var disk = ReadWithinAsync<long?>(() => new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(dataFolder))!).AvailableFreeSpace, unavailable: null);
        var battery = ReadWithinAsync(power, unavailable: null);
        // The three reads run in parallel, each bounded by CheckBound, so a check takes about one
        // second at most.
        await Task.WhenAll(microphone, disk, battery);

        return new SetupReadinessSnapshot(SetupReadinessRules.Issues(microphone.Result, disk.Result, battery.Result), false, EngineState());
    }

    public async Task PerformAsync(ReadinessFix fix)
    {
        ArgumentNullException.ThrowIfNull(fix);
        // Opening a fix is exactly as exclusive as a check.
        if (talkRunning()) return;

        switch (fix.Kind)
        {
            case ReadinessFixKind.OpenMicrophonePrivacy:
                await Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
                break;
            case ReadinessFixKind.OpenSoundInput:
                await Launcher.LaunchUriAsync(new Uri("ms-settings:sound"));
                break;
            case ReadinessFixKind.RaiseInputLevel or ReadinessFixKind.Unmute:
                // The engine is used only when it has started; otherwise the levels are set without it.
                var engineTask = engines.Engine;
                // The engine task is only looked at, never awaited; a starting or failed engine
                // leaves the levels to be set without it.
                var engine = engineTask is not null && engineTask.IsCompletedSuccessfully ? engineTask.Result : null;
                var levels = new InputLevelControl(talkRunning, engine is null ? null : new Action<InputVolumeEvent>(engine.InputVolume));
                // A raise asks for 0.75 of full volume. A fix that fails or times out marks the
                // device, so later checks offer no volume fix for it.
                if (!await ReadWithinAsync(() => fix.Kind == ReadinessFixKind.Unmute ? levels.Unmute(fix.DeviceId) : levels.Raise(fix.DeviceId, 0.75f), unavailable: false))
                    _unfixable.Add(fix.DeviceId ?? "");
                break;
            case ReadinessFixKind.OpenStorage:
                await Launcher.LaunchUriAsync(new Uri("ms-settings:storagesense"));
                break;
        }
    }

    private MicrophoneReadiness ReadMicrophone(HashSet<string> unfixable)
    {
        var microphoneAccess = access.Access;
        // Without access, or without an input device, no level is read, and mute and volume stay
        // unknown.
        if (microphoneAccess != MicrophoneAccess.Allowed) return new MicrophoneReadiness(microphoneAccess, HasInput: null, DeviceId: null, Muted: null, Level: null, Fixable: false);
        if (!access.HasInputDevice) return new MicrophoneReadiness(microphoneAccess, HasInput: false, DeviceId: null, Muted: null, Level: null, Fixable: false);

        var current = input.CurrentId;
        var level = InputLevelControl.Read(current);
        return new MicrophoneReadiness(microphoneAccess,
            HasInput: true,
            DeviceId: current,
            Muted: level?.Muted,
            Level: level?.Volume,
            Fixable: level?.HasVolume == true && !unfixable.Contains(current ?? ""));
    }

    private EngineReadiness EngineState()
    {
        // Not awaited: an engine that is still starting must not hold up an answer.
        var task = engines.Engine;
        // A task that has not completed counts as starting; a faulted or cancelled one counts as
        // failed.
        if (!task.IsCompleted) return EngineReadiness.Preparing;
        return task.IsCompletedSuccessfully ? EngineReadiness.Ready : EngineReadiness.Failed;
    }

    /// <summary>
    /// Runs the read on its own thread; a known failure, or a read that takes longer than
    /// <see cref="CheckBound"/>, gives the unavailable value.
    /// </summary>
    private static async Task<T> ReadWithinAsync<T>(Func<T> read, T unavailable)
    {
        var query = Task.Run(() =>
        {
            try { return read(); }
            catch (Exception error) when (error is System.Runtime.InteropServices.COMException or IOException or UnauthorizedAccessException or InvalidOperationException or EngineException) { return unavailable; }
        });
        // On timeout the read keeps running on its thread; its result is dropped.
        try { return await query.WaitAsync(CheckBound); }
        catch (TimeoutException) { return unavailable; }
    }
}
