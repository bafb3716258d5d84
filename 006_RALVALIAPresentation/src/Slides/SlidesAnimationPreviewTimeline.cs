/*
 * Schedules slide build animations for preview and computes each element's visual state at a given
 * moment. Batch takes the build at a start index plus the withPrevious or afterPrevious builds
 * that follow it, and gives each a start time and duration. States sets every element to its
 * effect's initial state and marks completed builds as finished. It then blends the started events
 * of the batch using Ease and Mix. Delays and durations go through SafeTime, so non-finite or
 * negative values count as zero.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public sealed record SlidesPreviewBuildEvent(
    BuildValue Build,
    double Start,
    double Duration);

public sealed record SlidesPreviewBuildBatch(
    int EndIndex,
    double Duration,
    IReadOnlyList<SlidesPreviewBuildEvent> Events);

public static class SlidesAnimationPreviewTimeline
{
    /// <summary>
    /// Non-finite values become 0 and the rest are clamped to [0, cap].
    /// </summary>
    public static double SafeTime(double value, double cap)
        => double.IsFinite(value) ? Math.Clamp(value, 0d, cap) : 0d;

    public static SlidesPreviewBuildBatch Batch(
        IReadOnlyList<BuildValue> builds,
        int next)
    {
        ArgumentNullException.ThrowIfNull(builds);
        // An out-of-range index yields an empty batch whose EndIndex is clamped; for example, -2
        // becomes 0, and builds.Count + 3 becomes builds.Count.
        if (next < 0 || next >= builds.Count)
        {
            return new(
                Math.Clamp(next, 0, builds.Count),
                0d,
                Array.Empty<SlidesPreviewBuildEvent>());
        }

        var batch = new List<SlidesPreviewBuildEvent>();
        var previousStart = 0d;
        var previousEnd = 0d;
        var index = next;
        // The first build is always taken whatever its trigger, and the loop continues while the
        // next build is withPrevious or afterPrevious.
        do
        {
            var build = builds[index];
            // Example: A (delay 0, duration 1) runs from 0 to 1; B afterPrevious with delay 0.5
            // starts at 1.5; C withPrevious with delay 0 also starts at 1.5.
            var start = (build.Trigger == "afterPrevious"
                            ? previousEnd
                            : previousStart) + SafeTime(build.Delay, 60d);
            var duration = SafeTime(build.Duration, 30d);
            batch.Add(new(build with { }, start, duration));
            previousStart = start;
            previousEnd = start + duration;
            index += 1;
        } while (index < builds.Count
            && builds[index].Trigger is "withPrevious" or "afterPrevious");

        // EndIndex is the first build of the next batch, Duration is the latest end time, and the
        // events are sorted by start.
        return new(
            index,
            batch.Max(item => item.Start + item.Duration),
            [.. batch.OrderBy(item => item.Start)]);
    }

    public static IReadOnlyDictionary<string, AnimationElementState> States(
        IReadOnlyList<BuildValue> builds,
        int completed,
        SlidesPreviewBuildBatch? batch,
        double elapsed,
        double deckWidth,
        bool reduceMotion)
    {
        ArgumentNullException.ThrowIfNull(builds);
        var states = new Dictionary<string, AnimationElementState>(StringComparer.Ordinal);
        foreach (var build in builds)
        {
            // TryAdd means the element's first build decides its initial state.
            states.TryAdd(
                build.ElementID,
                Initial(build.Effect, deckWidth, reduceMotion));
        }

        // Completed builds are applied in order, so a later build's finished state overwrites an
        // earlier one for the same element.
        foreach (var build in builds.Take(Math.Clamp(completed, 0, builds.Count)))
        {
            states[build.ElementID] = Finished(build.Effect);
        }

        if (batch is null)
        {
            return states;
        }

        var active = new Dictionary<
            string,
            (AnimationElementState From,
                AnimationElementState To,
                double Start,
                double Duration)>(StringComparer.Ordinal);
        // An element with no started transition reports its current state, or fully visible if it
        // is unknown.
        AnimationElementState At(string id, double time)
        {
            if (!active.TryGetValue(id, out var transition))
            {
                return states.GetValueOrDefault(id)
                    ?? new(1d, 1d, 0d, 0d, 1d);
            }

            // Zero duration jumps straight to the end state; Ease clamps progress, so times past
            // the end hold the end state.
            var amount = transition.Duration <= 0d
                ? 1d
                : Ease((time - transition.Start) / transition.Duration);
            return Mix(
                transition.From,
                transition.To,
                amount);
        }

        // Because events are sorted by start, the loop stops at the first one that has not started
        // yet. Each transition starts from the element's state at its start time, so chained
        // builds on one element continue from where the previous one left off.
        foreach (var item in batch.Events)
        {
            if (item.Start > elapsed)
            {
                break;
            }

            var id = item.Build.ElementID;
            active[id] = (
                At(id, item.Start),
                Finished(item.Build.Effect),
                item.Start,
                item.Build.Effect == "appear" ? 0d : item.Duration);
        }

        foreach (var id in active.Keys)
        {
            states[id] = At(id, elapsed);
        }

        return states;
    }

    public static AnimationElementState Initial(string effect, double width, bool reduceMotion)
        => (reduceMotion && effect != "disappear" ? "fade" : effect) switch
        {
            "appear" or "fade" => new(0d, 1d, 0d, 0d, 1d),
            "fly" => new(0d, 1d, width * 0.15d, 0d, 1d),
            "wipe" => new(1d, 1d, 0d, 0d, 0d),
            "zoom" => new(0d, 0.4d, 0d, 0d, 1d),
            _ => new(1d, 1d, 0d, 0d, 1d),
        };

    /// <summary>
    /// Only disappear ends invisible; every other effect ends fully visible.
    /// </summary>
    public static AnimationElementState Finished(string effect)
        => effect == "disappear"
            ? new(0d, 1d, 0d, 0d, 1d)
            : new(1d, 1d, 0d, 0d, 1d);

    /// Approximates CSS cubic-bezier(.42, 0, .58, 1).
    public static double Ease(double progress)
    {
        if (progress <= 0d)
        {
            return 0d;
        }

        if (progress >= 1d)
        {
            return 1d;
        }

        progress = Math.Clamp(progress, 0d, 1d);
        double lower = 0d;
        double upper = 1d;
        // Thirty bisection steps solve the curve's x(t) = progress with x control points 0.42 and
        // 0.58, which narrows t to about 1e-9.
        for (var index = 0; index < 30; index++)
        {
            var amount = (lower + upper) / 2d;
            var inverse = 1d - amount;
            var value = ((3d * inverse * inverse * amount * 0.42)
                + (3d * inverse * amount * amount * 0.58)
                + (amount * amount * amount));
            if (value < progress)
            {
                lower = amount;
            }
            else
            {
                upper = amount;
            }
        }
        var bezier = (lower + upper) / 2d;
        // The result is the curve's y at that t, with y control points 0 and 1.
        return 3d * (1d - bezier) * bezier * bezier
            + bezier * bezier * bezier;
    }

    /// <summary>
    /// Interpolates each field linearly: amount 0 gives from and amount 1 gives to.
    /// </summary>
    private static AnimationElementState Mix(
        AnimationElementState from,
        AnimationElementState to,
        double amount)
        => new(
            from.Opacity + ((to.Opacity - from.Opacity) * amount),
            from.Scale + ((to.Scale - from.Scale) * amount),
            from.OffsetX + ((to.OffsetX - from.OffsetX) * amount),
            from.OffsetY + ((to.OffsetY - from.OffsetY) * amount),
            from.Reveal + ((to.Reveal - from.Reveal) * amount));
}
