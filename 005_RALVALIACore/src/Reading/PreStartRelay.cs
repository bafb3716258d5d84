using System.Buffers;
using RALVALIA.Engine;

namespace RALVALIA.Core.Reading;

/// <summary>
/// Holds the early capture - as owned COPIES, the source buffer dies with the callback - and hands it over to the
/// live engine when it is adopted. Adoption is permanent.
/// </summary>
public sealed class PreStartRelay
{
    public const double DefaultCapacitySeconds = 8.0;

    /// <summary>
    /// This sample limit applies alongside the seconds cap, so many channels cannot grow the queue
    /// past it.
    /// </summary>
    public const int MaxQueuedSamples = 786_432;

    private readonly double _capacitySeconds;
    private readonly int _maxSamples;

    private readonly Lock _gate = new();
    private readonly Queue<Pending> _pending = [];

    private volatile AudioBlockHandler? _live;
    private int _pendingFrames;
    private int _pendingSamples;
    /// <summary>Once adopted, forward without taking the lock at all.</summary>
    private volatile bool _direct;
    private volatile bool _abandoned;

    // Evidence counters. Read under _gate.
    private int _buffered;
    private int _flushed;
    private int _liveCount;
    private int _dropped;
    private long _droppedFrames;
    private long? _firstQpc;

    public PreStartRelay(double capacitySeconds = DefaultCapacitySeconds, int maxSamples = MaxQueuedSamples)
    {
        _capacitySeconds = capacitySeconds;
        _maxSamples = maxSamples;
    }

    public bool IsLive => _direct;   // volatile read

    /// <summary>Consistent under the same lock that mutates the counters.</summary>
    public PreStartCounters Snapshot
    {
        get
        {
            lock (_gate)
                return new PreStartCounters(
                    _buffered,
                    _flushed,
                    Volatile.Read(ref _liveCount),
                    _dropped,
                    _droppedFrames,
                    _firstQpc,
                    _live is not null,
                    _abandoned);
        }
    }

    /// <summary>Queued-but-not-yet-delivered blocks. Every one leaves through Adopt, Trim or Abandon.</summary>
    public int PendingBlocks { get { lock (_gate) return _pending.Count; } }

    public void Receive(ReadOnlySpan<float> block, AudioFormat format, long qpcFirstFrame)
    {
        // A block with zero or negative channels would divide by zero in the frame count, so it is
        // dropped.
        if (_abandoned || block.IsEmpty || format.Channels <= 0) return;

        // Reading _live is only trusted after _direct is set, because Adopt publishes _live before
        // the queue has drained.
        AudioBlockHandler? live = _direct ? _live : null;
        if (live is not null)
        {
            Interlocked.Increment(ref _liveCount);
            live(block, format, qpcFirstFrame);
            return;
        }

        AudioBlockHandler? passThrough = null;
        lock (_gate)
        {
            if (_abandoned) return;

            _firstQpc ??= qpcFirstFrame;

            // Reading _direct again under the lock ensures that a block arriving during the drain
            // is forwarded, not queued behind an empty queue.
            if (_direct)
            {
                // Adopt drained the queue meanwhile: forward the block outside the lock.
                passThrough = _live;
                Interlocked.Increment(ref _liveCount);
            }
            else
            {
                int frames = block.Length / format.Channels;
                // Rent can return a larger array than requested, so the true length is stored with
                // the buffer and only that prefix is used.
                float[] copy = ArrayPool<float>.Shared.Rent(block.Length);
                block.CopyTo(copy);
                _pending.Enqueue(new Pending(copy, block.Length, format, qpcFirstFrame));
                _pendingFrames += frames;
                _pendingSamples += block.Length;
                _buffered++;

                // Once a live handler is set, trimming stops, so audio queued during the drain is
                // kept and flushed by Adopt.
                if (_live is null) Trim(format);
            }
        }

        passThrough?.Invoke(block, format, qpcFirstFrame);
    }

    /// <summary>
    /// Hands the held audio over in order, then starts forwarding directly. The live handler runs with the lock
    /// released.
    /// </summary>
    public void Adopt(AudioBlockHandler live)
    {
        ArgumentNullException.ThrowIfNull(live);
        lock (_gate)
        {
            if (_abandoned) return;
            // Setting _live before draining switches Receive from trimming to keep-everything
            // mode.
            _live = live;
        }

        while (true)
        {
            Pending p;
            lock (_gate)
            {
                if (_abandoned) return;
                if (!_pending.TryDequeue(out p))
                {
                    // _direct is set only while the lock is held with an empty queue, so no queued
                    // block can be delivered after a direct one.
                    _direct = true;
                    return;
                }
                _pendingFrames -= p.Length / Math.Max(1, p.Format.Channels);
                _pendingSamples -= p.Length;
                _flushed++;
            }

            // The handler runs outside the lock so it can take its time or call back in without
            // blocking the capture callback.
            try { live(p.Buffer.AsSpan(0, p.Length), p.Format, p.Qpc); }
            catch
            {
                // If the handler throws, the relay is torn down and the rest of the backlog is
                // released before the exception is rethrown.
                Abandon();
                throw;
            }
            finally
            {
                ArrayPool<float>.Shared.Return(p.Buffer);
            }
        }
    }

    /// <summary>Releases the backlog.</summary>
    public void Abandon()
    {
        lock (_gate)
        {
            _abandoned = true;
            // Clearing _direct sends later blocks to the locked path, where the _abandoned check
            // discards them.
            _direct = false;
            _live = null;
            while (_pending.TryDequeue(out Pending p)) ArrayPool<float>.Shared.Return(p.Buffer);
            _pendingFrames = 0;
            _pendingSamples = 0;
        }
    }

    /// <summary>
    /// Drops the OLDEST blocks so the NEWEST seconds always survive. A block is never split; one larger than the
    /// whole cap stays whole.
    /// </summary>
    private void Trim(AudioFormat format)
    {
        // Example: 8 s at 48000 Hz gives a cap of 384000 frames. The current block's rate is used
        // for every queued block.
        int cap = (int)(_capacitySeconds * format.SampleRate);
        // Count > 1 means the newest block is never dropped, even if it alone exceeds both caps.
        while ((_pendingFrames > cap || _pendingSamples > _maxSamples) && _pending.Count > 1)
        {
            Pending oldest = _pending.Dequeue();
            int frames = oldest.Length / Math.Max(1, oldest.Format.Channels);
            _pendingFrames -= frames;
            _pendingSamples -= oldest.Length;
            _dropped++;
            _droppedFrames += frames;
            ArrayPool<float>.Shared.Return(oldest.Buffer);
        }
    }

    private readonly record struct Pending(float[] Buffer, int Length, AudioFormat Format, long Qpc);
}
public readonly record struct PreStartCounters(
    int Buffered,
    int Flushed,
    int Live,
    int Dropped,
    long DroppedFrames,
    long? FirstQpc,
    bool Adopted,
    bool Abandoned);
