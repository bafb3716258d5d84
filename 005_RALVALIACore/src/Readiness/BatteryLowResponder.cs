using System.Globalization;
using System.Threading;

namespace RALVALIA.Core.Readiness;

/// <summary>
/// What to do when the computer notices it is running low on its battery: write the
/// position once each time the battery becomes low, and record the reading.
/// </summary>
public sealed class BatteryLowResponder
{
    private readonly Func<PowerSourceReading?> _read;
    private readonly Action _writePosition;
    private readonly Action<IReadOnlyDictionary<string, string>>? _record;
    private readonly Lock _lock = new();

    /// <summary>
    /// Whether the last reading was low; the position is written only on the change from not low to
    /// low.
    /// </summary>
    private bool _low;
    private bool _started;

    public BatteryLowResponder(
        Func<PowerSourceReading?> read,
        Action writePosition,
        Action<IReadOnlyDictionary<string, string>>? record = null)
    {
        _read = read;
        _writePosition = writePosition;
        _record = record;
    }

    public bool IsStarted
    {
        get { using (_lock.EnterScope()) { return _started; } }
    }

    /// <summary>
    /// Start watching. Only the first call reads the power source.
    /// </summary>
    public void Start()
    {
        // The flag is taken under the lock so two concurrent Start calls read the power source
        // only once.
        bool first;
        using (_lock.EnterScope())
        {
            first = !_started;
            _started = true;
        }

        if (first)
        {
            PowerChanged();
        }
    }

    /// <summary>
    /// Re-read the power sources and respond. Called by the caller's own
    /// <c>PowerModeChanged</c> subscription and once at <see cref="Start"/>.
    /// </summary>
    public void PowerChanged()
    {
        // The read runs outside the lock, so a slow power query never blocks IsStarted.
        var reading = _read();

        bool rose;
        using (_lock.EnterScope())
        {
            // A null reading counts as not low, so a later low reading still counts as a fresh
            // drop.
            var low = BatteryReadiness.StateOf(reading) == BatteryState.Low;
            rose = low && !_low;
            _low = low;
        }

        // A rise always comes with a reading, because StateOf is Fine for null; the pattern only
        // unwraps it.
        if (!rose || reading is not { } initial)
        {
            return;
        }

        // The callbacks run outside the lock, so they may call back into this object without
        // deadlocking.
        _writePosition();
        _record?.Invoke(Fields(initial));
    }

    /// <summary>
    /// The fields recorded for a reading.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fields(PowerSourceReading reading)
    {
        var fields = new Dictionary<string, string>
        {
            ["ff"] = "FF-0107",
            ["ac"] = reading.OnAc ? "1" : "0",
            ["action"] = "write_position",
        };
        // Missing values are left out rather than written as empty strings, so readers can tell
        // absent from zero.
        if (reading.BatteryPercent is { } percent)
        {
            fields["battery"] = percent.ToString(CultureInfo.InvariantCulture);
        }
        if (reading.MinutesRemaining is { } remaining)
        {
            fields["remaining"] = remaining.ToString(CultureInfo.InvariantCulture);
        }
        return fields;
    }
}
