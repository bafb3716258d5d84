using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RALVALIA.Core.Slides;

/// <summary>
/// One thread per OWNER, for every call it makes into the engine.
///
/// Every call reaches the engine through this one thread, so the engine is
/// never entered concurrently by the same owner. The thread runs with a
/// 16 MiB stack.
/// </summary>
internal sealed class SlidesWorker : IDisposable
{
    private const int StackBytes = 16 * 1024 * 1024;

    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    /// <summary>
    /// Whether the running code is on a <see cref="SlidesWorker"/>.
    /// </summary>
    [ThreadStatic] private static bool t_onWorker;

    public SlidesWorker(string name)
    {
        // The stack size is passed to the constructor, so it has to be fixed before the thread
        // starts.
        _thread = new Thread(Loop, StackBytes)
        {
            IsBackground = true,
            Name = name,
        };
        _thread.Start();
    }

    public static bool IsCurrentThreadAWorker => t_onWorker;

    /// <summary>
    /// The thread's managed id.
    /// </summary>
    public int ThreadId => _thread.ManagedThreadId;

    /// <summary>
    /// Queue <paramref name="work"/> for this thread and await its result.
    /// </summary>
    /// <param name="cancellationToken">
    /// Cancellation before the work is dequeued resolves this task as cancelled without running
    /// <paramref name="work"/>.
    /// Once the work has started, the engine call itself is not torn down mid-flight.
    /// </param>
    public Task<T> Run<T>(Func<T> work, CancellationToken cancellationToken = default)
    {
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A token that is already cancelled never reaches the queue.
        if (cancellationToken.IsCancellationRequested)
        {
            // Continuations run asynchronously, so a caller awaiting the task never runs its code
            // on the worker thread and never holds up the queue.
            completion.SetCanceled(cancellationToken);
            return completion.Task;
        }
        try
        {
            // Non-cancellable add: an admitted completion must never be orphaned.
            _queue.Add(() =>
            {
                // The token is checked again when the item is dequeued, so cancellation while
                // waiting skips the work without running it.
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                    return;
                }
                // A failure in the work goes into the task and never reaches Loop, so one failed
                // call cannot end the thread.
                try { completion.TrySetResult(work()); }
                catch (Exception failure) { completion.TrySetException(failure); }
            }, CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // The worker no longer admits work; the caller must see a
            // failure rather than a hang.
            completion.TrySetException(new ObjectDisposedException(nameof(SlidesWorker)));
        }
        return completion.Task;
    }

    public void Dispose()
    {
        // Stops admitting new work only. The thread keeps draining what is
        // already queued and then ends.
        _queue.CompleteAdding();
    }

    // A dedicated thread: this loop makes directly blocking engine calls
    // and must not be scheduled onto the .NET ThreadPool.
    private void Loop()
    {
        t_onWorker = true;
        // The loop ends only after CompleteAdding and once the queue has been drained.
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            work();
        }
        // The collection is disposed on the worker thread itself, after the last item, so the
        // consumer is never left enumerating a disposed queue.
        _queue.Dispose();
    }
}
