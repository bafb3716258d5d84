using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>The native engine's command hinge and snapshot, as the transport <see cref="EngineVoiceControl"/> speaks over.</summary>
public sealed class NativeVoiceTransport(NativeEngineV1 engine) : IVoiceTransport
{
    public int Send(string commandJson) => engine.SendCommand(commandJson);

    public string ReadSnapshotJson() => engine.ReadSnapshotJson();
}
