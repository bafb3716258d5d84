/*
 * Draws a chart onto a canvas inside the given bounds. Draw picks the kind and falls back to a
 * placeholder for kinds outside the drawn set. It then lays out margins, draws the title, and
 * hands off to DrawPie for pie and doughnut kinds or to DrawCartesian for bar, line, scatter and
 * area kinds. Both helpers read values through LiveSlideProjection.AxisSource. Series colors come
 * from each series or from the shared palette, cycled by index. Label text goes through
 * TextPainter, with sizes derived from the bounds height.
 */
using System.Globalization;
using SkiaSharp;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering;

internal static class ChartPainter
{
    /// <summary>
    /// Fallback series and slice colors as hex strings; indices wrap around with modulo, so a ninth
    /// series reuses the first entry.
    /// </summary>
    private static readonly string[] Palette = ["4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "264478", "9E480E"];

    /// <summary>
    /// Chart kinds this painter really draws, in both long and short spellings; the lookup is
    /// case-sensitive, so any other spelling or kind gets the placeholder.
    /// </summary>
    private static readonly HashSet<string> Drawn = new(StringComparer.Ordinal)
    {
        "barChart",
        "lineChart",
        "pieChart",
        "doughnutChart",
        "scatterChart",
        "areaChart",
        "bar",
        "line",
        "pie",
        "scatter",
        "area"
    };

    public static void Draw(SKCanvas canvas, DisplayChart chart, SKRect bounds, RenderContext context)
    {
        // SourceType wins over Kind whenever it is non-empty.
        string kind = string.IsNullOrEmpty(chart.SourceType) ? chart.Kind : chart.SourceType;
        if (!Drawn.Contains(kind))
        {
            ImagePainter.DrawPlaceholder(canvas, context, string.IsNullOrEmpty(chart.Title) ? "Chart" : chart.Title, bounds);
            return;
        }

        // A known kind with no series draws nothing at all, not even its title.
        if (chart.Series.Count == 0)
            return;

        // Labels fall back to a fixed opaque color when the chart supplies none.
        SKColor labelColor = chart.LabelColor is { } color ? ColorMath.ToSkia(color) : ColorMath.ToSkia("202124", 1);
        // Label size is a twentieth of the height clamped to 8..16, e.g. a 240-high chart gets 12
        // and a 100-high one gets 8.
        float font = Math.Min(16f, Math.Max(8f, bounds.Height / 20f));
        float titleReserve = chart.Title.Length == 0 ? 12f : 32f;
        // The plot keeps 44 units on the left for value labels, 16 on the right, the title reserve
        // on top, and 42 below for category labels plus 20 more when a legend shows. For a 400×300
        // chart with title and legend it is 340 wide and 300-32-42-20 = 206 high; each side is
        // floored at 1 so tiny charts still yield a positive rectangle.
        SKRect plot = new(
            bounds.Left + 44f,
            bounds.Top + titleReserve,
            bounds.Left + 44f + Math.Max(1f, bounds.Width - 60f),
            bounds.Top + titleReserve + Math.Max(1f, bounds.Height - titleReserve - 42f - (chart.ShowsLegend ? 20 : 0)));

        if (chart.Title.Length > 0)
            TextPainter.DrawString(
                canvas,
                context,
                chart.Title,
                font + 2,
                labelColor,
                new SKRect(bounds.Left + 12f, bounds.Top + 6f, bounds.Left + 12f + (bounds.Width - 24f), bounds.Top + 6f + 24f),
                "Helvetica Neue",
                "left");

        // count is the longest series length and sets the number of category slots; shorter series
        // simply leave their trailing slots empty.
        int count = chart.Series.Max(series => series.Values.Count);
        // Past 10,000 categories nothing beyond the title is drawn.
        if (count <= 0 || count > 10_000)
            return;

        if (kind is "pieChart" or "pie" or "doughnutChart")
        {
            DrawPie(canvas, chart, kind, plot, Palette);
            return;
        }

        DrawCartesian(canvas, chart, kind, bounds, plot, count, font, labelColor, context);
    }

    private static void DrawPie(SKCanvas canvas, DisplayChart chart, string type, SKRect plot, string[] palette)
    {
        // Only the first series is used; nulls and negatives count as zero and so take no angle.
        var values = LiveSlideProjection.AxisSource(chart).Series[0].Values.Select(value => Math.Max(0, value ?? 0)).ToList();
        double total = values.Sum();
        if (total <= 0)
            return;

        SKPoint center = new(plot.MidX, plot.MidY);
        float radius = Math.Min(plot.Width, plot.Height) / 2f;
        SKRect rect = new(center.X - radius, center.Y - radius, center.X + radius, center.Y + radius);
        // -90 degrees starts the first slice at the top, and positive sweeps run clockwise on the
        // y-down canvas.
        float start = -90;
        using SKPaint paint = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
        for (int index = 0; index < values.Count; index += 1)
        {
            // Each slice's angle is its share of the total, e.g. values 1, 1 and 2 give 90, 90 and
            // 180 degrees.
            float sweep = (float)(values[index] / total * 360);
            // Slice colors cycle through the palette by slice index; series colors are not used
            // here.
            paint.Color = ColorMath.ToSkia(palette[index % palette.Length], 1);
            using SKPathBuilder builder = new();
            builder.MoveTo(center.X, center.Y);
            builder.ArcTo(rect, start, sweep, false);
            builder.Close();
            using SKPath path = builder.Detach();
            // A slice is painted only when the chart's own first series holds a value there, but
            // its sweep still advances start so later slices keep their angles.
            if (index < chart.Series[0].Values.Count && chart.Series[0].Values[index].HasValue)
                canvas.DrawPath(path, paint);
            start += sweep;
        }

        // The doughnut hole is a white disc of half the radius painted over the slices.
        if (type == "doughnutChart")
        {
            paint.Color = SKColors.White;
            canvas.DrawOval(new SKRect(center.X - radius / 2, center.Y - radius / 2, center.X + radius / 2, center.Y + radius / 2), paint);
        }
    }

    private static void DrawCartesian(SKCanvas canvas, DisplayChart chart, string type, SKRect bounds, SKRect plot, int count, float font, SKColor labelColor, RenderContext context)
    {
        DisplayChart source = LiveSlideProjection.AxisSource(chart);
        // All finite values across every series set the unstacked range; nulls, NaN and infinities
        // are dropped.
        var values = source.Series.SelectMany(series => series.Values).Where(value => value is not null && double.IsFinite(value.Value)).Select(value => value!.Value).ToList();
        bool stacked = chart.Grouping is "stacked" or "percentStacked";
        // Zero is always inside the range so bars grow from a visible baseline, e.g. values 3 and
        // 7 give 0..7, and with no values at all the range is 0..1.
        double minimum = Math.Min(0, values.Count > 0 ? values.Min() : 0);
        double maximum = Math.Max(0, values.Count > 0 ? values.Max() : 1);
        if (stacked)
        {
            // Stacked charts widen the range to the largest per-category positive and negative
            // sums, e.g. series [2,-1] and [3,-4] give +5 at index 0 and -5 at index 1, so -5..5.
            for (int index = 0; index < count; index += 1)
            {
                var stack = source.Series.Select(series => index < series.Values.Count ? series.Values[index] ?? 0 : 0).ToList();
                maximum = Math.Max(maximum, stack.Where(value => value > 0).Sum());
                minimum = Math.Min(minimum, stack.Where(value => value < 0).Sum());
            }
        }

        // Percent stacks always span 0..1, or -1..1 when any stack goes negative.
        if (chart.Grouping == "percentStacked")
        {
            minimum = minimum < 0 ? -1 : 0;
            maximum = 1;
        }
        // A flat range is opened to one unit so Fraction never divides by zero.
        if (maximum - minimum < 0.000001d)
            maximum = minimum + 1;

        // Fraction maps a value to 0..1 across the range and Y flips it onto the plot, so the
        // minimum lands on plot.Bottom and the maximum on plot.Top.
        double Fraction(double value) => (value - minimum) / (maximum - minimum);
        float Y(double value) => (float)(plot.Bottom - Fraction(value) * plot.Height);

        bool horizontal = chart.BarDirection == "bar";
        // zeroX holds the vertical pixel position of value zero, the baseline that area fills
        // close down to.
        float zeroX = Y(0);
        float slotWidth = plot.Width / count;
        bool isBar = type is "barChart" or "bar";
        bool isArea = type is "areaChart" or "area";

        // Five evenly spaced tick labels at 0, 25, 50, 75 and 100 percent of the range.
        for (int tick = 0; tick <= 4; tick += 1)
        {
            double value = minimum + (maximum - minimum) * tick / 4d;
            float y = Y(value);
            // Horizontal bars carry values along the bottom edge instead of the left edge.
            float tickX = plot.Left + (float)(Fraction(value) * plot.Width);
            TextPainter.DrawString(
                canvas,
                context,
                FormatTick(value),
                font * 0.72,
                labelColor,
                isBar && horizontal
                    ? new SKRect(tickX - 19, plot.Bottom + 6, tickX + 20, plot.Bottom + 6 + 16)
                    : new SKRect(bounds.Left, y - 6, bounds.Left + 39, y - 6 + 16),
                "Helvetica Neue",
                "left");
        }

        // A stack counts as one bar per slot. Each bar gets slot/(series+1.5) of the width and the
        // group is centered, e.g. a 60-wide slot with 2 series gives bars about 17.1 wide starting
        // about 12.9 in.
        double seriesCount = stacked ? 1 : chart.Series.Count;
        double slotBarWidth = slotWidth / (seriesCount + 1.5);
        double groupOffset = (slotWidth - slotBarWidth * seriesCount) / 2;
        // Running stack tops per category, kept apart for positive and negative values so each
        // side grows outward from zero.
        double[] positivePrefix = new double[count];
        double[] negativePrefix = new double[count];

        for (int seriesIndex = 0; seriesIndex < chart.Series.Count; seriesIndex += 1)
        {
            DisplayChartSeries series = chart.Series[seriesIndex];
            SKColor color = SeriesColor(chart, seriesIndex);
            using SKPaint fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };
            using SKPaint line = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = color, StrokeMiter = 10f };
            using SKPathBuilder builder = new();
            // open tells whether the path has a current point to continue from; a missing value
            // clears it so the line breaks instead of bridging the gap.
            bool open = false;
            // first and last record the first and last plotted points, which the area fill uses to
            // close down to the baseline.
            SKPoint? first = null, last = null;

            for (int index = 0; index < series.Values.Count; index += 1)
            {
                double? valueNullable = series.Values[index];
                if (valueNullable is null || !double.IsFinite(valueNullable.Value))
                {
                    open = false;
                    continue;
                }

                double raw = valueNullable.Value;
                if (chart.Grouping == "percentStacked")
                {
                    // Percent stacks divide by the sum of absolute values across series at this
                    // category, e.g. 2 and -2 become 0.5 and -0.5; an all-zero category plots 0.
                    double total = chart.Series.Sum(other => index < other.Values.Count ? Math.Abs(other.Values[index] ?? 0) : 0);
                    raw = total > 0 ? raw / total : 0;
                }

                double start = 0;
                if (stacked)
                {
                    // The segment starts at the current top of the stack for its sign, which then
                    // grows by the value, so series order decides stacking order.
                    start = raw >= 0 ? positivePrefix[index] : negativePrefix[index];
                    if (raw >= 0)
                        positivePrefix[index] += raw;
                    else
                        negativePrefix[index] += raw;
                }

                if (isBar)
                {
                    SKRect barRect;
                    if (horizontal)
                    {
                        // Horizontal bars split the height into rows instead of slots, and
                        // category 0 sits in the bottom row.
                        float rowHeight = plot.Height / count;
                        double rowBarHeight = rowHeight / (seriesCount + 1.5);
                        float x1 = plot.Left + (float)(Fraction(start) * plot.Width);
                        float x2 = plot.Left + (float)(Fraction(start + raw) * plot.Width);
                        int row = count - 1 - index;
                        double offset = (rowHeight - rowBarHeight * seriesCount) / 2 + (stacked ? 0 : seriesIndex) * rowBarHeight;
                        barRect = new SKRect(Math.Min(x1, x2), (float)(plot.Top + rowHeight * row + offset), Math.Max(x1, x2), (float)(plot.Top + rowHeight * row + offset + rowBarHeight));
                    }
                    else
                    {
                        float x = (float)(plot.Left + slotWidth * index + groupOffset + (stacked ? 0 : seriesIndex) * slotBarWidth);
                        float y1 = Y(start + raw);
                        float y2 = Y(start);
                        // Min and Max keep the rectangle's top above its bottom for negative bars,
                        // whose value end lies below the baseline.
                        barRect = new SKRect(x, Math.Min(y1, y2), x + (float)slotBarWidth, Math.Max(y1, y2));
                    }
                    canvas.DrawRect(barRect, fill);
                }
                else
                {
                    // Line and scatter points sit at the center of their slot.
                    float x = (float)(plot.Left + slotWidth * (index + 0.5));
                    var point = new SKPoint(x, Y(start + raw));
                    first ??= point;
                    last = point;
                    if (open)
                        builder.LineTo(point.X, point.Y);
                    else
                    {
                        builder.MoveTo(point.X, point.Y);
                        open = true;
                    }
                    // Markers are 5-unit dots drawn at once, so the series line stroked after the
                    // loop lies over them.
                    if (!isArea)
                        canvas.DrawOval(new SKRect(point.X - 2.5f, point.Y - 2.5f, point.X + 2.5f, point.Y + 2.5f), fill);
                }
            }

            // Bars were drawn one by one, so there is no path to finish.
            if (isBar)
                continue;
            // The area path runs along the points, drops to the zero line under the last point,
            // returns under the first point and closes.
            if (isArea && first is { } start2 && last is { } end2)
            {
                builder.LineTo(end2.X, zeroX);
                builder.LineTo(start2.X, zeroX);
                builder.Close();
                using SKPath area = builder.Detach();
                using SKPaint fillPaint = new() { IsAntialias = true, Style = SKPaintStyle.Fill, Color = ColorMath.Scale(color, 0.45) };
                // The area fill keeps the series RGB at 45 percent of its alpha, and no outline is
                // stroked.
                canvas.DrawPath(area, fillPaint);
            }
            else
            {
                using SKPath lineOnly = builder.Detach();
                canvas.DrawPath(lineOnly, line);
            }
        }

