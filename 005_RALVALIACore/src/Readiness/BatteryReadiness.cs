namespace RALVALIA.Core.Readiness;

/// <summary>
/// A snapshot of the computer's power source: whether it is running on the battery, how
/// charged that battery is, and how long is left at the present draw.
/// <para>
/// Every field after <see cref="OnAc"/> is optional because a desktop typically reports
/// no battery at all. A null here is never read as a problem.
/// </para>
/// </summary>
public readonly record struct PowerSourceReading(
    bool OnAc, int? BatteryPercent, int? MinutesRemaining)
{
}

/// <summary>
/// Whether the computer is running low on its battery.
/// </summary>
public static class BatteryReadiness
{
    /// <summary>
    /// The battery level, in percent, at or below which a reading is treated as a problem.
    /// </summary>
    public const int LowPercent = 10;

    /// <summary>
    /// The row's text, shown exactly as written.
    /// </summary>
    public const string RowText = "The battery is low; the PC may sleep during the talk.";

    /// <summary>
    /// The readiness state a reading is worth.
    /// <para>
    /// Only a reading on the battery at or below <see cref="LowPercent"/> is a problem; a
    /// missing reading or a missing battery level is the quiet answer.
    /// </para>
    /// </summary>
    public static BatteryState StateOf(PowerSourceReading? reading) =>
        reading is { OnAc: false, BatteryPercent: <= LowPercent }
            ? BatteryState.Low
            : BatteryState.Fine;
}
