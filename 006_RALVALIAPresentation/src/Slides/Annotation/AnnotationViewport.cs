/*
 * Converts view positions to deck coordinates when the deck is drawn letterboxed at uniform scale,
 * and predicts where the stroke tip will be one frame ahead. TryMap rejects non-finite or
 * non-positive sizes and any point that lands in the letterbox bars. Predict extrapolates from the
 * last two points, limits the step length, and returns null when the input is too sparse or too
 * old.
 */
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;

public readonly record struct AnnotationViewport(
    double DeckWidth,
    double DeckHeight,
    double ViewWidth,
    double ViewHeight)
{
    public bool TryMap(
        double x,
        double y,
        out AnnotationPoint point)
    {
        point = default;
        if (!double.IsFinite(x)
            || !double.IsFinite(y)
            || !double.IsFinite(DeckWidth)
            || !double.IsFinite(DeckHeight)
            || !double.IsFinite(ViewWidth)
            || !double.IsFinite(ViewHeight)
            || DeckWidth <= 0
            || DeckHeight <= 0
            || ViewWidth <= 0
            || ViewHeight <= 0)
        {
            return false;
        }
        // Example: deck 1920×1080 in a 1000×1000 view gives scale ≈0.5208, content 1000×562.5,
        // left 0 and top 218.75. View y = 218.75 maps to deck y = 0.
        var scale = Math.Min(
            ViewWidth / DeckWidth,
            ViewHeight / DeckHeight);
        var contentWidth = DeckWidth * scale;
        var contentHeight = DeckHeight * scale;
        var left = (ViewWidth - contentWidth) / 2;
        var top = (ViewHeight - contentHeight) / 2;
        var deckX = (x - left) / scale;
        var deckY = (y - top) / scale;
        if (deckX < 0
            || deckY < 0
            || deckX > DeckWidth
            || deckY > DeckHeight)
        {
            return false;
        }
        // The mapped point has a fixed pressure of 1 and a time of 0.
        point = new AnnotationPoint(
            deckX,
            deckY,
            Pressure: 1,
            Time: 0);
        return true;
    }
}

public static class AnnotationTipPrediction
{
    public static AnnotationPoint? Predict(
        IReadOnlyList<AnnotationPoint> points,
        double now,
        double refreshHz)
    {
        if (
            points.Count < 2
            || !double.IsFinite(now)
            || !double.IsFinite(refreshHz)
            || refreshHz <= 0
        )
        {
            return null;
        }
        var previous = points[points.Count - 2];
        var latest = points[points.Count - 1];
        var sourceInterval = latest.Time - previous.Time;
        var sourceAge = now - latest.Time;
        // No prediction if time doesn't increase between the last two points, or if the latest
        // point is in the future or more than .04 older than now.
        if (
            sourceInterval <= 0
            || sourceAge is < 0 or > .04
        )
        {
            return null;
        }
        // One frame, capped at .016: 60 Hz gives 1/60 ≈ .0167, which becomes .016; 120 Hz gives ≈
        // .0083.
        var interval = Math.Min(1 / refreshHz, .016);
        // Example: previous (0,0) at t=0, latest (10,0) at t=.008, 60 Hz. x = 10 × .016 / .008 =
        // 20, which is clamped to 12, giving a tip at (22,0).
        var x = (latest.X - previous.X) * interval
            / sourceInterval;
        var y = (latest.Y - previous.Y) * interval
            / sourceInterval;
        var speed = Math.Sqrt(x * x + y * y);
        if (speed > 12)
        {
            x *= 12 / speed;
            y *= 12 / speed;
        }
        // Keeps the latest pressure and is stamped one frame after now.
        return new AnnotationPoint(
            latest.X + x,
            latest.Y + y,
            latest.Pressure,
            now + interval);
    }
}
