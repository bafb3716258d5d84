using NAudio.CoreAudioApi;
using RALVALIA.Engine;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>A capture endpoint's mute, its volume (0 to 1), and whether Windows lets the volume change.</summary>
public readonly record struct InputLevel(bool Muted, float Volume, bool HasVolume);

/// <summary>
/// Reads and mends a microphone's level in Windows (the default input when no id is given). A
/// change is refused while a talk runs, and a running engine is told that the write is the app's
/// own, so it does not take it for someone else's.
/// </summary>
public sealed class InputLevelControl(Func<bool> talkRunning, Action<InputVolumeEvent>? report)
{
    public static InputLevel? Read(string? deviceId)
    {
        using var device = Open(deviceId);
        if (device is null) return null;
        var volume = device.AudioEndpointVolume;
        return new InputLevel(volume.Mute, volume.MasterVolumeLevelScalar,
            volume.VolumeRange.MaxDecibels > volume.VolumeRange.MinDecibels);
    }

    /// <summary>Lifts the volume to at least <paramref name="level"/>; false when nothing was changed.</summary>
    public bool Raise(string? deviceId, float level) =>
        Write(deviceId, volume => volume.MasterVolumeLevelScalar = Math.Max(volume.MasterVolumeLevelScalar, Math.Clamp(level, 0f, 1f)));

    public bool Unmute(string? deviceId) => Write(deviceId, volume => volume.Mute = false);

    private bool Write(string? deviceId, Action<AudioEndpointVolume> change)
    {
        if (talkRunning()) return false;
        using var device = Open(deviceId);
        if (device is null) return false;
        var volume = device.AudioEndpointVolume;
        report?.Invoke(new InputVolumeEvent(InputVolumeEventKind.OwnWriteBegin, device.ID));
        bool wrote = false;
        try
        {
            change(volume);
            wrote = true;
        }
        finally
        {
            report?.Invoke(new InputVolumeEvent(InputVolumeEventKind.OwnWriteEnd, device.ID, volume.MasterVolumeLevel, wrote));
        }
        return true;
    }

    private static MMDevice? Open(string? deviceId)
    {
        using var devices = new MMDeviceEnumerator();
        if (deviceId is not null) return devices.GetDevice(deviceId);
        return devices.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : null;
    }
}
