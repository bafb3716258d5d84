using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// The swap seam's skip continuity: which run of words counts as skipped
/// behind the cursor, from the live region's chain or from the landed run.
/// </summary>
public static class SwapContinuity
{
    /// <summary>
    /// How far from the region's band the cursor may be for the region's
    /// chain to still govern the skip run.
    /// </summary>
    public const int PromotionWindow = 3;

    /// <summary>
    /// The skip run in force: the live forward region's run when the cursor is
    /// near its band and at or past its chain start; otherwise the landed run
    /// once the cursor reached its end; otherwise none.
    /// </summary>
    /// <param name="takeStart">The take's own start.</param>
    /// <param name="cursor">The cursor's current position.</param>
    /// <param name="regionBand">Band start word of the current far region; null when none.</param>
    /// <param name="regionChainStart">Chain start of the current far region; null when none.</param>
    /// <param name="regionForward">Whether the current far region moves forward.</param>
    /// <param name="jumpOff">The live chain's recorded skip beginning.</param>
    /// <param name="landed">The landing's recorded run; null when there is none.</param>
    public static WordRun? MainSkip(
        int takeStart, int cursor,
        int? regionBand, int? regionChainStart, bool regionForward,
        int? jumpOff, WordRun? landed)
    {
        // The region's own forward chain is the source of truth while the
        // cursor is close to its band.
        if (regionForward
            && regionBand is { } regionRead
            && Math.Abs(cursor - regionRead) <= PromotionWindow)
        {
            // The chain start is clamped between the take's start and the band, the same rule as
            // FarPaint.StartWord.
            var chain = Math.Max(takeStart, Math.Min(regionChainStart ?? regionRead, regionRead));
            // If the region's run is empty or has no jump-off, the landed run is used instead.
            if (cursor >= chain && Run(jumpOff, chain, takeStart) is { } run)
            {
                return run;
            }
        }

        // The landed run governs only once the cursor has reached its end, and its start is
        // floored at the take's start again.
        return landed is { } l && cursor >= l.End
            ? Run(l.Start, l.End, takeStart)
            : null;
    }

    /// <summary>
    /// The run from where the skip began, floored at the take's start, up to
    /// <paramref name="end"/>; null when there is no beginning or the run is empty.
    /// </summary>
    /// <param name="jumpOff">Where the skip began; null when unknown.</param>
    /// <param name="end">The run's exclusive end.</param>
    /// <param name="takeStart">The take's own start.</param>
    public static WordRun? Run(int? jumpOff, int end, int takeStart = 0)
    {
        if (jumpOff is not { } off)
        {
            return null;
        }

        // For example, a jump-off of 3 with a take start of 5 and an end of 9 gives [5, 9); an end
        // of 5 gives null.
        var start = Math.Max(off, takeStart);
        return start >= end ? null : new WordRun(start, end);
    }

    /// <summary>
    /// Whether the withdrawal ended a finished take, so the landing's
    /// continuity governs the swap. Every other reason tears the mark down.
    /// </summary>
    public static bool IsLanding(FarHideReason? reason) =>
        reason is FarHideReason.Finished or FarHideReason.Landed;
}
