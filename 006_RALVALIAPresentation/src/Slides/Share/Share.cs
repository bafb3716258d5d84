namespace RALVALIA.Presentation.Slides.Share;

/// <summary>
/// Raised with each caption phrase as it is committed, which the CommittedWords caption mode uses.
/// </summary>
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
}

/// <summary>
/// Captions either follow committed speech or are estimated from the script.
/// </summary>
public enum RecordCaptionMode
{
    CommittedWords,
    EstimatedScript,
    ScriptFollow = EstimatedScript,
}

public enum ShareEssential
{
    Camera,
    Microphone,
}
