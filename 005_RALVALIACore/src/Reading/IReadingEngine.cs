using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>The recognizer side of a reading: the engine being loaded and the audio source it is fed by.</summary>
public interface IReadingEngine
{
    bool UsesStandInEngine { get; }
    bool ReplaysRecording { get; }
    Task<IEngine> Engine { get; }
    IAudioSource CreateAudioSource(IEngine engine);
    /// <summary>
    /// By default an engine cannot be retried and reports false.
    /// </summary>
    bool TryAgain() => false;
}
