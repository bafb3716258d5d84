using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>
/// Ink saved onto slides while annotating, by slide id: each save is one path element, named
/// "{slide id}#ink{n}", that <see cref="FakeDisplay.Slide"/> draws after the slide's points. It
/// stands beside the deck, not in it, so the deck's undo, copies and saved file leave it out.
/// </summary>
internal static class FakeSavedInk
{
    private static readonly Dictionary<string, List<DisplayElement>> Saved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Copies of the slide's saved ink elements, oldest first.</summary>
    public static List<DisplayElement> Of(string slideId)
    {
        lock (Saved) return Saved.TryGetValue(slideId, out var ink) ? ink.Select(element => element with { }).ToList() : [];
    }

    /// <summary>Saves the marks as one element framed on their bounds, a stroke per mark; returns its id.</summary>
    public static string Add(string slideId, IReadOnlyList<AnnotationMark> marks)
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
        var element = new DisplayElement
        {
            Kind = "path",
            Name = "Ink",
            Editable = false,
            Frame = new RectValue
            {
                X = left,
                Y = top,
                Width = Math.Max(1, strokes.Max(stroke => stroke.Points.Max(point => point.X)) - left),
                Height = Math.Max(1, strokes.Max(stroke => stroke.Points.Max(point => point.Y)) - top),
            },
            // Each stroke in the element's own coordinates, as the look's accent is drawn.
            Paths = strokes.Select(stroke => new DisplayPath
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
        lock (Saved)
        {
            if (!Saved.TryGetValue(slideId, out var ink)) Saved[slideId] = ink = [];
            element.Id = element.SourceId = FakeText.Invariant($"{slideId}#ink{ink.Count}");
            ink.Add(element);
            return element.Id;
        }
    }
}
