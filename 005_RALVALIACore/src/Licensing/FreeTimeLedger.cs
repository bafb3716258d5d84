namespace RALVALIA.Core.Licensing;

/// <summary>The free-time clock's arithmetic and its bounds.</summary>
public sealed class FreeTimeLedger
{
    /// <summary>Four hours of running.</summary>
    public static readonly TimeSpan Allowance = TimeSpan.FromHours(4);

    /// <summary>How much is left at which the wording stops being "you have time" and becomes "soon".</summary>
    public static readonly TimeSpan LowAt = TimeSpan.FromMinutes(30);

    /// <summary>
    /// An empty ledger: nothing used, full allowance, no calendar trial.
    /// </summary>
    public FreeTimeLedger()
    {
    }

    /// <summary>The running total, clamped into <c>[0, Allowance]</c> — never more than the
    /// allowance, never less than nothing.</summary>
    public FreeTimeLedger(TimeSpan used) => _used = Clamp(used);

    /// <summary>
    /// Missing parameters fall back to the system clock, current boot identity and
    /// Environment.TickCount64.
    /// </summary>
    public static FreeTimeLedger From(IFreeTimeStore store, TimeProvider? clock = null,
        string? boot = null, Func<long>? ticks = null)
    {
        var record = store.Load();
        return new FreeTimeLedger
        {
            _used = TimeSpan.FromTicks(
                Math.Clamp(record.UsedMilliseconds, 0, TimeSpan.MaxValue.Ticks / 10_000) * 10_000),
            _damaged = record.Tampered,
            Calendar = new CalendarTrial(store, clock ?? TimeProvider.System, boot ?? TrialBootIdentity.Current,
                ticks ?? (() => Environment.TickCount64), record.Tampered),
        };
    }

    /// <summary>The calendar trial (<see cref="CalendarTrial"/>). <c>null</c> means the 4-hour model.</summary>
    public CalendarTrial? Calendar { get; private init; }

    /// <summary>Time used. Always in <c>[0, Allowance]</c>.</summary>
    public TimeSpan Used
    {
        get { lock (_gate) { return _used; } }
    }

    /// <summary><see cref="Used"/> in milliseconds — ticks are 100 ns and this is
    /// what the stores carry.</summary>
    public long UsedMilliseconds => (long)Used.TotalMilliseconds;

    /// <summary>Time left. Never negative.</summary>
    public TimeSpan Left
    {
        get
        {
            // A calendar trial decides the remaining time by itself; the lock and the local
            // counters are not consulted.
            if (Calendar is { } calendar) return calendar.Left;
            // A damaged record leaves no time at all, whatever was used.
            lock (_gate) return _damaged || _used >= _allowance ? TimeSpan.Zero : _allowance - _used;
        }
    }

    private TimeSpan _used;
    private bool _damaged;
    // Locked so a concurrent update can neither lose time nor exceed the allowance.
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// Starts at the built-in four hours; ApplyTrial can replace it with the server's value.
    /// </summary>
    private TimeSpan _allowance = Allowance;

    /// <summary>Time is up.</summary>
    public bool IsUsedUp => Left == TimeSpan.Zero;

    /// <summary>Set when a stored record exists but cannot be trusted.</summary>
    public bool IsDamaged
    {
        get { lock (_gate) return _damaged || Calendar?.Snapshot.Damaged == true; }
    }

    /// <summary><c>true</c> when 30 minutes or fewer remain — but there is still some left.</summary>
    public bool IsLow
    {
        // Left is read once so both comparisons see the same value.
        get { var left = Left; return left > TimeSpan.Zero && left <= LowAt; }
    }

    /// <summary>
    /// Applies the allowance and the used time reported by the server.
    /// Ignored for a calendar trial; the used time only ever moves forward.
    /// </summary>
    public bool ApplyTrial(long allowanceSeconds, long usedSeconds)
    {
        if (Calendar is not null)
        {
            // A calendar trial keeps its own time.
            return false;
        }
        ArgumentOutOfRangeException.ThrowIfNegative(allowanceSeconds);
        ArgumentOutOfRangeException.ThrowIfNegative(usedSeconds);
        // checked makes absurd server values throw instead of wrapping into a negative span.
        var allowance = TimeSpan.FromTicks(checked(allowanceSeconds * TimeSpan.TicksPerSecond));
        var used = TimeSpan.FromTicks(checked(usedSeconds * TimeSpan.TicksPerSecond));
        lock (_gate)
        {
            // The allowance is taken even when the used time is then refused, so a status can
            // shorten or extend the trial without moving the count backward.
            _allowance = allowance;
            if (_damaged || used <= _used)
            {
                // A repeated or older status never moves the timer backward.
                return false;
            }

            _used = used;
            return true;
        }
    }

    /// <summary>Add elapsed running time, clamped at the allowance — the running
    /// product does <c>min(ticks, Left)</c>, so the total never exceeds the allowance.
    /// No-op when damaged: nothing true can be written over a tampered record.</summary>
    public void Add(TimeSpan elapsed)
    {
        // Zero or negative elapsed time is ignored, so a clock step backward never refunds time.
        if (Calendar is not null || elapsed <= TimeSpan.Zero)
        {
            // A calendar trial does not count running time.
            return;
        }
        lock (_gate)
        {
            if (_damaged || _used >= _allowance)
            {
                return;
            }

            // Adds at most what is left. Example: allowance 4 h, used 3 h 50 min, elapsed 20 min:
            // only 10 min is added.
            _used += TimeSpan.FromTicks(Math.Min(elapsed.Ticks, (_allowance - _used).Ticks));
        }
    }

    private static TimeSpan Clamp(TimeSpan used) =>
        used < TimeSpan.Zero ? TimeSpan.Zero : used > Allowance ? Allowance : used;
}
