/*
 * Routes slide-sync attach, command and detach requests to the native engine, passing the JSON as
 * UTF-8 strings. Only a NativeEngineV1 with a nonzero Handle reaches native code. Any other
 * engine, or one whose handle is zero, gets StateError from Attach and Command, and Detach then
 * does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace RALVALIA.Engine;

/// <summary>Forwards slide sync to the engine's ralvalia_slides_sync exports.</summary>
public sealed partial class NativeSlideSync : ISlideSyncNative {
    private const string Library = "ralvalia_engine";
    /// <summary>
    /// Returned without calling native code. It is the same number as SlidesNativeCore.StatusState.
    /// </summary>
    public const int StateError = -2;

    [LibraryImport(Library)]
    private static partial void ralvalia_slides_sync_detach(nint engine);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int ralvalia_slides_sync_attach(nint engine, string planJson);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int ralvalia_slides_sync_command(nint engine, string commandJson);

    public int Attach(IEngine engine, string planJson) {
        if (engine is not NativeEngineV1 e || e.Handle == 0) return StateError;
        return ralvalia_slides_sync_attach(e.Handle, planJson);
    }
    public int Command(IEngine engine, string commandJson) {
        if (engine is not NativeEngineV1 e || e.Handle == 0) return StateError;
        return ralvalia_slides_sync_command(e.Handle, commandJson);
    }
    public void Detach(IEngine engine) {
        if (engine is NativeEngineV1 e && e.Handle != 0) ralvalia_slides_sync_detach(e.Handle);
    }
}
