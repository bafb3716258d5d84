/*
 * Wraps the engine's Slides exports: checking the library, creating, opening, saving and closing
 * documents, installing the platform callback table and calling named JSON functions. Every JSON
 * argument is sent as a fresh NUL-terminated UTF-8 copy, and an empty span is replaced by "{}".
 * Document calls hold a reference on the SlidesDocHandle so it stays open while native code runs.
 * Answers land in a pooled buffer, are cut at the first NUL and copied out before the buffer is
 * returned. A nonzero status becomes a SlidesNativeException, which Fail builds from the engine's
 * JSON error body when one is present.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace RALVALIA.Engine;

public static partial class SlidesNativeCore {
    /// <summary>
    /// -1, -2, -5 and -7 are also the numbers SlidesPlatformBridge.Serve returns. StatusBuffer is
    /// the status that makes CallCore retry with a larger buffer.
    /// </summary>
    public const int StatusSlides = -100, StatusArg = -1, StatusState = -2, StatusBuffer = -5, StatusInternal = -7;

    /// <summary>
    /// Field order is the native layout: three callbacks, then User. Each callback takes the
    /// request JSON, the output buffer, its capacity, a needed-size out pointer and User.
    /// Reordering the fields breaks the engine's reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePlatform { public unsafe delegate* unmanaged[Cdecl]<byte*, byte*, nuint, nuint*, void*, int> MeasureText, ImageInfo, Rasterize; public unsafe void* User; }

    private const string Library = "ralvalia_engine";
    /// <summary>
    /// Answers larger than this cost a second native call in CallCore.
    /// </summary>
    private const int FirstBufferBytes = 64 * 1024;

    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial uint ralvalia_slides_api_version();
    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_slides_set_platform(NativePlatform* platform);
    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_slides_new(byte* optionsJson, nint* document);
    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_slides_open_pdf(byte* pagesJson, nint* document);
    [LibraryImport(Library)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial void ralvalia_slides_close(nint document);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_slides_open(string path, byte* optionsJson, nint* document, byte* report, nuint capacity, nuint* needed);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_slides_save(nint document, string path);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static partial int ralvalia_slides_export_pptx(nint document, string path);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_slides_call(nint document, string fn, byte* requestJson, byte* buffer, nuint capacity, nuint* needed);

    /// <summary>
    /// A null directory falls back to AppContext.BaseDirectory. The file must exist and export
    /// ralvalia_slides_api_version. On success reason is set to "". Load errors other than the two
    /// caught types propagate.
    /// </summary>
    public static bool TryLoad(string directory, ref string reason) {
        var path = System.IO.Path.Combine(directory ?? AppContext.BaseDirectory, "ralvalia_engine.dll");
        if (!System.IO.File.Exists(path)) { reason = "ralvalia_engine.dll is not beside the app (" + path + ")."; return false; }
        try {
            var library = EngineLibrary.Load(path);
            if (!NativeLibrary.TryGetExport(library, "ralvalia_slides_api_version", out _)) {
                reason = "ralvalia_engine.dll does not export the Slides API (ralvalia_slides_api_version); it is an engine without Slides.";
                return false;
            }
        } catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException) {
            reason = "ralvalia_engine.dll could not be loaded: " + ex.Message;
            return false;
        }
        reason = "";
        return true;
    }

    public static uint ApiVersion() => ralvalia_slides_api_version();
    internal static unsafe int SetPlatform(NativePlatform* table) => ralvalia_slides_set_platform(table);

    public static unsafe SlidesDocHandle New(ReadOnlySpan<byte> optionsJson) {
        nint raw;
        // Both "rc != 0" and a zero handle with rc 0 count as failure. The latter throws with the
        // message "ralvalia_slides_new returned 0.".
        fixed (byte* options = NulTerminated(optionsJson, "{}"u8)) {
            var rc = ralvalia_slides_new(options, &raw);
            if (rc != 0 || raw == 0) throw Fail(rc, nameof(ralvalia_slides_new), default);
        }
        return new SlidesDocHandle(raw);
    }

    public static unsafe SlidesDocHandle Open(string path, ReadOnlySpan<byte> optionsJson, ref byte[] report) {
        var options = NulTerminated(optionsJson, "{}"u8);
        // 1 << 18 is 262,144 bytes, or more, because the pool can hand back a larger array. The
        // same buffer carries the report on success and the error body on failure.
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 18);
        try {
            nint raw;
            nuint needed = 0;
            int rc;
            fixed (byte* opts = options) fixed (byte* buf = buffer) {
                rc = ralvalia_slides_open(path, opts, &raw, buf, (nuint)buffer.Length, &needed);
            }
            if (rc != 0 || raw == 0) throw Fail(rc, nameof(ralvalia_slides_open), Text(buffer, needed));
            // The report is copied only when needed lies between 1 and the buffer length;
            // otherwise it is empty and there is no retry. Example: needed 300,000 against a
            // 262,144-byte buffer gives an empty report.
            report = (nint)needed != 0 && needed <= (nuint)buffer.Length ? Text(buffer, needed).ToArray() : [];
            return new SlidesDocHandle(raw);
        } finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    public static unsafe SlidesDocHandle OpenPdf(ReadOnlySpan<byte> pagesJson) {
        nint raw;
        fixed (byte* pages = NulTerminated(pagesJson, "{}"u8)) {
            var rc = ralvalia_slides_open_pdf(pages, &raw);
            if (rc != 0 || raw == 0) throw Fail(rc, nameof(ralvalia_slides_open_pdf), default);
        }
        return new SlidesDocHandle(raw);
    }

    /// <summary>
    /// Both go through WithHandle, so a nonzero status throws without any error body.
    /// </summary>
    public static void Save(SlidesDocHandle document, string path) => WithHandle(document, nameof(ralvalia_slides_save), raw => ralvalia_slides_save(raw, path));
    public static void ExportPptx(SlidesDocHandle document, string path) => WithHandle(document, nameof(ralvalia_slides_export_pptx), raw => ralvalia_slides_export_pptx(raw, path));
    /// <summary>
    /// Takes a raw handle, with no reference counting or zero check.
    /// </summary>
    internal static void Close(nint handle) => ralvalia_slides_close(handle);

    /// <summary>
    /// One named function with a JSON request, on a document or, with none, on the engine
    /// itself; returns the answer's bytes. An empty request is sent as "{}".
    /// </summary>
    public static byte[] Call(SlidesDocHandle? document, string fn, byte[] requestJson) {
        // A null document sends handle 0, so the function runs on the engine itself. Inside
        // WithHandle the lambda returns 0, which means status errors are thrown by CallCore rather
        // than by WithHandle.
        var request = NulTerminated(requestJson, "{}"u8);
        if (document is null) return CallCore(0, fn, request);
        byte[] answer = [];
        WithHandle(document, fn, raw => { answer = CallCore(raw, fn, request); return 0; });
        return answer;
    }

    /// <summary>Retries once with a buffer of the size the engine asked for when the first one is too small.</summary>
    private static unsafe byte[] CallCore(nint handle, string fn, byte[] request) {
        var buffer = ArrayPool<byte>.Shared.Rent(FirstBufferBytes);
        try {
            nuint needed = 0;
            var rc = Invoke(handle, fn, request, buffer, buffer.Length, &needed);
            if (rc == StatusBuffer) {
                // A size of 0, or one beyond Array.MaxLength, cannot be allocated as a byte array,
                // so it is reported as StatusInternal instead of being retried.
                if ((nint)needed == 0 || needed > (nuint)Array.MaxLength) throw new SlidesNativeException(StatusInternal, "internal", $"{fn} asked for an unusable buffer of {needed} bytes.", fn);
                // The retry buffer is an exact-size plain array, not pooled. Example: for a
                // 100,000-byte answer, the first call against 65,536 bytes returns -5 with needed
                // 100,000; the second call uses new byte[100000].
                var rebuffered = new byte[(int)needed];
                needed = 0;
                rc = Invoke(handle, fn, request, rebuffered, rebuffered.Length, &needed);
                // A second StatusBuffer carries no readable body, so Fail falls back to the plain
                // status message.
                if (rc != 0) throw Fail(rc, fn, rc == StatusBuffer ? [] : Text(rebuffered, needed));
                return Text(rebuffered, needed).ToArray();
            }
            // The error body is read only when needed fits the first buffer.
            if (rc != 0) throw Fail(rc, fn, needed <= (nuint)buffer.Length ? Text(buffer, needed) : []);
            return Text(buffer, needed).ToArray();
        } finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static unsafe int Invoke(nint handle, string fn, byte[] request, byte[] output, int capacity, nuint* needed) {
        // Both arrays stay pinned for the whole native call, so native code can write through the
        // pointers.
        fixed (byte* req = request) fixed (byte* outp = output)
            return ralvalia_slides_call(handle, fn, req, outp, (nuint)capacity, needed);
    }

    /// <summary>Bytes up to the first NUL within what native code reported as written.</summary>
    private static ReadOnlySpan<byte> Text(byte[] buffer, nuint needed) {
        // Length is needed when it is 1 to buffer.Length, else the whole buffer; the result is
        // then cut at the first NUL. Example: needed 12 with a NUL at index 11 gives 11 bytes. The
        // span aliases the buffer, so callers copy it before the pooled array is returned.
        var length = needed is > 0 and var count && count <= (nuint)buffer.Length ? (int)count : buffer.Length;
        var end = Array.IndexOf(buffer, (byte)0, 0, length);
        return new ReadOnlySpan<byte>(buffer, 0, end < 0 ? length : end);
    }

    /// <summary>Arguments cross the boundary as NUL-terminated UTF-8.</summary>
    private static byte[] NulTerminated(ReadOnlySpan<byte> json, ReadOnlySpan<byte> fallback) {
        var body = json.IsEmpty ? fallback : json;
        // The extra trailing byte stays 0 from array zero-initialisation and serves as the
        // terminator.
        var bytes = new byte[body.Length + 1];
        body.CopyTo(bytes);
        return bytes;
    }

    private static void WithHandle(SlidesDocHandle document, string function, Func<nint, int> call) {
        var held = false;
        try {
            // A handle that is already closed throws here, before any native call. The release in
            // finally runs only when the reference was actually taken.
            document.DangerousAddRef(ref held);
            var rc = call(document.DangerousGetHandle());
            if (rc != 0) throw Fail(rc, function, default);
        } finally { if (held) document.DangerousRelease(); }
    }

    /// <summary>The engine's error body is {"error":{"code":..., "message":...}}; anything else becomes a plain status message.</summary>
    private static SlidesNativeException Fail(int status, string function, ReadOnlySpan<byte> body) {
        var code = ""; var message = "";
        if (!body.IsEmpty) {
            try {
                // Anything that is not JSON is ignored, and the code and message stay empty.
                using var doc = JsonDocument.Parse(body.ToArray());
                if (doc.RootElement.TryGetProperty("error", out var error)) {
                    code = error.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                    message = error.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                }
            } catch (JsonException) { }
        }
        // Example: "ralvalia_slides_save returned -2.", formatted with the invariant culture.
        if (message.Length == 0) message = string.Create(CultureInfo.InvariantCulture, $"{function} returned {status}.");
        return new SlidesNativeException(status, code, message, function);
    }
}
