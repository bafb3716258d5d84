namespace RALVALIA.Presentation.Status;

/// <summary>
/// An axis-aligned rectangle in unit space, with its origin at the
/// top left.
/// </summary>
public readonly record struct UnitRect(
    double X,
    double Y,
    double Width,
    double Height)
{
    public double Right  => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>
/// Which glyph pieces exist and where each one sits.
/// </summary>
public sealed record TrayGlyphLayout(
    UnitRect Mark,
    UnitRect? Shape,
    UnitRect? Eye);

/// <summary>
/// The menu bar status light's geometry — every rectangle inside the
/// glyph is placed here, in unit space.
/// </summary>
public static class TrayGlyph
{
    /// <summary>Height of the menu bar glyph.</summary>
    public const double MacHeight   = 18;
    /// <summary>
    /// MacWidth adds these widths in points: an idle mark alone is 16, a shape adds 8 + 4 for 28,
    /// and hiding adds a full 18 for 46.
    /// </summary>
    public const double MacMarkSide = 16;
    public const double MacShapeBox = 8;
    public const double MacEyeSide  = 14;
    public const double MacGap      = 4;

    /// <summary>Line width of the unfilled rings.</summary>
    public const double MacRingLine = 1.5;

    /// <summary>
    /// Only the bare mark uses this margin; it fills nearly the whole unit box, 0.94 on each side.
    /// </summary>
    private const double BareMargin = 0.03;

    private const double MarkInset = 0.02;
    private const double MarkWidth = 0.54;

    /// <summary>
    /// The mark spans 0.02 to 0.56 and the column spans 0.6 to 0.98, leaving a 0.04 gap between
    /// them.
    /// </summary>
    private const double ColumnLeft  = 0.6;
    private const double ColumnWidth = 0.38;

    private const double ShapeHeight = 0.38;
    private const double EyeHeight   = 0.30;

    public static double MacWidth(StatusLightShape shape, bool hiddenFromSharing)
    {
        double w = MacMarkSide;
        if (shape != StatusLightShape.Mark)
            w += MacShapeBox + MacGap;
        if (hiddenFromSharing)
            w += MacHeight;
        return w;
    }

    public static TrayGlyphLayout Layout(StatusLightShape shape, bool eye)
    {
        bool showShape = shape != StatusLightShape.Mark;

        if (!showShape && !eye)
            return new(new(BareMargin, BareMargin, 1 - 2 * BareMargin,
                           1 - 2 * BareMargin), null, null);

        UnitRect mark = new(MarkInset, MarkInset, MarkWidth, 1 - 2 * MarkInset);

        // Shape and eye stacked: the shape runs 0.10 to 0.48 and the eye 0.56 to 0.86, so they
        // never overlap.
        if (showShape && eye)
            return new(mark, new(ColumnLeft, 0.10,
                                 ColumnWidth, ShapeHeight),
                             new(ColumnLeft, 0.56,
                                 ColumnWidth, EyeHeight));

        // A lone eye is centred vertically: 0.35 + 0.30 / 2 = 0.5.
        if (!showShape)
            return new(mark, null, new(ColumnLeft, 0.35,
                                       ColumnWidth, EyeHeight));

        // A lone shape is centred too: 0.31 + 0.38 / 2 = 0.5.
        return new(mark, new(ColumnLeft, 0.31,
                             ColumnWidth, ShapeHeight), null);
    }

    /// <summary>
    /// The index of the icon frame that draws this.
    /// </summary>
    public static int Index(StatusLightShape shape, bool eye) =>
        (int)shape * 2 + (eye ? 1 : 0);
}