        // At most 24 category labels are drawn, each clipped to its slot minus 3 units. Horizontal
        // bars put them in the left margin beside their rows.
        float categoryRow = plot.Height / count;
        for (int index = 0; index < Math.Min(24, chart.Categories.Count); index += 1)
            TextPainter.DrawString(
                canvas,
                context,
                chart.Categories[index],
                font * 0.72,
                labelColor,
                isBar && horizontal
                    ? new SKRect(bounds.Left, plot.Top + categoryRow * (count - 1 - index + 0.5f) - 9, bounds.Left + 39, plot.Top + categoryRow * (count - 1 - index + 0.5f) + 9)
                    : new SKRect(plot.Left + index * slotWidth, plot.Bottom + 6, plot.Left + index * slotWidth + Math.Max(1, slotWidth - 3), plot.Bottom + 6 + 18),
                "Helvetica Neue",
                "left");

        if (chart.ShowsLegend)
        {
            // The legend is just the series names joined by four spaces on one line, without color
            // swatches.
            string legend = string.Join("    ", chart.Series.Select(series => series.Name));
            TextPainter.DrawString(
                canvas,
                context,
                legend,
                font * 0.72,
                labelColor,
                new SKRect(plot.Left, bounds.Bottom - 19, plot.Left + plot.Width, bounds.Bottom - 19 + 17),
                "Helvetica Neue",
                "left");
        }
    }

    /// <summary>
    /// A series' own color wins; otherwise the palette entry for the series index, fully opaque.
    /// </summary>
    private static SKColor SeriesColor(DisplayChart chart, int index) =>
        chart.Series[index].Color is { } color ? ColorMath.ToSkia(color) : ColorMath.ToSkia(Palette[index % Palette.Length], 1);

    /// <summary>
    /// Ticks use three significant digits in invariant culture with a lowercase exponent, e.g.
    /// 12345 becomes 1.23e+04 and 0.5 stays 0.5.
    /// </summary>
    private static string FormatTick(double value) => value.ToString("G3", CultureInfo.InvariantCulture).Replace("E", "e", StringComparison.Ordinal);
}
