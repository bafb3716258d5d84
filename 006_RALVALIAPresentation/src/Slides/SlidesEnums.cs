/*
 * Declares the value sets the slides editor, show and recorder share: canvas keys, filmstrip moves
 * and picks, recording access, phases, problems and notes, slide events, editing properties,
 * inspector kinds, deck-drop choices and window close actions. Several enums carry alias members
 * that take the value of another member, so two names compare equal, a switch can have a case for
 * only one of them, and ToString gives one name for both.
 */
namespace RALVALIA.Presentation.Slides;

public enum CanvasTextKeyAction
{
    NotHandled,
    InsertText,
    Swallow,
}

/// <summary>
/// Why the panes hold back their own activity for a while; see SlidesAuxiliaryPanesViewModel.BeginCompoundEdit.
/// </summary>
public enum ActivityPauseReason
{
    /// <summary>
    /// UserInitiated is the only member and is zero, so a default value also reads as
    /// UserInitiated.
    /// </summary>
    UserInitiated,
}

public enum FilmstripMove
{
    Previous,
    Next,
    First,
    Last,
}

public enum FilmstripPick
{
    Replace,
    Toggle,
    Extend,
    /// <summary>
    /// Plain is Replace under a second name; both are zero, which is also the value of an unset
    /// FilmstripPick.
    /// </summary>
    Plain = Replace,
}

public enum RecordAccess
{
    Granted,
    Undetermined,
    Denied,
    Unavailable,
    /// <summary>
    /// Allowed equals Granted, so a test for either name sees the same access.
    /// </summary>
    Allowed = Granted,
}

public enum RecordCameraOutcome
{
    Ready,
    Denied,
    Unavailable,
    /// <summary>
    /// Live and Started both equal Ready, so all three outcomes compare equal.
    /// </summary>
    Live = Ready,
    Started = Ready,
}

public enum RecordDiskLevel
{
    Fine,
    Low,
    Critical,
}

public enum RecordNote
{
    StoppedForSpace,
    StoppedForMicrophone,
    StoppedEarly,
    FramesSkipped,
    /// <summary>
    /// StoppedCameraLost shares StoppedEarly's value and StoppedMicrophoneLost shares
    /// StoppedForMicrophone's, so a note cannot tell the paired causes apart.
    /// </summary>
    StoppedCameraLost = StoppedEarly,
    StoppedMicrophoneLost = StoppedForMicrophone,
}

/// <summary>
/// Paused, Stopping and Shared come after Failed, so the numeric order of members is not the order
/// of phases and phases should not be ordered with less-than or greater-than. Done, Review and
/// Finished all equal Saved, and Working and Finishing both equal Saving.
/// </summary>
public enum RecordPhaseKind
{
    Idle,
    Preparing,
    Countdown,
    Starting,
    Recording,
    Saving,
    Saved,
    Failed,
    Paused,
    Stopping,
    Shared,
    Working = Saving,
    Done = Saved,
    Review = Saved,
    Problem = Failed,
    Counting = Countdown,
    Arming = Starting,
    Authorizing = Preparing,
    Finishing = Saving,
    Finished = Saved,
}

public enum RecordProblem
{
    MicrophoneDenied,
    MicrophoneUnavailable,
    CameraDenied,
    CameraUnavailable,
    CameraLost,
    NotEnoughSpace,
    DiskLow,
    DiskFull,
    FolderUnavailable,
    StartFailed,
    NothingRecorded,
    FinishFailed,
    VoiceOff,
    CameraPermissionRequired,
    CameraNotReady,
}

public enum RecordSettingsPane
{
    Microphone,
    Camera,
}

public enum SlideContextAction
{
    New,
    Duplicate,
    ToggleHidden,
    MoveUp,
    MoveDown,
    Delete,
    NewAfter = New,
    Up = MoveUp,
    Down = MoveDown,
}

public enum SlideEventReason
{
    Start,
    Manual,
    Voice,
    Auto,
}

