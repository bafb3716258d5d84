namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// The gaps a watchdog cares about — and how often it asks.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="PingSeconds"/> 0.1 s — how often the monitor
///   asks the UI thread "still there?".</description></item>
///   <item><description><see cref="StallSeconds"/> 1 s — where lag starts
///   counting as something the user would notice.</description></item>
///   <item><description><see cref="HangSeconds"/> 10 s — where the watchdog
///   gives up on it coming back.</description></item>
///   <item><description><see cref="HitchSeconds"/> — the point below
///   <see cref="StallSeconds"/> at which a shorter gap is still reported as a
///   hitch.</description></item>
/// </list>
/// </remarks>
public sealed record HangThresholds
{
    /// <summary>
    /// Tick is expected once per this interval, so no gap can be measured finer than this.
    /// </summary>
    public double PingSeconds { get; init; } = 0.1;
    public double StallSeconds { get; init; } = 1.0;
    /// <summary>
    /// When a stall crosses this, a Hang is reported once, but the stall stays open.
    /// </summary>
    public double HangSeconds { get; init; } = 10.0;

    /// <summary>
    /// Splits gaps between <see cref="HangEventKind.Hitch"/> and
    /// <see cref="HangEventKind.Stall"/>. Unset (infinity) means no hitches are
    /// reported at all.
    /// </summary>
    public double HitchSeconds { get; init; } = double.PositiveInfinity;

    /// <summary>
    /// Only the hitch line changes here. Ping, stall and hang keep their defaults, so gaps from 0.3
    /// s up to just under 1 s count as hitches.
    /// </summary>
    public static HangThresholds Product { get; } = new()
    {
        // Hitches: a 0.3–3 s wall gap while the main thread stayed responsive.
        HitchSeconds = 0.3,
    };
}
