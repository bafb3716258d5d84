using System.Runtime.InteropServices;
using RALVALIA.Presentation.Slides.Share.Camera;

namespace RALVALIA.Infrastructure.Slides.VirtualCamera;

/// <summary>
/// The RALVALIA Camera as Windows 11 sees it (MFCreateVirtualCamera). The camera needs the
/// RALVALIA frame-server media source registered on the PC; this build does not ship that
/// component, so on Windows 11 the camera reports <see cref="RalvaliaCameraSupport.NotIncluded"/>
/// and is never added.
/// </summary>
public sealed class WindowsVirtualCamera : IRalvaliaCameraSystem, IDisposable
{
    /// <summary>Whether a media source for the camera is registered; none ships with this build.</summary>
    private const bool SourceIncluded = false;

    private readonly nint _sensorGroup;

    public WindowsVirtualCamera()
    {
        NativeLibrary.TryLoad("mfsensorgroup.dll", out _sensorGroup);
    }

    public RalvaliaCameraSupport Support => RalvaliaCameraSupportGate.Evaluate(
        Environment.OSVersion.Version.Build,
        _sensorGroup != 0 && NativeLibrary.TryGetExport(_sensorGroup, "MFCreateVirtualCamera", out _),
        SourceIncluded);

    /// <summary>Adds the camera when it is supported here; false otherwise.</summary>
    public Task<bool> AddAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Support == RalvaliaCameraSupport.Supported);

    /// <summary>Without its media source no RALVALIA camera can have been added, so nothing is left to remove.</summary>
    public Task<bool> RemoveAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Support != RalvaliaCameraSupport.Supported);

    public void Dispose()
    {
        if (_sensorGroup != 0) NativeLibrary.Free(_sensorGroup);
    }
}
