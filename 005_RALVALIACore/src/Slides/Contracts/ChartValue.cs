namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Chart data: Values of each series line up with Categories by index, so a series should hold one
/// entry per category.
/// </summary>
public sealed record DisplayChart
{
    /// <summary>
    /// Default is "bar"; the pie and doughnut kinds switch Color to per-value use.
    /// </summary>
    public string Kind { get; set; } = "bar";
    public string SourceType { get; set; } = "";
    public string Title { get; set; } = "";
    public bool ShowsLegend { get; set; } = true;
    // OOXML/pptxgenjs barDirection: "col" = vertical columns, "bar" = horizontal bars
    public string? BarDirection { get; set; }
    // barGrouping: "clustered" (default) or "stacked"
    public string? Grouping { get; set; }
    // Optional label/axis text color applied to chart dPt labels and axes
    public ColorValue? LabelColor { get; set; }
    public List<string> Categories { get; set; } = [];
    public List<DisplayChartSeries> Series { get; set; } = [];
}

public sealed record DisplayChartSeries
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A null entry is a missing data point for that category, kept distinct from zero.
    /// </summary>
    public List<double?> Values { get; set; } = [];
    /// <summary>
    /// When <see cref="DisplayChart.Kind"/> is "pie" or "doughnut", each value gets its
    /// own cycled color. Leave null to use the default theme accent colors.
    /// For other chart kinds this single series color is applied to the whole series.
    /// </summary>
    public ColorValue? Color { get; set; }
}
