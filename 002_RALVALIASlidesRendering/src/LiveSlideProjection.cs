/*
 * Projects a live snapshot of reveals and effects onto one display list by building new records
 * and leaving the input untouched. Apply checks that the snapshot belongs to the list's slide,
 * normalizes the frame clock and rebuilds each element through ApplyElement. Reveal states fade
 * whole elements or tint chosen paragraphs, count-up effects rewrite a run's text, and chart-build
 * effects scale series values by progress. IsAnimating tells callers whether another frame is
 * needed. Each built chart is linked to its unscaled original in a weak table, so AxisSource can
 * return the original chart's values for the axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering;

// Applies the live spawn/disappear/effect snapshot to one render frame. The
// renderer stays side-effect free: callers pass a frame clock and whether
// animation may move.
public static class LiveSlideProjection
{
    /// <summary>
    /// Entrance fade length in seconds, used both by Opacity and by IsAnimating.
    /// </summary>
    private const double EntranceSeconds = 0.167;

    public static DisplayList Apply(DisplayList list, LivePresentationSnapshot? live, double elapsedSeconds, bool reduceMotion)
    {
        ArgumentNullException.ThrowIfNull(list);
        // A missing snapshot, or one for another slide (ids compared case-insensitively), returns
        // the same list instance.
        if (live == null || !string.Equals(list.SlideId, live.SlideId, StringComparison.OrdinalIgnoreCase))
        {
            return list;
        }

        // NaN or infinite clocks become 0 and negative ones are clamped, so progress never runs
        // backwards.
        var elapsed = double.IsFinite(elapsedSeconds) ? Math.Max(0, elapsedSeconds) : 0;
        // A frozen snapshot ignores the frame clock and renders the state as of ObservedAt.
        if (live.Frozen)
        {
            elapsed = 0;
        }
        return list with { Elements = list.Elements.Select(element => ApplyElement(element, live, elapsed, reduceMotion)).ToList() };
    }

    public static bool IsAnimating(LivePresentationSnapshot? live, DateTimeOffset now, bool reduceMotion)
    {
        if (live == null || reduceMotion || live.Frozen)
        {
            return false;
        }
        // Measures age against the wall clock `now`, while Apply measures from ObservedAt plus
        // elapsed; an element that began entering 0.1 s ago is still animating, and one that began
        // 0.2 s ago is not.
        return live.Elements.Any(element => !element.IsStatic
                && element.State == LiveRevealState.Entering
                && (now - element.ChangedAt).TotalSeconds < EntranceSeconds)
            || live.Effects.Any(effect => !effect.IsStatic
                && effect.State != LiveRevealState.Hidden
                && (now - effect.StartedAt).TotalSeconds < Lifetime(effect));
    }

    /// <summary>
    /// Effect age is start-to-observation time plus frame time; an effect that started 1.5 s before
    /// ObservedAt, at elapsed 0.5, is 2.0 s old.
    /// </summary>
    internal static double EffectElapsed(LiveEffectPresentation effect, LivePresentationSnapshot live, double elapsed)
        => Math.Max(0, (live.ObservedAt - effect.StartedAt).TotalSeconds + elapsed);

    /// <summary>
    /// Elapsed 0.5 over duration 2 gives 0.25; reduced motion or a non-positive duration jumps
    /// straight to the end state, 1.
    /// </summary>
    internal static double Progress(double elapsed, double duration, bool reduceMotion)
        => reduceMotion || duration <= 0 ? 1 : Math.Clamp(elapsed / duration, 0, 1);

    /// <summary>
    /// Negative durations and holds count as 0; a zoom with duration 0.5 and hold 1 lives 2 × 0.5 +
    /// 1 = 2 s.
    /// </summary>
    internal static double Lifetime(LiveEffectPresentation effect)
        => effect.Kind switch
        {
            LiveEffectKind.HighlightCurrent or LiveEffectKind.Callout
                => Math.Max(0, effect.DurationSeconds) + Math.Max(0, effect.HoldSeconds),
            LiveEffectKind.Zoom => 2 * Math.Max(0, effect.DurationSeconds) + Math.Max(0, effect.HoldSeconds),
            _ => Math.Max(0, effect.DurationSeconds)
        };

    internal static DisplayChart AxisSource(DisplayChart chart)
        => ChartAxes.TryGetValue(chart, out var source) ? source : chart;

    private static DisplayElement ApplyElement(DisplayElement element, LivePresentationSnapshot live,
        double elapsed, bool reduceMotion)
    {
        var result = element;
        foreach (var item in live.Elements)
        {
            // A direct match names the element itself, and a companion match names it as a
            // companion of another item; each matching item multiplies into the result.
            var directMatch = Same(element.SourceId, item.ElementId) || Same(element.Id, item.ElementId);
            var companionMatch = item.CompanionElementIds.Any(id => Same(element.SourceId, id) || Same(element.Id, id));
            if (!directMatch && !companionMatch)
            {
                continue;
            }

            var opacity = Opacity(item, live, elapsed, reduceMotion);
            // Only a direct match with text tints paragraphs; index 2 with count 3 tints
            // paragraphs 2, 3 and 4, and the long sum keeps a huge count from overflowing.
            if (directMatch && item.ParagraphIndex is int paragraph && result.Text is { } text)
            {
                result = result with { Text = text with
                {
                    Paragraphs = text.Paragraphs.Select((p, i) =>
                        i >= paragraph && i < (long)paragraph + (item.ParagraphLineCount ?? 1)
                            ? Tint(p, opacity) : p).ToList()
                } };
            }
            else if (item.ParagraphIndex == null || companionMatch)
            {
                result = result with { Opacity = result.Opacity * opacity };
            }
        }

        // An element that is fully transparent skips the count-up and chart work.
        if (result.Opacity <= 0)
        {
            return result;
        }

        foreach (var effect in live.Effects.Where(effect =>
                     Same(effect.ElementId, element.SourceId) || Same(effect.ElementId, element.Id)))
        {
            if (effect.IsStatic || effect.State == LiveRevealState.Hidden)
            {
                continue;
            }
            var progress = Progress(EffectElapsed(effect, live, elapsed), effect.DurationSeconds, reduceMotion);
            if (effect.Kind == LiveEffectKind.CountUp && result.Text is { } text)
            {
                // Linear interpolation: from 0 to 200 at progress 0.25 yields 50 before
                // formatting.
                var value = effect.FromValue + (effect.ToValue - effect.FromValue) * progress;
                var formatted = LiveNumberFormatter.Format(value, effect.NumberFormat);
                result = result with { Text = CountUp(text, effect, formatted) };
            }
        }

        if (result.Chart is { } chart)
        {
            var effects = live.Effects.Where(effect => !effect.IsStatic &&
                effect.Kind == LiveEffectKind.ChartBuild &&
                (Same(effect.ElementId, element.SourceId) || Same(effect.ElementId, element.Id))).ToArray();
            if (effects.Length > 0)
            {
                result = result with { Chart = BuildChart(chart, effects, live, elapsed, reduceMotion) };
            }
        }
        return result;
    }

    // A single series animates value by value; several series animate series
    // by series. The original chart is kept as the axis source so the axis
    // does not move while the values grow.
    private static DisplayChart BuildChart(DisplayChart chart, IReadOnlyList<LiveEffectPresentation> effects,
        LivePresentationSnapshot live, double elapsed, bool reduceMotion)
    {
        var result = chart with { Series = chart.Series.Select((series, index) => series with
        {
            Values = series.Values.Select((value, valueIndex) =>
            {
                // With one series, each value is its own mark; with several, all values of a
                // series share the series index.
                var mark = chart.Series.Count == 1 ? valueIndex : index;
                var applicable = effects.Where(effect => effect.State != LiveRevealState.Hidden &&
                    (effect.ChartIndices.Count == 0 || effect.ChartIndices.Contains(mark))).ToArray();
                // Values outside every active effect, and null values, become null, which leaves
                // the mark unrevealed.
                if (applicable.Length == 0 || value is not double base0)
                {
                    return (double?)null;
                }
                // Where effects overlap on a mark, the furthest-progressed one wins.
                return base0 * applicable.Max(effect => Progress(EffectElapsed(effect, live, elapsed), effect.DurationSeconds, reduceMotion));
            }).ToList()
        }).ToList() };
        // Keys are held weakly by reference, so the link lasts only as long as the built chart is
        // referenced.
        ChartAxes.Add(result, chart);
        return result;
    }

    private static DisplayText CountUp(DisplayText text, LiveEffectPresentation effect, string formatted)
    {
        // Without a paragraph index the first paragraph is rewritten, and its runs collapse into a
        // single run that keeps the first run's formatting.
        var index = effect.ParagraphIndex ?? 0;
        return text with { Paragraphs = text.Paragraphs.Select((paragraph, paragraphIndex) =>
        {
            if (paragraphIndex != index || paragraph.Runs.Count == 0)
            {
                return paragraph;
            }
            return paragraph with { Runs = new List<DisplayRun>(1) { paragraph.Runs[0] with { Text = effect.TextPrefix + formatted + effect.TextSuffix } } };
        }).ToList() };
    }

    /// <summary>
    /// Multiplies each run's color opacity, so fades compose with any existing transparency.
    /// </summary>
    private static DisplayParagraph Tint(DisplayParagraph paragraph, double opacity)
        => paragraph with { Runs = paragraph.Runs.Select(run => run with { Color = run.Color with { Opacity = run.Color.Opacity * opacity } }).ToList() };

    private static double Opacity(LiveElementPresentation item, LivePresentationSnapshot live, double elapsed, bool reduceMotion)
    {
        if (item.IsStatic)
        {
            return 1;
        }
        // Hidden gives 0, Entering fades in over EntranceSeconds, Past dims to PastOpacity clamped
        // to 0..1 only when FocusPastItems is set, and anything else is fully opaque.
        return item.State switch
        {
            LiveRevealState.Hidden => 0,
            LiveRevealState.Entering => Progress(Math.Max(0, (live.ObservedAt - item.ChangedAt).TotalSeconds + elapsed), EntranceSeconds, reduceMotion),
            LiveRevealState.Past when live.FocusPastItems => Math.Clamp(live.PastOpacity, 0, 1),
            _ => 1
        };
    }

    private static bool Same(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each built chart to the chart it was scaled from, for AxisSource.
    /// </summary>
    private static readonly ConditionalWeakTable<DisplayChart, DisplayChart> ChartAxes = new();
}
