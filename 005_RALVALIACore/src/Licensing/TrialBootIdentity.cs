using System.Runtime.InteropServices;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// Boot identity of the running Windows session, read once per process. Off Windows, or
/// when the query fails, a fresh random identity stands in.
/// </summary>
internal static partial class TrialBootIdentity
{
    private const int SystemBootId = 90;

    public static string Current { get; } = Read();

    private static string Read()
    {
        if (!OperatingSystem.IsWindows()) return Guid.NewGuid().ToString();
        try
        {
            // The length 32 is the struct size: 16 for the Guid, 4 for the uint, 4 padding and 8
            // for the ulong. Any nonzero status falls back to a random identity.
            return NtQuerySystemInformation(SystemBootId, out var boot, 32,
                       out _) == 0
                ? boot.Identifier.ToString()
                : Guid.NewGuid().ToString();
        }
        catch (EntryPointNotFoundException)
        {
            return Guid.NewGuid().ToString();
        }
    }

    [LibraryImport("ntdll.dll")]
    private static partial int NtQuerySystemInformation(int informationClass,
        out BootInformation information, int length, out int returnedLength);

    /// <summary>
    /// Field order and types must follow the native layout; changing them alters the 32-byte size
    /// passed above.
    /// </summary>
    private struct BootInformation
    {
        public Guid Identifier;
        public uint FirmwareType;
        public ulong Flags;
    }
}