public enum SlideHearing
{
    Starting,
    Hearing,
    NotHearing,
}

public enum SlidesAppearanceProperty
{
    ShapePreset,
    Fill,
    Stroke,
    StrokeWidth,
    TrimStart,
    HasTrimEnd,
    TrimEnd,
    Autoplay,
    Loop,
    Volume,
    ClearPoster,
    ShadowColor,
    /// <summary>
    /// The four aliases give media names to ShapePreset, TrimStart, TrimEnd and ClearPoster; each
    /// pair is one value.
    /// </summary>
    Preset = ShapePreset,
    MediaTrimStart = TrimStart,
    MediaTrimEnd = TrimEnd,
    MediaPoster = ClearPoster,
}

public enum SlidesAuxiliaryMode
{
    Slides,
    TalkAndSlides,
    Outline,
    AllSlides,
}

public enum SlidesAuxiliarySidePanel
{
    None,
    Details,
    Format,
}

public enum SlidesCanvasZoomAction
{
    ZoomIn,
    ZoomOut,
    Fit,
    ActualSize,
    In = ZoomIn,
    Out = ZoomOut,
    Actual = ActualSize,
}

public enum SlidesChartProperty
{
    Title,
    Kind,
    ShowsLegend,
    CategoryName,
    SeriesName,
    SeriesColor,
    CellValue,
    AddCategory,
    RemoveCategory,
    AddSeries,
    RemoveSeries,
    Value = CellValue,
    Color = SeriesColor,
}

public enum SlidesDeckDropChoice
{
    Cancel,
    SaveAndProceed,
    DiscardAndProceed,
}

public enum SlidesDeckDropReason
{
    Closing,
    Opening,
    Quitting,
    ChangingDesign,
    LeavingForHome,
}

public enum SlidesDeckLeave
{
    Stay,
    Leave,
    LeaveNeverEdited,
}

public enum SlidesDesignChangeResult
{
    NothingPicked,
    Unchanged,
    Kept,
    NotReady,
    Opened,
    Restyled,
}

public enum SlidesDesignStepBackResult
{
    NotApplicable,
    PreviousDesign,
    Gallery,
}

public enum SlidesEquationProperty
{
    Source,
    FontSize,
    Color,
    Size = FontSize,
}

public enum SlidesFormatProperty
{
    X,
    Y,
    Width,
    Height,
    Rotation,
    Name,
    AlternativeText,
    Hyperlink,
    Locked,
    Alignment,
    VerticalAlignment,
    ListStyle,
    ListLevels,
    SlideTitle,
    SlideHidden,
    SlideTargetSeconds,
    FillHex,
    LineHex,
    LineWidth,
}

public enum SlidesInspectorKind
{
    None,
    Text,
    Shape,
    Line,
    Image,
    Media,
    Equation,
    Chart,
    Table,
    Other,
    /// <summary>
    /// Empty equals None, the zero value, so an unset kind also reads as Empty.
    /// </summary>
    Empty = None,
}

public enum SlidesInspectorTab
{
    Slide,
    Element,
    Builds,
}

public enum SlidesInspectorTextFormat
{
    Bold,
    Italic,
    Underline,
    FontFamily,
    FontSize,
    Color,
    Link,
    Weight,
    Family = FontFamily,
    Size = FontSize,
}

public enum SlidesOutputStartAction
{
    Allow,
    Ignore,
    Note,
}

public enum SlidesSlideAppearanceProperty
{
    Background,
    Transition,
    Builds,
}

public enum SlidesTableInteractionNavigation
{
    Previous,
    Next,
    Left,
    Right,
    Up,
    Down,
}

public enum SlidesTableNavigation
{
    Tab,
    Left,
    Right,
    Down,
    Up,
    NextOrPrevious = Tab,
}

public enum SlidesWindowCloseAction
{
    Close,
    EndPresentationThenClose,
    Ask,
}
