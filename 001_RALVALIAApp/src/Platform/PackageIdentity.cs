using System.Runtime.InteropServices;

namespace RALVALIA.App.Platform;

/// <summary>
/// Whether the process runs with a package identity (installed from a package, which updates
/// itself), as opposed to the direct download.
/// </summary>
internal static class PackageIdentity
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool IsPackaged { get; } = ReadIsPackaged();

    private static bool ReadIsPackaged()
    {
        uint length = 0;
        return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);
}
