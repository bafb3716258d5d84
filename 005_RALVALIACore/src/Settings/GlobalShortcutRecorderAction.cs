namespace RALVALIA.Core.Settings;

/// <summary>
/// Steps the shortcut recorder can take.
/// </summary>
public enum GlobalShortcutRecorderAction
{
    StartRecording,
    Record,
    Cancel,
    Clear,
    Refuse,
    Ignore,
    /// <summary>Not the recorder's key: the host's own keyboard navigation takes it.</summary>
    DeferToFocusTraversal,
}
