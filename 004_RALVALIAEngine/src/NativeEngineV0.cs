/*
 * Wraps a native engine library through LibraryImport. The constructor hands native code an
 * unmanaged callback and a GCHandle to this instance, and each JSON event the library sends
 * arrives at OnEvent, which maps it back to the instance, parses it and raises EventRaised.
 * LoadScript, Start, PushAudio and Stop forward to native functions and turn any non-zero status
 * into an EngineException. Dispose destroys the native engine before freeing the handle.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RALVALIA.Contracts;

namespace RALVALIA.Engine;

public sealed partial class NativeEngineV0 : IEngine
{
    private const string Library = "ralvalia_engine";
    /// <summary>
    /// Lets OnEvent map the native user pointer back to this instance; freed by Dispose or a
    /// refused create.
    /// </summary>
    private GCHandle _self;
    /// <summary>
    /// Zero after Dispose, which makes a second Dispose return early.
    /// </summary>
    private IntPtr _engine;

    /// <summary>
    /// The handle is pinned before create, since the callback receives it from then on; a
    /// refused create frees it again.
    /// </summary>
    public unsafe NativeEngineV0(string configJson)
    {
        _self = GCHandle.Alloc(this);
        // Passing &OnEvent as a function pointer needs its UnmanagedCallersOnly attribute.
        _engine = ralvalia_engine_create(configJson, &OnEvent, (void*)GCHandle.ToIntPtr(_self));
        if (_engine != IntPtr.Zero) return;
        _self.Free();
        throw new EngineException(-1, "ralvalia_engine_create returned no engine.");
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnEvent(byte* eventJson, void* user)
    {
        var handle = GCHandle.FromIntPtr((nint)user);
        // Callbacks whose handle no longer targets an engine are dropped.
        if (handle.Target is not NativeEngineV0 engine) return;
        EngineEvent? parsed;
        // The payload is null-terminated UTF-8 JSON; the three listed parse failures become
        // EngineError(-1), and a null result is not raised.
        try { parsed = EngineJson.ParseEvent(MemoryMarshal.CreateReadOnlySpanFromNullTerminated(eventJson)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        { parsed = new EngineError(-1, ex.Message); }
        // A throwing subscriber must not let its exception escape into native code.
        try { if (parsed is not null) engine.EventRaised?.Invoke(parsed); }
        catch (Exception) { }
    }

    /// <summary>
    /// UTF-8 string marshalling passes configJson as a null-terminated UTF-8 copy.
    /// </summary>
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial IntPtr ralvalia_engine_create(
        string configJson,
        delegate* unmanaged[Cdecl]<byte*, void*, void> callback,
        void* user);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial byte* ralvalia_engine_tokens_json(IntPtr engine);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_load_script(IntPtr engine, string utf8Script);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_start(IntPtr engine);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_engine_push_audio(IntPtr engine, float* mono16k, int frames);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_engine_stop(IntPtr engine);

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void ralvalia_engine_destroy(IntPtr engine);

    public unsafe IReadOnlyList<ScriptToken> LoadScript(string script)
    {
        Check(ralvalia_engine_load_script(_engine, script));
        // Tokens are read back from native JSON only after the load returned success.
        return EngineJson.ParseTokens(MemoryMarshal.CreateReadOnlySpanFromNullTerminated(ralvalia_engine_tokens_json(_engine)));
    }
    public void SetWordGeometry(ReadOnlySpan<float> wordCenterY, ulong layoutEpoch) { }
    public void ReportViewport(double displayOffset, double viewportHeight, ulong layoutEpoch, long qpc) { }

    public event Action<EngineEvent>? EventRaised;

    public void Start() => Check(ralvalia_engine_start(_engine));

    public unsafe void PushAudio(ReadOnlySpan<float> interleaved, AudioFormat format, long qpcFirstFrame)
    {
        // Only Mono16k is accepted, so the span length equals the frame count.
        if (format != AudioFormat.Mono16k)
            throw new ArgumentException("C API v0 takes 16 kHz mono only.", nameof(format));
        // Pins the samples for the call; an empty span yields a null pointer with zero frames.
        fixed (float* samples = &interleaved.GetPinnableReference())
            Check(ralvalia_engine_push_audio(_engine, samples, interleaved.Length));
    }

    public void Pause() { }
    public void Resume() { }

    public void Stop() => Check(ralvalia_engine_stop(_engine));

    public void Dispose()
    {
        if (_engine == IntPtr.Zero) return;
        ralvalia_engine_destroy(_engine);
        _engine = IntPtr.Zero;
        // Freed only after destroy, as the handle must stay valid while native code may still call
        // OnEvent.
        _self.Free();
    }

    private static void Check(int status)
    {
        // The status code is kept in the exception for callers.
        if (status != 0) throw new EngineException(status, $"ralvalia_engine returned {status}.");
    }
}
