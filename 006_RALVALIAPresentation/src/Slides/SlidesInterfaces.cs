/*
 * Contracts the slides code calls for display paths, drawing display lists into BGRA pixel
 * buffers, recording, opening result files, fetching slide display lists, driving a live slide
 * session by JSON commands and events, and opening a prompter beside slides.
 */
using RALVALIA.Core.Reading;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public interface IActiveDisplayPathReader
{
    IReadOnlyList<ActiveDisplayPath> Read();
}

public interface ISlideRasterizer
{
    /// <summary>
    /// Draw writes into the caller's span for width by height pixels; BGRA takes four bytes a
    /// pixel, so a tightly packed 1920 by 1080 frame needs 8,294,400 bytes.
    /// </summary>
    void Draw(DisplayList list, Span<byte> bgra, int width, int height);
}

public interface ILiveSlideRasterizer : ISlideRasterizer
{
    void DrawLive(DisplayList list, LivePresentationSnapshot live, double elapsedSeconds, bool reduceMotion, Span<byte> bgra, int width, int height);
}

public interface IRecordFrameSource
{
    /// <summary>
    /// DrawFrame fills the caller's buffer and returns the RecordSlide for that frame.
    /// </summary>
    RecordSlide DrawFrame(Span<byte> bgra, int width, int height);
}

public interface IRecorder : IDisposable
{
    RecordAccess MicrophoneAccess();
    RecordAccess CameraAccess();
    Task<bool> RequestMicrophoneAsync(CancellationToken cancellationToken = default);
    Task<bool> RequestCameraAsync(CancellationToken cancellationToken = default);
    void OpenSettings(RecordSettingsPane pane);

    bool IsOutputBusy { get; }

    Task<RecordCameraOutcome> StartCameraAsync(CancellationToken cancellationToken = default);
    void StopCamera();
    bool CameraIsLive { get; }
    event Action<CameraFrame> CameraFrameArrived;

    CameraBubbleValue Bubble { get; set; }
    bool BubbleVisible { get; set; }

    long? FreeBytesForNewTake();
    /// <summary>
    /// TryMakeTake reports success as its result and hands back the new take's path through
    /// moviePath.
    /// </summary>
    bool TryMakeTake(string name, out string moviePath);
    long? FreeBytes(string moviePath);
    long RecordedBytes(string moviePath);
    void DiscardEmptyTake(string moviePath);

    void StartRecording(RecordStart start);
    void StopRecording();
    event Action<RecordEngineEvent> EventRaised;

    void Reveal(string path);
    void Watch(string path);
}

public interface IResultFileLauncher
{
    void Open(string path);
    void Reveal(string path);
}

public interface ISlideDisplaySource
{
    /// <summary>
    /// buildStep defaults to null and scale to 1.0, so a plain call asks for the slide at full
    /// scale without naming a build step.
    /// </summary>
    ValueTask<DisplayList> GetAsync(string slideId, int? buildStep = null, double scale = 1.0, CancellationToken cancellationToken = default);
}

public interface ISlideLiveSessionHost
{
    event Action<string> JsonEvent;
    Task<bool> BeginAsync(string slideId, bool reduceMotion, CancellationToken cancellationToken = default);
    Task<bool> CommandAsync(string commandJson, CancellationToken cancellationToken = default);
    Task EndAsync();
}

public interface ISlidePrompter
{
    bool CanOpen { get; }
    bool TryOpen(ReadingSession session, Action closed);
    void Close();
}
