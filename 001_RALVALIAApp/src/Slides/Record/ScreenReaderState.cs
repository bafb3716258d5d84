/*
 * Asks Windows through SystemParametersInfo whether a screen reader runs; IsOn is true only when
 * the call succeeds and writes a nonzero flag, and false when the call fails.
 */
using System.Runtime.InteropServices;

namespace RALVALIA.App.Platform;

/// <summary>Whether a screen reader is running, as Windows reports it (SPI_GETSCREENREADER).</summary>
internal static partial class ScreenReaderState
{
    private const uint SpiGetScreenReader = 0x0046;

    public static bool IsOn => SystemParametersInfo(SpiGetScreenReader, 0, out var on, 0) && on != 0;

    [LibraryImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);
}
