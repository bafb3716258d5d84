/*
 * Camera contracts: a disposable source that starts asynchronously and pushes frames by event,
 * plus a separate stop notification.
 */
namespace RALVALIA.Infrastructure.Slides.Recording;

using RALVALIA.Presentation.Slides;

public interface ICameraSource : IDisposable
{
    bool HasCamera();
    Task<RecordCameraOutcome> StartAsync(CancellationToken cancellationToken);
    void Stop();
    event Action<CameraFrame>? FrameArrived;
}

public interface ICameraFailureSource
{
    event Action? CameraStopped;
}
