using System.Runtime.InteropServices;
using RALVALIA.Core.Readiness;

namespace RALVALIA.App.Platform;

/// <summary>
/// Reads the computer's power source from GetSystemPowerStatus.
/// </summary>
internal static class PowerSource
{
    /// <summary>Null when Windows cannot tell.</summary>
    public static PowerSourceReading? Read()
    {
        if (!GetSystemPowerStatus(out var status) || status.ACLineStatus == 255)
        {
            return null;
        }
        // 255 and -1 are Windows's "unknown" for the percentage and the remaining seconds.
        int? percent = status.BatteryLifePercent == 255 ? null : status.BatteryLifePercent;
        int? minutes = status.BatteryLifeTime == -1 ? null : status.BatteryLifeTime / 60;
        return new PowerSourceReading(status.ACLineStatus == 1, percent, minutes);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
