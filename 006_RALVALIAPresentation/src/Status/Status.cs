/*
 * Shapes a status light can take and the kinds of row a tray menu holds.
 */
namespace RALVALIA.Presentation.Status;

public enum StatusLightShape
{
    Mark,
    FullDot,
    HalfDot,
    Ring,
    GappedRing,
}

public enum TrayItemKind
{
    Header,
    Separator,
    PauseResume,
    HiddenFromSharing,
    Stop,
    ShowMyPlace,
    ShowPrompter,
}
