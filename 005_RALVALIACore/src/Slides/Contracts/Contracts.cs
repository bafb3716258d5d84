/*
 * Mutable records describe displayable content: a styled text run, a placed image with crop,
 * opacity and effects, and a table whose cells sit on a row and column grid with their own fill,
 * borders, insets and text. Non-nullable lists and nested values start as fresh instances, so a
 * new object can be filled in without null checks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts;

public sealed record DisplayRun
{
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Helvetica Neue";
    public double FontSize { get; set; } = 28;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    /// <summary>
    /// The initializer runs for each new run, so every run gets its own ColorValue object.
    /// </summary>
    public ColorValue Color { get; set; } = new() { Hex = "202124" };
    public string? Hyperlink { get; set; }
    public double? FontWeight { get; set; }
    public double? LetterSpacing { get; set; }
    public string? Capitalization { get; set; }
    public double? BaselineShift { get; set; }
}

public sealed record DisplayImage
{
    public string AssetId { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string? Fit { get; set; }
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }
    /// <summary>
    /// Opacity starts fully opaque, while the crop amounts start at zero.
    /// </summary>
    public double Opacity { get; set; } = 1;
    public List<string> Effects { get; set; } = [];
    public string? PosterOf { get; set; }
    public double PixelWidth { get; set; }
    public double PixelHeight { get; set; }
}

public sealed record DisplayTable
{
    public List<double> ColumnWidths { get; set; } = [];
    public List<double> RowHeights { get; set; } = [];
    public List<DisplayTableCell> Cells { get; set; } = [];
    public ColorValue BorderColor { get; set; } = new() { Hex = "BFBFBF" };
    public double BorderWidth { get; set; } = 1;
}

public sealed record DisplayTableCell
{
    public int Row { get; set; }
    public int Column { get; set; }
    /// <summary>
    /// Spans of 1 make a cell cover only its own Row and Column position.
    /// </summary>
    public int RowSpan { get; set; } = 1;
    public int ColumnSpan { get; set; } = 1;
    public DisplayFill? Fill { get; set; }
    /// <summary>
    /// Fill and Borders start null, unlike the table-wide border defaults.
    /// </summary>
    public List<DisplayTableBorder>? Borders { get; set; }
    public bool IsHeader { get; set; }
    public double? DecimalTabPosition { get; set; }
    public InsetsValue Insets { get; set; } = new();
    public DisplayText Text { get; set; } = new();
}
