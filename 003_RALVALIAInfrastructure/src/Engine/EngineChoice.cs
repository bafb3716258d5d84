using RALVALIA.Core.Reading;

namespace RALVALIA.Infrastructure.Engine;

/// <summary>
/// Which engine a process gets: the native library when it is beside the app; the stand-in only
/// in the internal build and only when engine.json asks for it; otherwise none.
/// </summary>
public static class EngineChoice
{
    public static EngineKind Decide(bool libraryPresent, bool internalBuild, bool standInRequested)
    {
        if (libraryPresent)
            return EngineKind.Native;
        // The stand-in passes the licence, so nothing but the internal build may choose it.
        return internalBuild && standInRequested ? EngineKind.StandIn : EngineKind.Missing;
    }
}
