using RALVALIA.Core.Slides.Contracts;
namespace RALVALIA.Presentation.Slides;
/// <summary>0-based editable table cell address.</summary>
/// <param name="Row">Row within the containing table.</param>
/// <param name="Column">Column within the containing table.</param>
public readonly record struct SlidesTableAddress(int Row, int Column);
/// <summary>Rectangular selection by anchor and focus.</summary>
public readonly record struct SlidesTableRange(SlidesTableAddress Anchor, SlidesTableAddress Focus)
{
    /// <summary>Inclusive smallest row.</summary>
    public int FirstRow => Math.Min(Anchor.Row, Focus.Row);
    /// <summary>Inclusive largest row.</summary>
    public int LastRow => Math.Max(Anchor.Row, Focus.Row);
    /// <summary>Inclusive smallest column.</summary>
    public int FirstColumn => Math.Min(Anchor.Column, Focus.Column);
    /// <summary>Inclusive largest column.</summary>
    public int LastColumn => Math.Max(Anchor.Column, Focus.Column);
    /// <summary>Number of addressed grid cells in the rectangle.</summary>
    public int CellCount => checked((LastRow - FirstRow + 1) * (LastColumn - FirstColumn + 1));
    /// <summary>Returns the same anchor with a new focus.</summary>
    public SlidesTableRange WithFocus(SlidesTableAddress focus) => new(Anchor, focus);
    /// <summary>True when a grid cell address is within the normalized rectangle.</summary>
    public bool Contains(int row, int column) => row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
}
/// <summary>Projected geometry for one stable table cell.</summary>
/// <param name="Address">Stable cell address.</param>
/// <param name="Frame">Table-local unrotated rectangle in display points.</param>
/// <param name="Cell">Display cell.</param>
public sealed record SlidesTableCellGeometry(SlidesTableAddress Address, RectValue Frame, DisplayTableCell Cell);
