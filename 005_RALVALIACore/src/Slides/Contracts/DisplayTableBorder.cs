namespace RALVALIA.Core.Slides.Contracts;

/// <summary>Per-edge border specification for a single cell in a <see cref="DisplayTable"/>.</summary>
public sealed record DisplayTableBorder
{
    /// <summary>
    /// Which edge of the cell this spec applies to.
    /// One of: "left", "right", "top", "bottom",
    /// "insideHorizontal" (between rows within this cell's column span),
    /// "insideVertical" (between columns within this cell's row span).
    /// </summary>
    public string Edge { get; set; } = "";
    /// <summary>Border line color.</summary>
    public ColorValue Color { get; set; } = new() { Hex = "999999" };
    /// <summary>Border line width in points (typical: 0.25–3.0).</summary>
    public double Width { get; set; } = 0.5;
    /// <summary>Dash style: "solid" | "dash" | "dot" | "lgDash" (default "solid").</summary>
    public string Dash { get; set; } = "solid";
    /// <summary>
    /// Optional explicit start coordinate in slide points.
    /// When both Start and End are non-null, the border is drawn as an
    /// absolute line segment instead of an edge-anchored gridline. Edge becomes advisory.
    /// </summary>
    public int? Start { get; set; }
    /// <summary>Optional explicit end coordinate in slide points. See <see cref="Start"/>.</summary>
    public int? End { get; set; }
}
