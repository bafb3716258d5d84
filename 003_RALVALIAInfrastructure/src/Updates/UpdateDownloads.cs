namespace RALVALIA.Infrastructure.Updates;

/// <summary>The setups the updater downloads into its folder, and their removal.</summary>
public static class UpdateDownloads
{
    internal const string Prefix = "RALVALIA-Setup-", PartialSuffix = ".partial";

    /// <summary>Removes the setups and partial downloads an earlier run left behind.</summary>
    public static void Sweep(string folder)
    {
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder, Prefix + "*"))
            TryDelete(file);
    }

    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
