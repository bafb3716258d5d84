using RALVALIA.Core.Library;

namespace RALVALIA.Core.Settings;

/// <summary>
/// The quit-time save, in one place with no window behind it: the settings
/// file, the library and an optional native store are flushed, and any of
/// them failing turns the whole save into a failure.
/// </summary>
public static class QuitSaveGuard
{
    /// <summary>
    /// Whether a quit-time save left nothing outstanding. A library whose
    /// last write is still failing is the same failure as a settings file
    /// that would not flush.
    /// </summary>
    public static bool TryFlush(SettingsStore settings, IScriptLibrary scripts,
        Func<bool>? flushNative = null)
    {
        // Null arguments throw before anything is flushed, so a failed call never flushes only
        // part.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(scripts);
        bool settingsOk = settings.Flush();
        // The library is flushed even when settings failed, so one failure does not leave the
        // other unwritten.
        scripts.Flush();
        bool nativeOk = flushNative is null || flushNative();
        // The library's flush result is read from SaveFailing afterwards, not from the call
        // itself.
        return settingsOk
            && !scripts.SaveFailing
            && nativeOk;
    }
}
