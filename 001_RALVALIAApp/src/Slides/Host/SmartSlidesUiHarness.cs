/*
 * Reports no data folder and never launches, always returning false.
 */
namespace RALVALIA.App.Slides.Host;

internal static class SmartSlidesUiHarness
{
    public static string? DataFolder => null;

    public static bool TryLaunch()
    {
        return false;
    }
}
