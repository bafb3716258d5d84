using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using RALVALIA.Core.Reading;

namespace RALVALIA.Infrastructure.Audio;

/// <summary>The active Windows capture endpoints, by endpoint id and friendly name.</summary>
public sealed class Microphones : IMicrophoneCatalog
{
    public IReadOnlyList<Microphone> List()
    {
        try
        {
            using var devices = new MMDeviceEnumerator();
            return [.. devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Select(device => new Microphone(device.ID, device.FriendlyName))];
        }
        catch (COMException)
        {
            // No audio endpoint service answered: there is no microphone to offer.
            return [];
        }
    }
}
