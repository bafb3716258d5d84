/*
 * Turns drag, grip, pinch and key gestures into new bubble values. Positions are fractions of
 * stage width and height, and the diameter is a fraction of stage height.
 * CameraBubbleGeometry.Moved and Resized build each result from the start value.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides.Record;

/// <summary>Gesture arithmetic in stage fractions; the bubble belongs to the audience stage.</summary>
public static class CameraBubbleInteraction
{
    public const double AdjustmentStep = .03;

    public static CameraBubbleValue Drag(
        CameraBubbleValue start, double deltaX, double deltaY,
        double stageWidth, double stageHeight)
    {
        ArgumentNullException.ThrowIfNull(start);
        return CameraBubbleGeometry.Moved(
            start,
            start.CenterX + deltaX / stageWidth,
            start.CenterY + deltaY / stageHeight);
    }

    public static CameraBubbleValue ResizeFromGrip(
        CameraBubbleValue start, double deltaX, double deltaY, double stageHeight)
    {
        ArgumentNullException.ThrowIfNull(start);
        // This projects the pointer movement onto the up-left diagonal, so negative deltas grow
        // the bubble. With deltaX = deltaY = -10, outward is about 14.14. The diameter changes by
        // twice that, divided by stage height.
        double outward = -(deltaX + deltaY) / Math.Sqrt(2);
        return CameraBubbleGeometry.Resized(start, start.Diameter + 2 * outward / stageHeight);
    }

    public static CameraBubbleValue Magnify(CameraBubbleValue start, double magnification)
    {
        ArgumentNullException.ThrowIfNull(start);
        return CameraBubbleGeometry.Resized(start, start.Diameter * magnification);
    }

    public static CameraBubbleValue Adjust(CameraBubbleValue start, bool increase)
    {
        ArgumentNullException.ThrowIfNull(start);
        // Each key press changes the diameter by a fixed 0.03 of stage height.
        return CameraBubbleGeometry.Resized(start, start.Diameter + (increase ? AdjustmentStep : -AdjustmentStep));
    }
}
