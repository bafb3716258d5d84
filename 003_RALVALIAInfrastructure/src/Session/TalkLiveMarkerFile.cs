/*
 * Keeps a JSON marker of the live talk session on disk so a later run can read what the previous
 * one left. Write, Delete and Flush only queue actions, and one background thread runs them in
 * order, so a Flush completes only after everything queued before it. ReadPreviousRun instead
 * reads and deletes on the caller's thread. Errors from queued work are counted in FailedWrites,
 * not thrown. After Dispose, queuing fails and Write and Delete are dropped.
 */
using System.Collections.Concurrent;
using RALVALIA.Core.Session;

namespace RALVALIA.Infrastructure.Session;

/// <summary>
/// <see cref="ITalkMarkerStore"/> answered with a file under the given root.
/// Writes drain on one background thread. Every write replaces the file through a
/// uniquely named staging file, so two processes cannot collide on it.
/// </summary>
public sealed partial class TalkLiveMarkerFile : ITalkMarkerStore, IDisposable
{
    private const int ReplaceAttempts = 5;

    private readonly string _root;
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _writer;
    /// <summary>
    /// Bumped with Interlocked by the writer thread while other threads read it through Volatile.
    /// </summary>
    private int _failed;
    /// <summary>
    /// Interlocked.Exchange on this flag lets only the first Dispose call close the queue.
    /// </summary>
    private int _disposed;

    public TalkLiveMarkerFile(string root)
    {
        _root = root;
        // A background thread does not keep the process alive if Dispose is never called.
        _writer = new Thread(Run)
        {
            IsBackground = true,
            Name = "RALVALIA.talk-live-marker",
            Priority = ThreadPriority.BelowNormal,
        };
        _writer.Start();
    }

    public string FilePath => Path.Combine(_root, "talk-live-marker.json");

    public int FailedWrites => Volatile.Read(ref _failed);

    public TalkMarkerRecord? ReadPreviousRun(DateTimeOffset now)
    {
        // This read is not queued, so it can run alongside a pending queued write.
        var read = TalkLiveMarker.ReadPreviousRun(ReadAllBytesOrNull(), now);
        if (read.DeleteFile)
        {
            TryDelete(FilePath);
        }
        return read.Record;
    }

    public void Write(TalkMarkerRecord record) => Enqueue(() => WriteToDisk(record));

    public void Delete() => Enqueue(() => TryDelete(FilePath));

    public bool Flush(TimeSpan timeout)
    {
        using var done = new ManualResetEventSlim();
        // done.Set waits behind all pending work; false means the queue is closed or the timeout
        // passed first.
        return Enqueue(done.Set) && done.Wait(timeout);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _queue.CompleteAdding();
        // The queue is disposed only if the writer finished within two seconds, so a thread still
        // draining does not meet a disposed collection.
        if (_writer.Join(TimeSpan.FromSeconds(2)))
        {
            _queue.Dispose();
        }
    }

    private bool Enqueue(Action work)
    {
        try
        {
            _queue.Add(work);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void Run()
    {
        // The loop ends, and the thread with it, once CompleteAdding has run and the queue is
        // empty.
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try
            {
                work();
            }
            catch (Exception)
            {
                // Any exception is counted and the thread goes on with the next action.
                Interlocked.Increment(ref _failed);
            }
        }
    }

    private void WriteToDisk(TalkMarkerRecord snapshot)
    {
        // A fresh GUID per write keeps staging names apart, and CreateNew fails instead of reusing
        // an existing file.
        var stage = Path.Combine(_root, $".talk-live-marker.json.{Guid.NewGuid().ToString("D").ToUpperInvariant()}.tmp");
        try
        {
            Directory.CreateDirectory(_root);
            var bytes = TalkMarkerJson.Encode(snapshot);

            using (var stream = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // The staged bytes are forced to disk before ReplaceTarget runs.
                stream.Flush(flushToDisk: true);
            }
            ReplaceTarget(stage);
        }
        catch (Exception)
        {
            // Never leave a .tmp behind.
            TryDelete(stage);
            // This catch absorbs the exception, so Run does not count the same failure again.
            Interlocked.Increment(ref _failed);
        }
    }

    private byte[]? ReadAllBytesOrNull()
    {
        try
        {
            // A missing or locked file yields null, which ReadPreviousRun receives as no data.
            return File.ReadAllBytes(FilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so a repeated Delete is harmless.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Another process may be holding it.
        }
    }
}
