/*
 * Seven causes; FormatChanged is the zero default.
 */
namespace RALVALIA.Core.Reading;

public enum KeepTalkCause
{
    FormatChanged,
    AudioInputSilent,
    EngineStopped,
    SystemWake,
    RecognizerFailed,
    RecognizerHung,
    RecognizerSilent,
}
