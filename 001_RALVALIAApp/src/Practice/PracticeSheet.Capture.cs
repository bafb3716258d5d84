using System.Runtime.InteropServices;
using RALVALIA.Core.Practice;
using RALVALIA.Infrastructure.Audio;

namespace RALVALIA.App.Practice;

internal sealed partial class PracticeSheet
{
    private const string BluetoothNote = "Bluetooth microphones show no level here, so they keep their sound quality.";

    /// <summary>
    /// Once the page is up, opens a capture on the chosen microphone, unless one is already open
    /// on it. A Bluetooth microphone is left unmetered, so a headset keeps its sound quality.
    /// </summary>
    private async Task PostAfterOpenAsync()
    {
        // Yielding to the dispatcher lets the page finish opening before the device is touched.
        await Task.Yield();
        var wanted = input.CurrentId;
        if (ended || !active || (capture.IsHolding && route == wanted))
        {
            return;
        }
        route = wanted;
        try
        {
            if (wanted.Length > 0 && PracticeMicrophoneTransport.IsBluetooth(wanted))
            {
                capture.Clear();
                unmetered = BluetoothNote;
                room = PracticeRoom.NotMeasured;
                PresentMicrophone();
                return;
            }
            unmetered = null;
            var source = new WasapiAudioSource(wanted.Length == 0 ? null : wanted);
            var failure = new CaptureFailure { mine = source, sheet = this };
            source.BlockReady += OnSamplesAvailable;
            source.Failed += failure.OnFailed;
            capture.Hold(source);
            source.Start();
        }
        catch (Exception failure) when (failure is COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            capture.Clear();
            route = null;
            microphone = failure.HResult == unchecked((int)0x80070005) ? PracticeMicrophone.Denied : PracticeMicrophone.NoDevice;
            PresentMicrophone();
        }
    }
}
