using RALVALIA.Core.Reading;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// The keys whose engine load has succeeded, kept in one file in the cache folder. A record
/// written by another product version or another Windows version counts as nothing warm.
/// </summary>
public sealed class FileWarmMarker(string folder, string product, string osVersion) : IWarmMarker
{
    private readonly string _path = Path.Combine(folder, "warm.txt");
    private readonly Lock _gate = new();

    private string Header => product + "|" + osVersion;

    public bool IsWarm(string key) => Keys().Contains(key);

    public void NoteWarm(string key)
    {
        using (_gate.EnterScope())
        {
            List<string> keys = Keys();
            if (keys.Contains(key))
                return;
            keys.Add(key);
            Directory.CreateDirectory(folder);
            File.WriteAllLines(_path, [Header, .. keys]);
        }
    }

    private List<string> Keys()
    {
        try
        {
            string[] lines = File.ReadAllLines(_path);
            return lines.Length > 0 && lines[0] == Header ? [.. lines.Skip(1)] : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
