/*
 * Holds the user-facing text for the virtual camera feature and maps each camera state to its
 * status line. Status picks one constant per state, so the constants and the switch change
 * together.
 */
namespace RALVALIA.Presentation.Slides.Share.Camera;

public static class RalvaliaCameraCopy
{
    public const string Name = "RALVALIA Camera";
    public const string SectionTitle = "RALVALIA Camera";
    public const string Toggle = "RALVALIA Camera";
    public const string Explainer =
        "Pick “RALVALIA Camera” as the camera in Zoom, Teams or Meet. "
        + "It shows what your audience sees, never your script.";
    public const string PresenterInset = "Presenter camera";
    public const string Off = "Off. Turn on to add RALVALIA Camera to your call apps.";
    public const string Adding = "Adding RALVALIA Camera…";
    public const string Ready =
        "Ready. Your call shows a calm RALVALIA picture until you present.";
    public const string Rehearsing = "Rehearsal stays private. Your call shows the RALVALIA picture.";
    public const string Live = "Live in your call: your slides, as your audience sees them.";
    public const string Failed =
        "RALVALIA Camera couldn’t be added. Try again, or share the RALVALIA Audience window instead.";
    public const string NeedsWindows11 =
        "RALVALIA Camera needs Windows 11. Use Share Audience Window on Windows 10.";
    public const string NotIncluded =
        "RALVALIA Camera isn’t included in this version. Share the RALVALIA Audience window instead.";

    public const string Privacy =
        "RALVALIA Camera works entirely on this computer. The picture goes straight from RALVALIA to "
        + "the call app you choose. Nothing is uploaded, stored or sent anywhere else, and "
        + "your script is never part of it.";

    public const string Remove = "Remove RALVALIA Camera";
    public const string StandbyWordmark = "RALVALIA";
    public const string StandbyLine = "Slides appear here when the presentation starts.";

    /// <summary>
    /// The switch only names states that have their own message; any other value, including one
    /// added to the enum later, falls to the default arm and shows the Off text. Unsupported shows
    /// the Windows 11 message, so that text serves both the too-old-build case and the missing-API
    /// case.
    /// </summary>
    public static string Status(RalvaliaCameraState state) =>
        state switch
        {
            RalvaliaCameraState.Adding => Adding,
            RalvaliaCameraState.Ready => Ready,
            RalvaliaCameraState.Rehearsing => Rehearsing,
            RalvaliaCameraState.Live => Live,
            RalvaliaCameraState.Failed => Failed,
            RalvaliaCameraState.Unsupported => NeedsWindows11,
            RalvaliaCameraState.NotIncluded => NotIncluded,
            _ => Off,
        };
}
