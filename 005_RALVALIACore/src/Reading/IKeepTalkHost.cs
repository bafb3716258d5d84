/*
 * Internal host contract: reading phase, pause and resume, capture-stop reports, and a shape probe
 * that may return null.
 */
using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

internal interface IKeepTalkHost
{
    ReadingPhase Phase { get; }

    bool CanProbeShape { get; }

    MicShape? ProbeShape();

    void PressPause();

    void PressResume();

    bool ReportCaptureStopped(CaptureStop stop);
}
