/*
 * Mutable records carry slide text formatting as plain data: one holds a paragraph's span,
 * alignment, spacing and list marks, the other a text body's insets, columns, wrapping, autofit
 * and direction. They hold only defaults and no logic.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record TextParagraphModel
{
    public int Start { get; set; }
    public int Length { get; set; }
    public string Text { get; set; } = "";
    public string Alignment { get; set; } = "left";
    public int Level { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double Indent { get; set; }
    public double SpaceBefore { get; set; }
    public double SpaceAfter { get; set; }
    /// <summary>
    /// Nullable, so an unset spacing stays distinct from an explicit zero.
    /// </summary>
    public double? LineSpacing { get; set; }
    public bool LineSpacingIsMultiple { get; set; }
    public string? Bullet { get; set; }
    public string? BulletFont { get; set; }
    public string? Numbering { get; set; }
    /// <summary>
    /// Defaults to 1 rather than the int default 0.
    /// </summary>
    public int NumberStart { get; set; } = 1;
    public bool RightToLeft { get; set; }
}

public sealed record TextLayoutModel
{
    public double LeftInset { get; set; }
    public double TopInset { get; set; }
    public double RightInset { get; set; }
    public double BottomInset { get; set; }
    public int Columns { get; set; } = 1;
    public double ColumnSpacing { get; set; }
    public bool Wrap { get; set; } = true;
    public string Autofit { get; set; } = "none";
    /// <summary>
    /// Defaults to 1, meaning text is left unscaled unless set.
    /// </summary>
    public double FontScale { get; set; } = 1;
    public double LineSpacingReduction { get; set; }
    public string Vertical { get; set; } = "horz";
}
