using RALVALIA.Engine;

namespace RALVALIA.Core.Voice;

/// <summary>
/// The concrete voice control (GAP-CORE-PORT): every call is a bounded, fail-closed request over the
/// transport. Absence/failure is UNKNOWN/FAILED, never a silent default (engine fail-closed rule); each
/// call takes its own snapshot so nothing is retained beyond the request.
/// </summary>
public sealed class EngineVoiceControl : IVoiceControl
{
    private readonly IVoiceTransport _transport;

    public EngineVoiceControl(IVoiceTransport transport) => _transport = transport;

    public VoiceSnapshot? ReadVoice()
    {
        try
        {
            return VoiceWire.TryParseSnapshot(_transport.ReadSnapshotJson(), out var snapshot) ? snapshot : null;
        }
        catch (EngineException) { return null; }
    }

    public VoiceCommandStatus SetRecognition(VoiceRecognitionSetting setting) => Send(VoiceWire.Recognition(setting));

    public VoiceCommandStatus ForgetVoice() => Send(VoiceWire.ForgetVoice());

    public VoiceCommandStatus SetInputRoute(string endpointId) => Send(VoiceWire.InputRoute(endpointId));

    public VoiceCommandStatus GuidedRead(GuidedReadAction action, bool accept = false) =>
        Send(VoiceWire.GuidedRead(action, accept));

    public VoiceCommandStatus Replacement(VoiceReplacementStep step) => Send(VoiceWire.Replacement(step));

    private VoiceCommandStatus Send(string commandJson)
    {
        try
        {
            return VoiceWire.StatusOf(_transport.Send(commandJson));
        }
        // Transport/engine unavailability fails closed instead of leaking an exception to the UI.
        catch (EngineException)
        {
            return VoiceCommandStatus.Failed;
        }
    }
}
