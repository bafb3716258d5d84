/*
 * Rectangle and size values with edge, center, overlap and inset helpers, all computed from
 * origin, width and height.
 */
namespace RALVALIA.Core.Done;

/// <summary>A rectangle with its edges and center.</summary>
public readonly record struct DoneRect(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MaxX => X + Width;
    public double MinY => Y;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    /// <summary>
    /// Strict overlap. Touching edges do not count: (0,0,10,10) and (10,0,5,5) give 10 &gt; 10,
    /// which is false.
    /// </summary>
    public bool Intersects(DoneRect other) =>
        MaxX > other.MinX && other.MaxX > MinX && MaxY > other.MinY && other.MaxY > MinY;

    /// <summary>
    /// Moves each edge inward by dx or dy. Negative values grow the rectangle.
    /// </summary>
    public DoneRect Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);
}

/// <summary>A width and a height.</summary>
public readonly record struct DoneSize(double Width, double Height);
