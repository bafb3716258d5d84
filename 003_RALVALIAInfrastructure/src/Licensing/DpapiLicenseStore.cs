using Microsoft.Win32;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Infrastructure.Licensing;

/// <summary>
/// The licence token and its record, encrypted with DPAPI to the current user.
/// The record is also mirrored in the current user's registry.
/// </summary>
public sealed class DpapiLicenseStore(string path, string registryPath = @"Software\RALVALIA\License") : ILicenseStore
{
    private const string RegistryValue = "Notes";
    /// <summary>
    /// Token and record use different entropy, so one blob cannot be decrypted as the other.
    /// </summary>
    private static readonly byte[] Entropy = "RALVALIA license token v1"u8.ToArray();
    private static readonly byte[] RecordEntropy = "RALVALIA license record v1"u8.ToArray();
    private string _file = path;
    private string _registryPath = registryPath;

    /// <summary>
    /// The record is also kept in the registry.
    /// </summary>
    public bool BindsNotes => true;

    private string RecordPath => _file + ".state";

    public string? Read() => Load().Token;

    public StoredLicense Load()
    {
        byte[] encrypted;
        try
        {
            encrypted = File.ReadAllBytes(_file);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means no licence stored, unlike an unreadable one.
            return StoredLicense.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The file is there but cannot be read right now.
            return StoredLicense.Failed(StoreFault.Unavailable);
        }
        try
        {
            var text = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // An empty decrypted token is reported as a protection fault, not as a stored licence.
            return text.Length > 0 ? StoredLicense.Of(text) : StoredLicense.Failed(StoreFault.Corrupt);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return StoredLicense.Failed(StoreFault.Corrupt);
        }
    }

    public void Write(string token) =>
        WriteProtected(
            _file,
            System.Text.Encoding.UTF8.GetBytes(token),
            Entropy);

    public void Clear() => Delete(_file);

    public LicenseRecord ReadRecord()
    {
        LicenseRecord? fromFile = null;
        try
        {
            // Only missing file or folder is caught; read or decrypt errors propagate to the
            // caller.
            var encrypted = File.ReadAllBytes(RecordPath);
            var text = System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, RecordEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            fromFile = LicenseRecord.Parse(text);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // No record file yet: nothing recorded.
        }

        // The registry copy is read as well and merged with the file.
        return Reconcile(fromFile, ReadMirror());
    }

    public void WriteRecord(LicenseRecord record)
    {
        // An empty record clears both copies instead of storing an empty blob.
        if (record == LicenseRecord.Empty)
        {
            Delete(RecordPath);
            DeleteMirror();
            return;
        }
        var bytes = System.Text.Encoding.UTF8.GetBytes(record.Serialize());
        WriteProtected(RecordPath, bytes, RecordEntropy);
        // The mirror is written after the file, and a mirror failure does not undo the file write.
        WriteMirror(bytes);
    }

    /// <summary>
    /// Merges the file and registry copies: the later high-water mark wins, the
    /// withdrawn token comes from either copy, and the courtesy window is taken
    /// from the mirror when both are bound to the same token.
    /// </summary>
    internal static LicenseRecord Reconcile(LicenseRecord? file, LicenseRecord? mirror)
    {
        // With one copy missing or empty, the other copy is returned whole.
        if (file is null || file == LicenseRecord.Empty)
        {
            return mirror ?? LicenseRecord.Empty;
        }
        if (mirror is null || mirror == LicenseRecord.Empty)
        {
            return file;
        }
        var highWater = (file.HighWater, mirror.HighWater) switch
        {
            ({ } a, { } b) => a > b ? a : b,
            (not null, null) => file.HighWater,
            _ => mirror.HighWater,
        };

        // For the same expiry the earlier opened window wins; otherwise the
        // file's window is kept, or the mirror's when the file has none.
        var courtesy = file.Courtesy;
        var other = mirror.Courtesy;
        // The mirror's courtesy window is used only when both copies are bound to the same
        // non-null token hash.
        if (other is not null && mirror.BoundTokenHash is not null &&
            mirror.BoundTokenHash == file.BoundTokenHash)
        {
            courtesy = courtesy is not null && courtesy.ForExpiry == other.ForExpiry
                ? other.OpenedAt < courtesy.OpenedAt ? other : courtesy
                : courtesy ?? other;
        }

        return file with
        {
            HighWater = highWater,
            Courtesy = courtesy,
            WithdrawnTokenHash = file.WithdrawnTokenHash ?? mirror.WithdrawnTokenHash,
        };
    }

    private LicenseRecord? ReadMirror()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
            if (key?.GetValue(RegistryValue) is not byte[] encrypted)
            {
                return null;
            }
            return LicenseRecord.Parse(System.Text.Encoding.UTF8.GetString(
                System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, RecordEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser)));
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or IOException or System.Security.Cryptography.CryptographicException)
        {
            return null; // a gone or unreadable copy: the file speaks for itself
        }
    }

    private void WriteMirror(byte[] bytes)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
            // CreateSubKey can return null; the write is then skipped silently.
            key?.SetValue(
                RegistryValue,
                System.Security.Cryptography.ProtectedData.Protect(
                    bytes, RecordEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser),
                RegistryValueKind.Binary);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Best effort.
        }
    }

    private void DeleteMirror()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath, writable: true);
            key?.DeleteValue(RegistryValue, throwOnMissingValue: false);
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
        }
    }

    private static void WriteProtected(string file, byte[] data, byte[] entropy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a side file and moving it over the target keeps the old encrypted file whole
        // if the write fails.
        var temp = file + ".tmp";
        File.WriteAllBytes(
            temp,
            System.Security.Cryptography.ProtectedData.Protect(
                data, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        File.Move(temp, file, overwrite: true);
    }

    private static void Delete(string file)
    {
        try
        {
            // A missing file is already a no-op for File.Delete; only a missing folder needs
            // catching.
            File.Delete(file);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }
}
