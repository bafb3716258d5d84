/*
 * Declares four mutable records that describe a table's cell range, text style, cell formatting
 * and overall style options. Nullable members stay null when no value is given. Records compare by
 * member values.
 */
using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record TableRangeValue
{
    public int StartRow { get; set; }
    public int StartColumn { get; set; }
    public int EndRow { get; set; }
    public int EndColumn { get; set; }
}

public sealed record TableTextStyleValue
{
    public string? FontFamily { get; set; }
    public double? FontSize { get; set; }
    public bool? Bold { get; set; }
    public bool? Italic { get; set; }
    public bool? Underline { get; set; }
    public ColorValue? Color { get; set; }
}

public sealed record TableCellFormatValue
{
    public string? Alignment { get; set; }
    public string? VerticalAlignment { get; set; }
    public InsetsValue? Padding { get; set; }
    public ColorValue? Fill { get; set; }
    public string? BorderPreset { get; set; }
    /// <summary>
    /// Record equality compares this list by reference, so two formats with equal edge contents in
    /// separate lists are not equal.
    /// </summary>
    public List<string>? Edges { get; set; }
    public double? BorderWidth { get; set; }
    public ColorValue? BorderColor { get; set; }
    public string? BorderDash { get; set; }
    public bool? Header { get; set; }
    public TableTextStyleValue? TextStyle { get; set; }
    /// <summary>
    /// Defaults to true, unlike the nullable members, which default to null.
    /// </summary>
    public bool Manual { get; set; } = true;
}

public sealed record TableStyleValue
{
    public string? Preset { get; set; }
    public bool? HeaderRow { get; set; }
    public bool? FirstColumn { get; set; }
    public bool? BandedRows { get; set; }
    public bool? BandedColumns { get; set; }
    public bool? TotalRow { get; set; }
}
