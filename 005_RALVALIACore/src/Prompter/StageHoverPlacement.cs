namespace RALVALIA.Core.Prompter;

/// <summary>
/// Where the Stage's hover-reveal button rests: its height, the gap it keeps below the
/// hover islands, and the dwell and linger timings. The host sizes and hit-tests with the
/// same placement the renderer draws.
/// </summary>
public readonly record struct StageHoverPlacement(double? Top, int? GivesWay)
{
    public const double Target = 28;
    public const double Gap = 8;

    public static readonly TimeSpan Dwell = TimeSpan.FromSeconds(0.4);
    public static readonly TimeSpan Linger = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// With no islands, rest at the Stage's middle (kept above the gap at its foot); else,
    /// if there is room the gap below the lowest island, rest there; else centre on the
    /// last island that is not protected and give way to it; else rest at the Stage's foot.
    /// A placement that leaves the Stage or covers any island other than the one given way
    /// to yields no button.
    /// </summary>
    public static StageHoverPlacement Make(double height, IReadOnlyList<Island> islands)
    {
        // A Stage shorter than the button, or a non-finite height, has no button.
        if (!double.IsFinite(height) || height < Target)
        {
            return default;
        }

        const double gap = Gap;
        // Highest top that still leaves the gap below the button, e.g. height 100 gives 64.
        var bounded = height - Target - Gap;
        StageHoverPlacement placed;
        if (islands.Count == 0)
        {
            placed = new StageHoverPlacement(Math.Max(0, Math.Min(height / 2, bounded)), null);
        }
        else
        {
            var clearBelow = islands.Max(island => island.Bottom) + gap;
            var eligible = islands.LastOrDefault(island => !island.Protected);
            if (clearBelow <= bounded)
            {
                placed = new StageHoverPlacement(clearBelow, null);
            }
            else if (islands.Any(island => !island.Protected))
            {
                // Centres the button on the island's band, so it must give way to that island to
                // pass the overlap check below.
                placed = new StageHoverPlacement((eligible.Top + eligible.Bottom - Target) / 2, eligible.Id);
            }
            else
            {
                // Every island is protected: rest at the foot of the Stage.
                placed = new StageHoverPlacement(height - Target, null);
            }
        }

        // Every candidate is rechecked, so the middle, below-islands and foot choices also yield
        // nothing if they overlap an island.
        if (placed.Top is not { } top || !double.IsFinite(top) || top < 0 || top + Target > height ||
            islands.Any(island => island.Id != placed.GivesWay && island.Bottom > top && island.Top < top + Target))
        {
            // Unplaceable: no button at all.
            return default;
        }

        return placed;
    }

    /// <summary>A rendered hover island's band and whether the button must not give way to it.</summary>
    public readonly record struct Island(int Id, double Top, double Bottom, bool Protected);
}
