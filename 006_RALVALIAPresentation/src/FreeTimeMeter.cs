using RALVALIA.Core.Licensing;
using RALVALIA.Core.Reading;

namespace RALVALIA.Presentation;

/// <summary>
/// Counts the Prompter being read: only the time spent in
/// <see cref="ReadingPhase.Reading"/> is charged.
/// </summary>
/// <remarks>
/// Holds its own lock, because its checkpoint runs on an
/// <see cref="ITimer"/> callback.
/// </remarks>
public sealed class FreeTimeMeter : IDisposable
{
    /// <summary>
    /// How often progress reaches the disk while reading. A stop saves at once.
    /// </summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(60);

    private readonly ReadingSession _session;
    private readonly FreeTimeLedger _ledger;
    private readonly IFreeTimeStore _store;
    private readonly TimeProvider _clock;
    private readonly ITimer _timer;
    private readonly System.Threading.Lock _gate = new();

    private long _since;
    private bool _counting;
    private bool _disposed;

    /// <param name="session">
    /// The constructor's first evaluation is what makes a session that opens
    /// already reading count from its start.
    /// </param>
    public FreeTimeMeter(ReadingSession session, FreeTimeLedger ledger, IFreeTimeStore store, TimeProvider clock)
    {
        _session = session;
        _ledger = ledger;
        _store = store;
        _clock = clock;
        // The timer is created stopped. It only runs while reading, which is set by
        // OnPhaseChanged.
        _timer = clock.CreateTimer(static m => ((FreeTimeMeter)m!).Checkpoint(), this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        session.PhaseChanged += OnPhaseChanged;
        // Without this call, a session already in Reading would not be charged until its next
        // phase change.
        OnPhaseChanged();
    }

    public void Dispose()
    {
        // This unsubscribes outside the lock, so a phase change already in flight may still run.
        // The _disposed check in OnPhaseChanged absorbs it.
        _session.PhaseChanged -= OnPhaseChanged;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (_counting)
            {
                // Time read up to the moment of disposal is saved rather than lost.
                Flush();
            }

            _counting = false;
            _disposed = true;
        }

        // The timer is disposed after the lock is released. A callback arriving in between sees
        // _disposed and does nothing.
        _timer.Dispose();
    }

    /// <summary>
    /// Starts counting when reading begins and charges the time when it ends.
    /// </summary>
    private void OnPhaseChanged()
    {
        var reading = _session.Phase == ReadingPhase.Reading;
        lock (_gate)
        {
            // Repeated events for the same state are ignored, so _since is not reset partway
            // through a reading.
            if (_disposed || reading == _counting)
            {
                return;
            }

            if (reading)
            {
                // _since is a raw clock timestamp. It only has meaning when passed back into
                // GetElapsedTime on the same clock.
                _since = _clock.GetTimestamp();
                _counting = true;
                _timer.Change(SaveEvery, SaveEvery);
            }
            else
            {
                // Time is charged before _counting is cleared, so the final stretch is saved at
                // once rather than waiting for the next minute.
                Flush();
                _counting = false;
                _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void Checkpoint()
    {
        lock (_gate)
        {
            // A tick can arrive after the timer is stopped or the meter is disposed, and then
            // nothing is charged.
            if (!_disposed && _counting)
            {
                Flush();
            }
        }
    }

    /// <summary>
    /// Called with _gate held. Charges the time since the last flush and
    /// saves the total.
    /// </summary>
    private void Flush()
    {
        var now = _clock.GetTimestamp();
        _ledger.Add(_clock.GetElapsedTime(_since, now));
        // Moving _since forward means each checkpoint charges only the interval since the last
        // one, never the same interval twice.
        _since = now;
        // The ledger's running total is saved, not the delta.
        _store.Save(_ledger.UsedMilliseconds);
    }
}
