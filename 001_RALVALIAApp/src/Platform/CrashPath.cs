using System;

namespace RALVALIA.App.Platform;

/// <summary>
/// The one crash path: dispose the tray, write the marker, note the crash — in that order.
/// </summary>
internal static class CrashPath
{
    public static void Run(
        IDisposable? tray, string message, Exception exception,
        Action<string, Exception> writeMarker, Action<string, Exception> noteCrash)
    {
        // A failure to dispose the tray is ignored so that the marker and the note are still
        // written.
        try
        {
            tray?.Dispose();
        }
        catch (Exception)
        {
        }
        writeMarker(message, exception);
        noteCrash(message, exception);
    }
}
