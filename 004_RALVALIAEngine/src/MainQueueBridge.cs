/*
 * Watches the native engine's main-queue event from the thread pool and, each time it is signaled,
 * passes the native drain function to the caller's post delegate, so draining runs wherever post
 * schedules it; Dispose unregisters the wait, then disposes the wrapper.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RALVALIA.Engine;

/// <summary>
/// Main-queue delivery without polling. The native event's wait handle is
/// owned by the engine — this object references it and never closes it.
/// </summary>
public sealed partial class MainQueueBridge : IDisposable
{
    private const string Library = "ralvalia_engine";

    private readonly EngineSignal _signal;
    private readonly RegisteredWaitHandle _wait;

    private sealed class EngineSignal : WaitHandle
    {
        public EngineSignal(nint handle) => SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: false);
    }

    // Generated (not [DllImport]) for publish-trimming safety.
    [LibraryImport(Library, EntryPoint = "ralvalia_engine_main_queue_handle")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static partial IntPtr ralvalia_engine_main_queue_handle();

    [LibraryImport(Library, EntryPoint = "ralvalia_engine_drain_main_queue")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static partial void ralvalia_engine_drain_main_queue();

    public MainQueueBridge(Action<Action> post)
    {
        _signal = new EngineSignal(ralvalia_engine_main_queue_handle());
        // With executeOnlyOnce false, the wait re-arms after every signal, and the infinite
        // timeout means the callback fires only on a signal.
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _signal,
            (_, _) => post(ralvalia_engine_drain_main_queue),
            state: null,
            millisecondsTimeOutInterval: Timeout.Infinite,
            executeOnlyOnce: false);
    }

    public void Dispose()
    {
        // Unregistering comes first so that no new callback is queued against the wrapper while it
        // is being disposed.
        _wait.Unregister(null);
        _signal.Dispose();
    }
}
