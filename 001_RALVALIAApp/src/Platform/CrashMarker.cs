using System;
using System.IO;
using System.Security;

namespace RALVALIA.App.Platform;

/// <summary>
/// Writes the last-crash marker file into the app's local data folder.
/// </summary>
internal static class CrashMarker
{
    public const string FileName = "last-crash.txt";

    internal static string ResolveDataFolder(string localApplicationData, string? internalDataFolder)
    {
        // The folder is always LocalApplicationData\RALVALIA; the second argument has no effect on the
        // result.
        return Path.Combine(localApplicationData, "RALVALIA");
    }

    private static string? InternalDataFolder => null;

    public static string DataFolder { get; } =
        ResolveDataFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InternalDataFolder);

    public static void Write(string message, Exception exception) => Write(DataFolder, message, exception);

    public static void Write(string folder, string message, Exception exception)
    {
        // Errors are swallowed so that writing the marker can never throw on a path that is
        // already handling a crash.
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(
                Path.Combine(folder, FileName),
                $"{DateTimeOffset.Now:O}\n{message}\n{exception}");
        }
        catch (Exception failure) when (
            failure is IOException or UnauthorizedAccessException or SecurityException
            or NotSupportedException or ArgumentException)
        {
        }
    }
}
