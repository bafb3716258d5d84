/*
 * Declares value sets the presentation layer shares: a talk's stages, pause and resume causes,
 * session lock and return events, stop routes, notices and their actions, editor tools and
 * attention kinds, settings sections and the stages and steps of a window reveal.
 */
namespace RALVALIA.Presentation;

/// <summary>
/// As with every enum in this file, no member has an explicit value, so an unset field holds the
/// first member and a fresh TalkStage reads Idle.
/// </summary>
public enum TalkStage
{
    Idle,
    Opening,
    Reading,
    Paused,
    Finished,
}

public enum TalkPauseCause
{
    User,
    Sleep,
    Session,
    KeepTalk,
}

public enum TalkResumeCause
{
    User,
    Wake,
    KeepTalk,
}

public enum SessionAway
{
    Lock,
    Disconnect,
}

public enum SessionReturn
{
    Unlock,
    Connect,
}

public enum StopRoute
{
    Ask,
    Immediate
}

public enum NoticeKind
{
    Informational,
    Success,
    Warning,
    Error,
}

public enum NoticeAction
{
    None,
    ActivateLicense,
    ContactSupport,
    UpdateRalvalia,
    TryAgain,
    OpenMicrophoneSettings,
    ResumeOffer,
    Restart,
    OpenVoiceSettings,
}

public enum DocumentToolKind
{
    ReadingSuggestions,
    MarkdownCleanUp,
    Emphasis,
    Notes,
    Outline,
}

public enum EditorAttentionKind
{
    None,
    TooLong,
    OtherLanguage,
    TrickySpots,
}

public enum ProWorkPlace
{
    Home,
    Slides,
}

public enum SettingsSection
{
    General,
    Prompter,
    Voice,
    Keys,
    Privacy,
    License,
    Accessibility,
}

public enum FreeTimeChoice
{
    EnterKey,
    SeePricing,
    Cancel,
}

public enum RevealStage
{
    Hidden,
    WaitingForFrame,
    WaitingForCommit,
    Drawn,
}

public enum RevealStep
{
    None,
    Cloak,
    RequestCommit,
    Uncloak,
}

public enum RevealHold
{
    Full,
    FirstTick,
}
