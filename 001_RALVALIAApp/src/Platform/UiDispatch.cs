using Microsoft.UI.Dispatching;

namespace RALVALIA.App.Platform;

/// <summary>
/// Runs UI callbacks (timer ticks, queued work) so that an exception they throw leaves the
/// last-crash marker before it ends the process.
/// </summary>
internal static class UiDispatch
{
    public static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            CrashMarker.Write(exception.Message, exception);
            throw;
        }
    }

    public static async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            CrashMarker.Write(exception.Message, exception);
            throw;
        }
    }

    /// <summary>Queues the action; false when the queue is shutting down and took nothing.</summary>
    public static bool Post(DispatcherQueue queue, Action action) =>
        queue.TryEnqueue(() => Run(action));

    public static bool Post(DispatcherQueue queue, Func<Task> action) =>
        queue.TryEnqueue(() => Run(action));

    public static bool Post(DispatcherQueue queue, DispatcherQueuePriority priority, Action action) =>
        queue.TryEnqueue(priority, () => Run(action));
}
