using System.Reflection;
using System.Runtime.InteropServices;

namespace RALVALIA.Engine;

/// <summary>
/// The one loaded <c>ralvalia_engine</c>: <see cref="Load"/> loads it from the path the host
/// names, and every <c>[LibraryImport("ralvalia_engine")]</c> of this assembly binds to it.
/// </summary>
public static class EngineLibrary
{
    private const string Name = "ralvalia_engine";
    private static readonly Lock Gate = new();
    private static string? s_path;
    private static nint s_handle;
    private static bool s_resolving;

    /// <summary>Loads the library at <paramref name="path"/>; throws as <see cref="NativeLibrary.Load(string)"/>.</summary>
    public static nint Load(string path)
    {
        var handle = NativeLibrary.Load(path);
        lock (Gate)
        {
            s_path = path;
            s_handle = handle;
            if (!s_resolving)
            {
                NativeLibrary.SetDllImportResolver(typeof(EngineLibrary).Assembly, Resolve);
                s_resolving = true;
            }
        }
        return handle;
    }

    /// <summary>
    /// A handle of its own on the engine the host loaded, else on the one beside the app; the
    /// caller frees it.
    /// </summary>
    public static bool TryLoadForText(out nint library)
    {
        string path;
        lock (Gate) path = s_path ?? Path.Combine(AppContext.BaseDirectory, Name + ".dll");
        return NativeLibrary.TryLoad(path, out library);
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        lock (Gate) return libraryName == Name ? s_handle : 0;
    }
}
