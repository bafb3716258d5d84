/*
 * Returns a per-machine identifier. It uses the Windows MachineGuid when the registry holds a
 * non-empty one; otherwise it reads device.id in the data folder, creating that file with a new
 * GUID on first use.
 */
using System.IO;
using Microsoft.Win32;

namespace RALVALIA.Infrastructure.Licensing;

/// <summary>
/// 台の認識。Windows の MachineGuid を優先し、読めなければデータフォルダの
/// <c>device.id</c> を使う(無ければ新しい GUID を書いて使う)。
/// </summary>
public static class MachineIdentity
{
    public static string StableId(string dataFolder)
    {
        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)
            is string machineGuid && machineGuid.Length > 0)
            return machineGuid;

        var path = Path.Combine(dataFolder, "device.id");
        // Trimming keeps a trailing newline from changing the id.
        if (File.Exists(path))
            return File.ReadAllText(path).Trim();

        var fresh = Guid.NewGuid().ToString();
        Directory.CreateDirectory(dataFolder);
        File.WriteAllText(path, fresh);
        return fresh;
    }
}
