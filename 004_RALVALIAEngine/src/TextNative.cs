/*
 * Calls the engine's JSON text functions through the single export ralvalia_text_call, and reports
 * whether that export exists. Call rents a pooled buffer and retries once at the size the engine
 * reports when it answers with the buffer status. A nonzero status is turned into a
 * TextServiceException carrying the engine's text. IsAvailable probes the library once, on first
 * use, so callers can check before calling.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace RALVALIA.Engine;

public static partial class NativeTextServices {
    private const string Library = "ralvalia_engine";
    /// <summary>
    /// -5 is the engine's buffer-too-small status, matching SlidesNativeCore.StatusBuffer.
    /// </summary>
    private const int ErrorBuffer = -5, InitialCapacity = 64 * 1024;

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe partial int ralvalia_text_call(string function, string inJson, byte* output, nuint capacity, nuint* needed);

    /// <summary>False where the loaded binary lacks text services.</summary>
    public static bool IsAvailable => Available.Value;

    /// <summary>Calls one text function, growing the response buffer once when it is too small.</summary>
    public static string Call(string fn, string inJson) {
        var buffer = ArrayPool<byte>.Shared.Rent(InitialCapacity);
        try {
            var status = Invoke(fn, inJson, buffer, out var needed);
            if (status == ErrorBuffer) {
                // The checked cast throws OverflowException for sizes above int.MaxValue. The pool
                // may return a larger array, and the whole array is passed as capacity.
                var larger = ArrayPool<byte>.Shared.Rent(checked((int)needed));
                ArrayPool<byte>.Shared.Return(buffer); buffer = larger;
                status = Invoke(fn, inJson, buffer, out needed);
            }
            // The text runs to the first NUL, or the whole buffer when there is none, and is
            // decoded even on failure so it can go into the exception message.
            var end = buffer.AsSpan().IndexOf((byte)0);
            var text = Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end);
            // A second buffer status after the retry is reported here like any other nonzero
            // status.
            if (status != 0) throw new TextServiceException(status, fn, string.Create(CultureInfo.InvariantCulture, $"ralvalia_text_call({fn}) returned {status}: {text}"));
            return text;
        } finally { ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static unsafe int Invoke(string fn, string inJson, byte[] buffer, out nuint needed) {
        nuint n = 0;
        int status;
        // The buffer is pinned only for the call; n carries the size the engine asks for.
        fixed (byte* output = buffer) status = ralvalia_text_call(fn, inJson, output, (nuint)buffer.Length, &n);
        needed = n;
        return status;
    }

    // Probes the loaded ralvalia_engine.dll for the text export without relying on static resolution of an export an older binary lacks.
    private static bool Probe() {
        try {
            if (!EngineLibrary.TryLoadForText(out var library)) return false;
            // The library handle is freed after the lookup, whatever the result.
            try { return NativeLibrary.TryGetExport(library, "ralvalia_text_call", out _); } finally { NativeLibrary.Free(library); }
        } catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Probe runs at most once, on the first IsAvailable read, and its result is kept.
    /// </summary>
    private static readonly Lazy<bool> Available = new(Probe);
}

public sealed class TextServiceException : Exception {
    public TextServiceException(int status, string fn, string message) : base(message) { Status = status; Function = fn; }
    public int Status { get; }
    public string Function { get; }
}
