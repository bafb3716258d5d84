/*
 * Reduces the OS build, API presence and source registration to one support verdict for the camera
 * feature.
 */
namespace RALVALIA.Presentation.Slides.Share.Camera;

public static class RalvaliaCameraSupportGate
{
    public const int FirstWindows11Build = 22000;

    /// <summary>
    /// The OS check wins: build 19045 with the source registered gives NeedsWindows11, and build
    /// 22621 with the API but no registration gives NotIncluded.
    /// </summary>
    public static RalvaliaCameraSupport Evaluate(int build, bool apiAvailable, bool sourceRegistered) =>
        build < FirstWindows11Build || !apiAvailable
            ? RalvaliaCameraSupport.NeedsWindows11
            : !sourceRegistered ? RalvaliaCameraSupport.NotIncluded : RalvaliaCameraSupport.Supported;
}
