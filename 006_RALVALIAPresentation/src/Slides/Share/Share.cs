/*
 * Caption events, camera layouts, caption modes and share essentials for recording.
 */
namespace RALVALIA.Presentation.Slides.Share;

public interface ISlideCommittedCaptionSource
{
    event Action<string> CaptionCommitted;
}

public enum RecordCameraLayout
{
    Slides,
    PresenterOverlay,
    SideBySide,
    Bubble,
    /// <summary>
    /// Off equals Slides, the zero value, so both names compare equal.
    /// </summary>
    Off = Slides,
}

public enum RecordCaptionMode
{
    CommittedWords,
    EstimatedScript,
    ScriptFollow = EstimatedScript,
    ShareScript = EstimatedScript,
    HeardWords = CommittedWords,
    CommittedTranscript = CommittedWords,
}

public enum ShareEssential
{
    Camera,
    Microphone,
}
