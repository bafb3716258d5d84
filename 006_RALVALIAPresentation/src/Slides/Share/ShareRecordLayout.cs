/*
 * Lists the essential rows and more-options sections of the share and record panel, so views can
 * name their controls from one place.
 */
namespace RALVALIA.Presentation.Slides.Share;

public static class ShareRecordLayout
{
    public const int MostVisibleEssentials = 3;

    public static IReadOnlyList<ShareEssential> Essentials { get; } =
    [
        ShareEssential.Camera,
        ShareEssential.Microphone
    ];

    public static IReadOnlyList<string> EssentialRows { get; } =
    [
        RowName(ShareEssential.Camera),
        RowName(ShareEssential.Microphone)
    ];

    public static IReadOnlyList<string> MoreOptionsSections { get; } =
    [
        "VideoCallSection",
        "CaptionsSection",
        "LiveStreamSection"
    ];

    /// <summary>
    /// The name is the enum member's text plus "Row", so Camera gives "CameraRow"; renaming an enum
    /// member renames its row.
    /// </summary>
    public static string RowName(ShareEssential essential) => essential + "Row";
}
