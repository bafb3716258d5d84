using System.Runtime.InteropServices;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>Registers the current thread with the Multimedia Class Scheduler for a task until disposed.</summary>
internal sealed partial class MmcssScope : IDisposable
{
    private readonly nint _handle;

    public MmcssScope(string task)
    {
        uint index = 0;
        _handle = AvSetMmThreadCharacteristicsW(task, ref index);
    }

    public void Dispose()
    {
        // A thread the scheduler refused runs at its own priority; nothing to revert.
        if (_handle != 0) AvRevertMmThreadCharacteristics(_handle);
    }

    [LibraryImport("avrt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint AvSetMmThreadCharacteristicsW(string task, ref uint index);

    [LibraryImport("avrt.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AvRevertMmThreadCharacteristics(nint handle);
}
