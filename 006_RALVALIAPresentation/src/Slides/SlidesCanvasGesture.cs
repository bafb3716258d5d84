/*
 * Computes preview geometry for moving and resizing selected slide elements, and defines holders
 * for gesture, text, chart, equation and format edits. MoveFrames and ResizeFrames take the union
 * of the selected frames through Bounds, change it by axis lock or Resized, and let Snap pull it
 * toward slide and neighbour lines through BestSnap. They then map the result back onto every
 * frame by id into a SlidesCanvasPreview. The holder classes copy what they receive, through
 * record `with { }` copies or JSON round trips, and hand out fresh copies from their public
 * members.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

public static class SlidesCanvasGeometry
{
    public const double HandleSize = 18;

    /// <summary>
    /// Given in screen units: MoveFrames and ResizeFrames divide it by the zoom scale, so at scale
    /// 2 a snap reaches 3 slide units, and the scale is floored at 0.01.
    /// </summary>
    private const double SnapTolerance = 6;

    /// <summary>
    /// Returns the axis-aligned box of a frame rotated about its centre; for example frame
    /// (0,0,100,50) at 90 degrees gives width 50, height 100 and position (25,-25).
    /// </summary>
    public static RectValue VisualBounds(RectValue frame, double rotation)
    {
        var radians = rotation * Math.PI / 180;
        // The rotated extent uses sides of at least 1, while the centre below still uses the
        // frame's own width and height.
        var width = Math.Max(1, frame.Width);
        var height = Math.Max(1, frame.Height);
        var visualWidth = Math.Abs(width * Math.Cos(radians)) + Math.Abs(height * Math.Sin(radians));
        var visualHeight = Math.Abs(width * Math.Sin(radians)) + Math.Abs(height * Math.Cos(radians));
        return new RectValue
        {
            X = frame.X + frame.Width / 2 - visualWidth / 2,
            Y = frame.Y + frame.Height / 2 - visualHeight / 2,
            Width = visualWidth,
            Height = visualHeight
        };
    }

    /// <summary>
    /// Union of the rectangles, or null for an empty list; with one frame that frame is returned
    /// unchanged. For example (0,0,10,10) and (5,5,10,10) give (0,0,15,15).
    /// </summary>
    public static RectValue? Bounds(IReadOnlyList<RectValue> frames)
    {
        if (frames.Count == 0) return null;
        var rect = frames[0];
        for (var index = 1; index < frames.Count; index++)
        {
            var other = frames[index];
            var x = Math.Min(rect.X, other.X);
            var y = Math.Min(rect.Y, other.Y);
            rect = new RectValue
            {
                X = x,
                Y = y,
                Width = Math.Max(rect.X + rect.Width, other.X + other.Width) - x,
                Height = Math.Max(rect.Y + rect.Height, other.Y + other.Height) - y
            };
        }
        return rect;
    }

    /// <summary>
    /// Maps handle numbers clockwise from top left to fractions of the box; values outside 0 to 7
    /// are clamped, so -1 acts as top left and 9 as left.
    /// </summary>
    public static (double X, double Y) Handle(int index) => Math.Clamp(index, 0, 7) switch
    {
        0 => (0, 0),
        1 => (0.5, 0),
        2 => (1, 0),
        3 => (1, 0.5),
        4 => (1, 1),
        5 => (0.5, 1),
        6 => (0, 1),
        _ => (0, 0.5)
    };

    /// <summary>
    /// Corner handles are always shown; edge-midpoint handles appear only when the box is at least
    /// 36 units in both width and height.
    /// </summary>
    public static bool HandleIsShown(int index, double width, double height)
    {
        var anchor = Handle(index);
        return !(anchor.X == 0.5 || anchor.Y == 0.5)
            || (width >= HandleSize * 2 && height >= HandleSize * 2);
    }

    public static string HandleName(int index) => Math.Clamp(index, 0, 7) switch
    {
        0 => "top left",
        1 => "top",
        2 => "top right",
        3 => "right",
        4 => "bottom right",
        5 => "bottom",
        6 => "bottom left",
        _ => "left"
    };

    /// <summary>
    /// The dragged sides move by the delta and the opposite sides stay put, with each side kept at
    /// 8 or more. For example handle 0 on (10,10,100,50) with delta (20,5) gives (30,15,80,45).
    /// </summary>
    public static RectValue Resized(RectValue rect, int handle, (double X, double Y) delta, bool proportional)
    {
        var anchor = Handle(handle);
        var width = rect.Width;
        var height = rect.Height;
        var x = rect.X;
        var y = rect.Y;
        if (anchor.X == 0d) { width = Math.Max(8, rect.Width - delta.X); x = rect.X + rect.Width - width; }
        if (anchor.X == 1d) width = Math.Max(8, rect.Width + delta.X);
        if (anchor.Y == 0d) { height = Math.Max(8, rect.Height - delta.Y); y = rect.Y + rect.Height - height; }
        if (anchor.Y == 1d) height = Math.Max(8, rect.Height + delta.Y);
        // Proportional mode uses one scale for both sides: top and bottom handles follow height,
        // left and right follow width, and corners follow whichever side changed more. The scale
        // is raised so neither side drops below 8.
        if (proportional && rect.Width > 0 && rect.Height > 0)
        {
            var widthScale = width / rect.Width;
            var heightScale = height / rect.Height;
            var scale = Math.Max(
                anchor.X == 0.5 ? heightScale : anchor.Y == 0.5 ? widthScale : Math.Abs(widthScale - 1) >= Math.Abs(heightScale - 1) ? widthScale : heightScale,
                Math.Max(8 / rect.Width, 8 / rect.Height));
            width = rect.Width * scale;
            height = rect.Height * scale;
            // Places the box so the side opposite the handle stays fixed, and midpoint handles
            // stay centred on the other axis; handle 4 on (0,0,100,50) with delta (50,5) scales by
            // 1.5 to (0,0,150,75).
            x = rect.X + (rect.Width - width) * (1 - anchor.X);
            y = rect.Y + (rect.Height - height) * (1 - anchor.Y);
        }
        return rect with { X = x, Y = y, Width = width, Height = height };
    }

    /// <summary>
    /// Each axis is snapped on its own: the moved box's start, centre and end are compared with the
    /// slide's edges and centre and with those of every other rectangle. The nearest match within
    /// tolerance is added to the delta. A guide with Vertical true marks an x snap.
    /// </summary>
    public static ((double X, double Y) Delta, IReadOnlyList<SlidesSnapGuide> Guides) Snap(
        RectValue bounds,
        (double X, double Y) delta,
        IReadOnlyList<RectValue> others,
        double width,
        double height,
        double tolerance,
        bool disabled = false)
    {
        if (disabled) return (delta, []);
        List<double> xs = [0, width / 2, width], ys = [0, height / 2, height];
        foreach (var other in others)
        {
            xs.AddRange([other.X, other.X + other.Width / 2, other.X + other.Width]);
            ys.AddRange([other.Y, other.Y + other.Height / 2, other.Y + other.Height]);
        }
        var guides = new List<SlidesSnapGuide>();
        var result = delta;
        var horizontal = BestSnap(
            [bounds.X + delta.X, bounds.X + bounds.Width / 2 + delta.X, bounds.X + bounds.Width + delta.X],
            xs,
            tolerance);
        if (horizontal is not null)
        {
            result.X += horizontal.Value.Delta;
            guides.Add(new SlidesSnapGuide(true, horizontal.Value.Position));
        }
        var vertical = BestSnap(
            [bounds.Y + delta.Y, bounds.Y + bounds.Height / 2 + delta.Y, bounds.Y + bounds.Height + delta.Y],
            ys,
            tolerance);
        if (vertical is not null)
        {
            result.Y += vertical.Value.Delta;
            guides.Add(new SlidesSnapGuide(false, vertical.Value.Position));
        }
        return (result, guides);
    }

    /// <summary>
    /// Shifts every frame by one delta so the selection moves as a unit; the result holds the moved
    /// frames, their new bounds and the guides that applied.
    /// </summary>
    public static SlidesCanvasPreview MoveFrames(
        IReadOnlyDictionary<string, RectValue> frames,
        (double X, double Y) delta,
        IReadOnlyList<RectValue> others,
        double width,
        double height,
        double scale,
        bool axisLock,
        bool snapDisabled)
    {
        var raw = Bounds(frames.Values.ToList());
        if (raw is null) return EmptyPreview();
        // Ties go to the horizontal axis, so delta (5,-5) with axis lock becomes (5,0).
        var horizontal = Math.Abs(delta.X) >= Math.Abs(delta.Y);
        if (axisLock) delta = horizontal ? (delta.X, 0) : (0, delta.Y);
        var snapped = Snap(raw, delta, others, width, height, SnapTolerance / Math.Max(scale, 0.01), snapDisabled);
        delta = snapped.Delta;
        var guides = snapped.Guides;
        // Locking again after snapping drops any snap offset on the locked axis, and only the
        // guides for the kept axis remain.
        if (axisLock)
        {
            delta = horizontal ? (delta.X, 0) : (0, delta.Y);
            guides = guides.Where(guide => guide.Vertical == horizontal).ToArray();
        }
        var moved = frames.ToDictionary(
            pair => pair.Key,
            pair => pair.Value with { X = pair.Value.X + delta.X, Y = pair.Value.Y + delta.Y },
            StringComparer.Ordinal);
        return new SlidesCanvasPreview(moved, Bounds([.. moved.Values]), guides);
    }

    /// <summary>
    /// Resizes the union box, snaps the dragged handle point, then scales each frame's offset from
    /// the old box corner and its size by the same ratios. For example in box (0,0,100,100) resized
    /// to (0,0,200,100), frame (50,0,50,50) becomes (100,0,100,50).
    /// </summary>
    public static SlidesCanvasPreview ResizeFrames(
        IReadOnlyDictionary<string, RectValue> frames,
        int handle,
        (double X, double Y) delta,
        IReadOnlyList<RectValue> others,
        double width,
        double height,
        double scale,
        bool proportional,
        bool snapDisabled)
    {
        var raw = Bounds(frames.Values.ToList());
        // A union box with no positive width or height yields the empty preview, because the later
        // scaling divides by those sides.
        if (raw is null || !(raw.Width > 0) || !(raw.Height > 0)) return EmptyPreview();
        var resized = Resized(raw, handle, delta, proportional);
        var anchor = Handle(handle);
        // The handle point is a zero-size rectangle, so its start, centre and end candidates in
        // Snap all coincide.
        var point = new RectValue { X = resized.X + resized.Width * anchor.X, Y = resized.Y + resized.Height * anchor.Y };
        var snapped = Snap(point, (0, 0), others, width, height, SnapTolerance / Math.Max(scale, 0.01), snapDisabled);
        // The snap offset is applied as a further drag of the same handle. Components along an
        // axis where the handle is a midpoint are zeroed, and guides for that axis are dropped
        // next.
        resized = Resized(resized, handle, (anchor.X == 0.5 ? 0 : snapped.Delta.X, anchor.Y == 0.5 ? 0 : snapped.Delta.Y), proportional);
        var guides = snapped.Guides.Where(guide => guide.Vertical ? anchor.X != 0.5 : anchor.Y != 0.5).ToArray();
        var scaled = frames.ToDictionary(
            pair => pair.Key,
            pair => new RectValue
            {
                X = resized.X + (pair.Value.X - raw.X) * resized.Width / raw.Width,
                Y = resized.Y + (pair.Value.Y - raw.Y) * resized.Height / raw.Height,
                Width = Math.Max(1, pair.Value.Width * resized.Width / raw.Width),
                Height = Math.Max(1, pair.Value.Height * resized.Height / raw.Height)
            }, StringComparer.Ordinal);
        return new SlidesCanvasPreview(scaled, Bounds([.. scaled.Values]), guides);
    }

    private static SlidesCanvasPreview EmptyPreview() => new(
        new Dictionary<string, RectValue>(StringComparer.Ordinal),
        null,
        []);

    /// <summary>
    /// Returns the offset to add and the target reached, for the closest pair within tolerance
    /// inclusive; on equal distance the pair found first is kept, and null means nothing was close
    /// enough.
    /// </summary>
    internal static (double Delta, double Position)? BestSnap(double[] moving, List<double> targets, double tolerance)
    {
        (double Delta, double Position)? best = null;
        foreach (var value in moving)
        {
            foreach (var target in targets)
            {
                var delta = target - value;
                if (Math.Abs(delta) <= tolerance && (best is null || Math.Abs(delta) < Math.Abs(best.Value.Delta)))
                {
                    best = (delta, target);
                }
            }
        }
        return best;
    }
}

/// <summary>
/// Captures the frames at the start of a gesture: all element frames from the authored layout, and
/// the frames of the movable selection as the starting point. Completed is set by the owning code.
/// </summary>
public sealed class SlidesCanvasGesture
{
    private readonly Dictionary<string, RectValue> _authoredFrames;

    internal SlidesCanvasGesture(
        object owner,
        string slideId,
        long revision,
        IReadOnlyList<string> selectedIds,
        SelectionMovable movable,
        SlideFrames authored)
    {
        // ToDictionary throws if an id occurs twice in the elements.
        _authoredFrames = authored.Elements.ToDictionary(
            element => element.Id,
            element => element.Frame with { },
            StringComparer.Ordinal);
        Owner = owner;
        SlideId = slideId;
        Revision = revision;
        // Copied into a new array so later changes to the caller's list do not show here.
        SelectedIds = Array.AsReadOnly(selectedIds.ToArray());
        OriginalFrames = movable.Elements.ToDictionary(
            element => element.Id,
            element => element.Frame with { },
            StringComparer.Ordinal);
    }

    internal object Owner { get; }
    internal Dictionary<string, RectValue> OriginalFrames { get; }
    internal bool Completed { get; set; }
    /// <summary>
    /// Each access builds a new dictionary of frame copies, so edits by a caller cannot reach the
    /// stored frames.
    /// </summary>
    public IReadOnlyDictionary<string, RectValue> AuthoredFrames => new ReadOnlyDictionary<string, RectValue>(
        _authoredFrames.ToDictionary(pair => pair.Key, pair => pair.Value with { }, StringComparer.Ordinal));
    public string SlideId { get; }
    public long Revision { get; }
    public IReadOnlyList<string> SelectedIds { get; }
    public IReadOnlyDictionary<string, RectValue> Frames => new ReadOnlyDictionary<string, RectValue>(
        OriginalFrames.ToDictionary(pair => pair.Key, pair => pair.Value with { }, StringComparer.Ordinal));
    /// <summary>
    /// Recomputed from the original frames on every access.
    /// </summary>
    public RectValue Bounds => SlidesCanvasGeometry.Bounds([.. OriginalFrames.Values])!;
}

/// <summary>
/// Holds the text model being edited on a slide, with its element when one is given; Revision
/// follows SavedModel, which owning code can replace.
/// </summary>
public sealed class SlidesCanvasTextSession
{
    internal SlidesCanvasTextSession(
        object owner,
        string slideId,
        TextModel model,
        SlideFrameElement? element = null)
    {
        Owner = owner;
        SlideId = slideId;
        SavedModel = model;
        Element = element;
    }

    internal object Owner { get; }
    internal TextModel SavedModel { get; set; }
    internal SlideFrameElement? Element { get; }
    public string SlideId { get; }
    public long Revision => SavedModel.Revision;
    /// <summary>
    /// A serialize and deserialize round trip, so each read gives a separate copy of the saved
    /// model.
    /// </summary>
    public TextModel Model => JsonSerializer.Deserialize(
        JsonSerializer.Serialize(SavedModel, SlidesJsonContext.Default.TextModel),
        SlidesJsonContext.Default.TextModel)!;
}

/// <summary>
/// Keeps the chart only as JSON taken at construction, so later changes to the passed object do not
/// reach it and each Chart read is a new copy. Slide, element and revision come from the source
/// snapshot.
/// </summary>
public sealed class SlidesChartSnapshot
{
    private readonly string _chartJson;

    internal SlidesChartSnapshot(object owner, CurrentSlideSnapshot source, ChartDataValue chart)
    {
        Owner = owner;
        Source = source;
        _chartJson = JsonSerializer.Serialize(chart, SlidesJsonContext.Default.ChartDataValue);
    }

    internal object Owner { get; }
    internal CurrentSlideSnapshot Source { get; }
    public string ElementId => Source.PrimaryId;
    public string SlideId => Source.SlideId;
    public long Revision => Source.Revision;
    public bool Matches(DeckSummary summary) => Source.Matches(summary);
    public ChartDataValue Chart => JsonSerializer.Deserialize(_chartJson, SlidesJsonContext.Default.ChartDataValue)!;
}

/// <summary>
/// One pending edit of a chart property as text, with category and series indices to locate the
/// edited value.
/// </summary>
public sealed class SlidesChartDraft
{
    internal SlidesChartDraft(
        SlidesChartSnapshot snapshot,
        SlidesChartProperty property,
        string value,
        int categoryIndex,
        int seriesIndex)
    {
        Snapshot = snapshot;
        Property = property;
        Value = value;
        CategoryIndex = categoryIndex;
        SeriesIndex = seriesIndex;
    }

    public SlidesChartSnapshot Snapshot { get; }
    public SlidesChartProperty Property { get; }
    public string Value { get; }
    public int CategoryIndex { get; }
    public int SeriesIndex { get; }
}

/// <summary>
/// Captures an equation's source text, font size and colour with its slide snapshot; the colour is
/// copied on the way in and on each read.
/// </summary>
public sealed class SlidesEquationSnapshot
{
    private readonly ColorValue _color;

    internal SlidesEquationSnapshot(
        object owner,
        CurrentSlideSnapshot source,
        JsonElement element,
        string sourceText,
        double fontSize,
        ColorValue color)
    {
        Owner = owner;
        Source = source;
        Element = element;
        SourceText = sourceText;
        FontSize = fontSize;
        _color = color with { };
    }

    internal object Owner { get; }
    internal CurrentSlideSnapshot Source { get; }
    internal JsonElement Element { get; }
    public string ElementId => Source.PrimaryId;
    public string SlideId => Source.SlideId;
    public long Revision => Source.Revision;
    public string SourceText { get; }
    public double FontSize { get; }
    public ColorValue Color => _color with { };
}

/// <summary>
/// One pending edit of an equation property, tied to the snapshot it was made against.
/// </summary>
public sealed class SlidesEquationDraft
{
    internal SlidesEquationDraft(SlidesEquationSnapshot snapshot, SlidesEquationProperty property, string value)
    {
        Snapshot = snapshot;
        Property = property;
        Value = value;
    }

    public SlidesEquationSnapshot Snapshot { get; }
    public SlidesEquationProperty Property { get; }
    public string Value { get; }
}

/// <summary>
/// One pending edit of a format property as text, tied to the snapshot it was made against.
/// </summary>
public sealed class SlidesFormatDraft
{
    internal SlidesFormatDraft(SlidesFormatSnapshot snapshot, SlidesFormatProperty property, string value)
    {
        Snapshot = snapshot;
        Property = property;
        Value = value;
    }

    public SlidesFormatSnapshot Snapshot { get; }
    public SlidesFormatProperty Property { get; }
    public string Value { get; }
}
