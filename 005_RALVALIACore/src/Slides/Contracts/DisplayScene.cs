/*
 * Declares mutable scene records for paths, text and paragraphs, where a DisplayText holds
 * DisplayParagraph items that each hold DisplayRun items; property initializers supply the
 * defaults.
 */
namespace RALVALIA.Core.Slides.Contracts;

/// <summary>
/// Path primitive carrying fill and stroke styling.
/// </summary>
public sealed record DisplayPath
{
    public string D { get; set; } = "";
    /// <summary>
    /// Both flags start true whether or not Fill or Stroke is assigned.
    /// </summary>
    public bool Filled { get; set; } = true;
    public bool Stroked { get; set; } = true;
    public DisplayFill Fill { get; set; }
    public DisplayStroke Stroke { get; set; }
}

/// <summary>
/// Text primitive carrying paragraphs and layout parameters.
/// </summary>
public sealed record DisplayText
{
    /// <summary>
    /// Record equality compares this list by reference, so two texts with the same paragraphs in
    /// separate lists are unequal.
    /// </summary>
    public List<DisplayParagraph> Paragraphs { get; set; } = [];
    public string VerticalAlignment { get; set; } = "top";
    public InsetsValue Insets { get; set; } = new();
    public bool Wrap { get; set; } = true;
    public string Autofit { get; set; } = "none";
    public double FontScale { get; set; } = 1.0;
    public double LineSpacingReduction { get; set; }
    public int Columns { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public string Vertical { get; set; } = "horz";
}

/// <summary>
/// A paragraph within a DisplayText, carrying alignment and spacing.
/// </summary>
public sealed record DisplayParagraph
{
    public List<DisplayRun> Runs { get; set; } = [];
    public string Alignment { get; set; } = "left";
    public int Level { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double Indent { get; set; }
    public double SpaceBefore { get; set; }
    public double SpaceAfter { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays null rather than 0.
    /// </summary>
    public double? LineSpacing { get; set; }
    public bool LineSpacingIsMultiple { get; set; }
    /// <summary>
    /// Bullet, BulletFont and Numbering have no initializer, so they are null until assigned.
    /// </summary>
    public string Bullet { get; set; }
    public string BulletFont { get; set; }
    public string Numbering { get; set; }
    public int NumberStart { get; set; } = 1;
    public bool RightToLeft { get; set; }
}
