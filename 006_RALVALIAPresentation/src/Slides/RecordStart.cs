using RALVALIA.Presentation.Slides.Share;

namespace RALVALIA.Presentation.Slides;

/// <summary>
/// What Record starts with: the file, where the pixels come from, the movie's
/// size, the microphone, the title, the camera layout and the captions.
/// </summary>
public sealed record RecordStart(
    string MoviePath,
    IRecordFrameSource Frames,
    int Width = 1280,
    int Height = 720,
    bool IncludeMicrophone = true,
    string? MicrophoneId = null,
    string? Title = null,
    RecordCameraLayout Layout = RecordCameraLayout.Bubble,
    RecordCaptionMode CaptionMode = RecordCaptionMode.EstimatedScript,
    ISlideCommittedCaptionSource? CommittedCaptions = null,
    Func<bool>? CanCommitCaption = null);
