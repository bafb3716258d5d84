using System.Globalization;
using System.Runtime.InteropServices;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides.Present;

/// <summary>
/// The active display paths from Windows' display configuration: which adapter source feeds which
/// target, with the source's GDI device name, so mirrored displays can be told apart.
/// </summary>
public sealed unsafe partial class Win32DisplayPathReader : IActiveDisplayPathReader
{
    private const uint OnlyActivePaths = 0x2, GetSourceName = 1;
    private const int InsufficientBuffer = 122;

    public IReadOnlyList<ActiveDisplayPath> Read()
    {
        while (true)
        {
            Check(GetDisplayConfigBufferSizes(OnlyActivePaths, out uint pathCount, out uint modeCount));
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            int status;
            fixed (PathInfo* pathBuffer = paths)
            fixed (ModeInfo* modeBuffer = modes)
                status = QueryDisplayConfig(OnlyActivePaths, ref pathCount, pathBuffer, ref modeCount, modeBuffer, 0);
            // The set changed between sizing and reading: size it again.
            if (status == InsufficientBuffer) continue;
            Check(status);
            var result = new List<ActiveDisplayPath>((int)pathCount);
            foreach (var path in paths.AsSpan(0, (int)pathCount))
                result.Add(new ActiveDisplayPath(
                    Key(path.Source.Adapter, path.Source.Id),
                    SourceGdiName(path.Source.Adapter, path.Source.Id),
                    Key(path.Target.Adapter, path.Target.Id)));
            return result;
        }
    }

    /// <summary>The GDI device name (such as \\.\DISPLAY1) of a monitor handle, or null.</summary>
    public static string? DeviceName(nint monitor)
    {
        MonitorInfo info = new() { Size = (uint)sizeof(MonitorInfo) };
        return GetMonitorInfoW(monitor, &info) ? new string(info.Device) : null;
    }

    private static string Key(Luid adapter, uint id) =>
        string.Create(CultureInfo.InvariantCulture, $"{adapter.High:X8}{adapter.Low:X8}:{id}");

    private static string SourceGdiName(Luid adapter, uint id)
    {
        SourceName name = new() { Type = GetSourceName, Size = (uint)sizeof(SourceName), Adapter = adapter, Id = id };
        return DisplayConfigGetDeviceInfo(&name) == 0 ? new string(name.GdiName) : "";
    }

    private static void Check(int status)
    {
        if (status != 0) throw new System.ComponentModel.Win32Exception(status);
    }

    private struct Luid { public uint Low; public int High; }

    private struct PathSource { public Luid Adapter; public uint Id, ModeIndex, Status; }

    private struct PathTarget
    {
        public Luid Adapter;
        public uint Id, ModeIndex, Technology, Rotation, Scaling, RefreshNumerator, RefreshDenominator, ScanLineOrdering;
        public int Available;
        public uint Status;
    }

    private struct PathInfo { public PathSource Source; public PathTarget Target; public uint Flags; }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct ModeInfo { public uint Type, Id; public Luid Adapter; }

    private struct SourceName
    {
        public uint Type, Size;
        public Luid Adapter;
        public uint Id;
        public fixed char GdiName[32];
    }

    private struct MonitorInfo
    {
        public uint Size;
        public int Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
        public fixed char Device[32];
    }

    [LibraryImport("user32.dll")]
    private static partial int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [LibraryImport("user32.dll")]
    private static partial int QueryDisplayConfig(uint flags, ref uint pathCount, PathInfo* paths, ref uint modeCount, ModeInfo* modes, nint topology);

    [LibraryImport("user32.dll")]
    private static partial int DisplayConfigGetDeviceInfo(SourceName* request);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfoW(nint monitor, MonitorInfo* info);
}
