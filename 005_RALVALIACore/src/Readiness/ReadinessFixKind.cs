/*
 * Five fix kinds; OpenMicrophonePrivacy is the zero default.
 */
namespace RALVALIA.Core.Readiness;

public enum ReadinessFixKind
{
    OpenMicrophonePrivacy,
    OpenSoundInput,
    Unmute,
    RaiseInputLevel,
    OpenStorage,
}
