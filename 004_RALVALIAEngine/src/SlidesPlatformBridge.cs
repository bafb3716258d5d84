using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace RALVALIA.Engine;

/// <summary>
/// Answers the native Slides engine's requests for text measurement, image information
/// and rasterization through the host's callbacks.
/// </summary>
public sealed class SlidesPlatformBridge : IDisposable {
    public string? LastError { get; private set; }
    public long Calls => Interlocked.Read(ref _calls);

    private readonly ISlidesPlatformCallbacks _callbacks;
    private GCHandle _self;
    private long _calls;
    private static readonly object Gate = new();
    private static SlidesPlatformBridge? s_registered;

    public SlidesPlatformBridge(ISlidesPlatformCallbacks callbacks) {
        _callbacks = callbacks;
        // A normal GCHandle keeps the bridge alive and gives the engine a stable pointer to pass
        // back as User.
        _self = GCHandle.Alloc(this);
    }

    /// <summary>
    /// Installs this bridge's callbacks as the engine's platform table; the last bridge
    /// registered is the one the engine calls. A refused table throws.
    /// </summary>
    public unsafe void Register() {
        lock (Gate) {
            SlidesNativeCore.NativePlatform table = new() {
                MeasureText = &MeasureTextEntry,
                ImageInfo = &ImageInfoEntry,
                Rasterize = &RasterizeEntry,
                User = (void*)GCHandle.ToIntPtr(_self),
            };
            var rc = SlidesNativeCore.SetPlatform(&table);
            if (rc != 0) throw new SlidesNativeException(rc, "", string.Create(System.Globalization.CultureInfo.InvariantCulture, $"ralvalia_slides_set_platform returned {rc}."), "ralvalia_slides_set_platform");
            s_registered = this;
        }
    }

    public unsafe void Dispose() {
        // Gate serializes this with registration, so the engine's table is cleared only by the
        // bridge that owns it.
        lock (Gate) {
            if (!_self.IsAllocated) return;
            if (ReferenceEquals(s_registered, this)) {
                // An all-null table is installed before freeing the handle, so the engine holds no
                // User pointer to a freed handle.
                SlidesNativeCore.NativePlatform none = default;
                SlidesNativeCore.SetPlatform(&none);
                s_registered = null;
            }
            _self.Free();
        }
    }

    // One thunk per capability; the engine passes the bridge's handle back as the last argument.
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe int MeasureTextEntry(byte* json, byte* buffer, nuint capacity, nuint* needed, void* user)
        => Serve(Kind.Measure, json, buffer, capacity, needed, user);

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe int ImageInfoEntry(byte* json, byte* buffer, nuint capacity, nuint* needed, void* user)
        => Serve(Kind.ImageInfo, json, buffer, capacity, needed, user);

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe int RasterizeEntry(byte* json, byte* buffer, nuint capacity, nuint* needed, void* user)
        => Serve(Kind.Rasterize, json, buffer, capacity, needed, user);

    private static unsafe int Serve(Kind kind, byte* json, byte* buffer, nuint capacity, nuint* needed, void* user) {
        try {
            // The status values -1, -2, -5 and -7 match StatusArg, StatusState, StatusBuffer and
            // StatusInternal.
            if (json == null || user == null) return -1;
            // A handle whose target is gone or of another type is a state error.
            if (GCHandle.FromIntPtr((nint)user).Target is not SlidesPlatformBridge bridge) return -2;
            var request = MemoryMarshal.CreateReadOnlySpanFromNullTerminated(json);
            var answer = bridge.Answer(kind, request);
            if (answer == null) return -2;
            // Rasterize answers get no trailing NUL.
            var terminated = kind != Kind.Rasterize;
            // Text answers need room for the NUL. For example, a 10-byte answer needs 11.
            var wanted = (nuint)answer.Length + (terminated ? 1u : 0u);
            // The needed size is written before the capacity check so the engine can retry with
            // enough space.
            if (needed != null) *needed = wanted;
            if (buffer == null || capacity < wanted) return -5;
            answer.CopyTo(new Span<byte>(buffer, answer.Length));
            if (terminated) buffer[answer.Length] = 0;
            return 0;
        } catch (Exception ex) {
            Remember(user, ex);
            return -7;
        }
    }

    private static unsafe void Remember(void* user, Exception ex) {
        try {
            if (user == null) return;
            // FromIntPtr throws on a handle that has already been freed.
            if (GCHandle.FromIntPtr((nint)user).Target is SlidesPlatformBridge bridge) bridge.LastError = ex.Message;
        } catch (InvalidOperationException) { /* The engine may call back after the host has torn down. */ }
    }

    // Only the last answer per thread is remembered, and it is reused only for the same
    // bridge, kind and request.
    private sealed record Cached(SlidesPlatformBridge Owner, Kind Kind, byte[] Request, byte[] Output);
    /// <summary>
    /// Thread-static, so no locking is needed; repeated identical requests on one thread skip the
    /// host callback.
    /// </summary>
    [ThreadStatic] private static Cached? t_last;

    private enum Kind { Measure, ImageInfo, Rasterize }

    private byte[]? Answer(Kind kind, ReadOnlySpan<byte> request) {
        // Counted even when the cached answer is served.
        Interlocked.Increment(ref _calls);
        var cached = t_last;
        if (cached != null && cached.Kind == kind && ReferenceEquals(cached.Owner, this) && request.SequenceEqual(cached.Request)) return cached.Output;
        var output = kind switch {
            Kind.Measure => _callbacks.MeasureText(request),
            Kind.ImageInfo => _callbacks.ImageInfo(request),
            _ => _callbacks.Rasterize(request),
        };
        // Null answers are not cached, and a null clears the previous entry. The request is copied
        // because the span points into native memory.
        t_last = output == null ? null : new Cached(this, kind, request.ToArray(), output);
        return output;
    }
}
