using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>The audio boundary the machine sees. Audio arrives in blocks of <c>BlockFrames</c>
/// frames at <c>SampleRate</c>. Events may arrive on any thread; handlers marshal.</summary>
public interface IAudioSource : IDisposable
{
    const int SampleRate = 16_000;
    /// <summary>
    /// Blocks hold 1,280 frames, and 1280 / 16000 = 0.08 s.
    /// </summary>
    const int BlockFrames = 1_280;     // 80 ms at 16 kHz
    event AudioBlockHandler BlockReady;
    event Action<Exception> Failed;
    void Start();
    /// <summary>
    /// The members below have default bodies, so an adapter that does not override them compiles
    /// and runs unchanged.
    /// </summary>
    void Stop();

    // Additive, defaulted members: every existing adapter behaves exactly as before.

    /// <summary>The capture peak, from 0 to 1.</summary>
    float TakePeak() => 0f;               // zero from an adapter that has no meter

    /// <summary>Capture stopped behind our back.</summary>
    event Action<CaptureStop>? CaptureStopped { add { } remove { } }

    /// <summary>OS input level changed (another app, or an OS event).</summary>
    event Action<InputVolumeEvent>? InputVolumeChanged { add { } remove { } }

    /// <summary>REQ-ASR-016: the user chose the system default input and the OS default did not change
    /// while that capture ran.</summary>
    event Action? DefaultInputKept { add { } remove { } }

    /// <summary>The device ID currently pinned for capture, or null when this source does not own
    /// a capture device.</summary>
    public string? PinnedDeviceId => null;

    /// <summary>Whether <see cref="ProbeShape"/> gives a real answer.</summary>
    public bool CanProbeShape => false;

    /// <summary>The current input shape — a method, not a property, because every call reads the
    /// current device list.</summary>
    MicShape? ProbeShape() => null;

    /// <summary>Start at a pinned capture device.</summary>
    void Start(bool samePin) => Start(); // strictly additive: an adapter without pinning ignores
}                                        // samePin

/// <summary>
/// This exception carries a fixed default message for the case where microphone access is denied.
/// </summary>
public sealed class MicrophoneAccessDeniedException : Exception
{
    public MicrophoneAccessDeniedException()
        : base("Windows denies RALVALIA access to the microphone.") { }
    public MicrophoneAccessDeniedException(string message)
        : base(message) { }
    public MicrophoneAccessDeniedException(string message, Exception innerException)
        : base(message, innerException) { }
}
