using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// Ink saved onto a slide while annotating: one placed "ink" element that
/// <see cref="FakeDisplay.Slide"/> draws as a path over the slide's points.
/// </summary>
internal static class FakeSavedInk
{
    /// <summary>The marks as one element framed on their bounds, a stroke per mark.</summary>
    public static FakeElement ElementOf(IReadOnlyList<AnnotationMark> marks)
    {
        // A sticky note or stamp has no path of its own, so its outline stands for it.
        var strokes = marks.Select(mark => (mark, Points: mark.Paths.SelectMany(path => path.Points).ToList() is { Count: > 0 } points ? points :
        [
            new AnnotationPoint(mark.Bounds.X, mark.Bounds.Y), new AnnotationPoint(mark.Bounds.X + mark.Bounds.Width, mark.Bounds.Y),
            new AnnotationPoint(mark.Bounds.X + mark.Bounds.Width, mark.Bounds.Y + mark.Bounds.Height),
            new AnnotationPoint(mark.Bounds.X, mark.Bounds.Y + mark.Bounds.Height), new AnnotationPoint(mark.Bounds.X, mark.Bounds.Y),
        ])).ToList();
        var left = strokes.Min(stroke => stroke.Points.Min(point => point.X));
        var top = strokes.Min(stroke => stroke.Points.Min(point => point.Y));
        return new FakeElement
        {
            Kind = "ink",
            Frame = new RectValue
            {
                X = left,
                Y = top,
                Width = Math.Max(1, strokes.Max(stroke => stroke.Points.Max(point => point.X)) - left),
                Height = Math.Max(1, strokes.Max(stroke => stroke.Points.Max(point => point.Y)) - top),
            },
            // Each stroke in the element's own coordinates, as the look's accent is drawn.
            Ink = strokes.Select(stroke => new DisplayPath
            {
                // A dot is a line to itself, so it still draws.
                D = "M " + string.Join(" L ", (stroke.Points.Count > 1 ? stroke.Points : [stroke.Points[0], stroke.Points[0]]).Select(point =>
                    FakeText.Invariant($"{point.X - left} {point.Y - top}"))),
                Filled = false,
                Stroke = new DisplayStroke
                {
                    Color = new ColorValue
                    {
                        Hex = $"{stroke.mark.Color.R:X2}{stroke.mark.Color.G:X2}{stroke.mark.Color.B:X2}",
                        Opacity = stroke.mark.Color.A / 255d * stroke.mark.Opacity,
                    },
                    Width = stroke.mark.Width,
                    Cap = "round",
                    Join = "round",
                },
            }).ToList(),
        };
    }
}
