/*
 * Immutable records for animating an element: its visual state defaults to opacity 1, scale 1, no
 * offset and reveal 1, and its frame pairs a rectangle with a rotation and a mask reach.
 */
namespace RALVALIA.Core.Slides.Contracts;

public sealed record AnimationElementState(
    double Opacity = 1,
    double Scale = 1,
    double OffsetX = 0,
    double OffsetY = 0,
    double Reveal = 1);

public sealed record AnimationElementFrame(double X, double Y, double Width, double Height, double Rotation, double MaskReach = 0)
{
    /// <summary>
    /// Chains to the primary constructor with zero geometry, then copies the rectangle's four
    /// values; a null rectangle throws first.
    /// </summary>
    public AnimationElementFrame(RectValue frame, double rotation, double maskReach = 0)
        : this(0, 0, 0, 0, rotation, maskReach)
    {
        ArgumentNullException.ThrowIfNull(frame);
        X = frame.X; Y = frame.Y; Width = frame.Width; Height = frame.Height;
    }

    /// <summary>
    /// Each read builds a new RectValue from the stored values.
    /// </summary>
    public RectValue Frame => new() { X = X, Y = Y, Width = Width, Height = Height };
}
