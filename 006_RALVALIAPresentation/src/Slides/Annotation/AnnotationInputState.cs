/*
 * Tracks tool choice and one stroke in progress from a single pointer. The active tool is the most
 * recently held tool, or the selected tool when none is held. TryBegin starts a stroke. Append
 * adds points from the same pointer, and End returns a copy of the points and clears the list.
 * Cancel drops the stroke and all holds. The point list never exceeds MaximumPoints because it is
 * thinned by half when full.
 */
using RALVALIA.Core.Slides.Annotation;

namespace RALVALIA.Presentation.Slides.Annotation;

public sealed class AnnotationInputState
{
    public const int MaximumPoints = 4096;
    private readonly List<AnnotationPoint> _points =
        new(MaximumPoints);
    /// <summary>
    /// One slot per tool, indexed by its integer value. Zero means not held; otherwise the value is
    /// the order in which the hold began.
    /// </summary>
    private readonly long[] _holds =
        new long[Enum.GetValues<AnnotationTool>().Length];
    private AnnotationTool _selected;
    private long _holdCounter;
    private uint _pointer;

    public bool PenInRange { get; set; }

    public bool IsDrawing { get; private set; }

    public uint? ActivePointerId =>
        IsDrawing ? _pointer : null;

    public long StrokeSequence { get; private set; }

    public double StartedAt => _points.Count > 0 ? _points[0].Time : 0;

    public AnnotationTool StrokeTool { get; private set; }

    public IReadOnlyList<AnnotationPoint> Points => _points;

    public AnnotationTool Tool
    {
        get
        {
            var tool = _selected;
            long age = 0;
            // The largest hold number wins. For example, hold tool 1 (gets 1), then tool 2 (gets
            // 2), then release tool 2, and tool 1 is active again.
            for (var index = 0; index < _holds.Length; index++)
            {
                var candidate = (AnnotationTool)index;
                if (_holds[index] > age)
                {
                    tool = candidate;
                    age = _holds[index];
                }
            }
            return tool;
        }
    }

    public void SelectTool(AnnotationTool tool)
    {
        _selected = tool;
    }

    public bool IsHeld(AnnotationTool tool) =>
        _holds[(int)tool] != 0;

    public void Hold(AnnotationTool tool)
    {
        _holds[(int)tool] = ++_holdCounter;
    }

    public void Release(AnnotationTool tool)
    {
        _holds[(int)tool] = 0;
    }

    public bool TryBegin(
        uint pointer,
        AnnotationPointerKind kind,
        AnnotationPoint point)
    {
        // Fails while a stroke is running, on an invalid point, and for touch while a pen is in
        // range, so a resting palm doesn't draw.
        if (IsDrawing
            || !Valid(point)
            || kind == AnnotationPointerKind.Touch && PenInRange)
        {
            return false;
        }
        var tool = Tool;
        // With no tool chosen, a pen still draws as Pen. Mouse and touch input do nothing in that
        // case.
        if (tool == AnnotationTool.None
            && kind == AnnotationPointerKind.Pen)
        {
            tool = AnnotationTool.Pen;
        }
        if (tool == AnnotationTool.None)
        {
            return false;
        }
        _points.Clear();
        _points.Add(point);
        _pointer = pointer;
        // checked, so an overflow throws instead of wrapping back to a sequence already used.
        StrokeSequence = checked(StrokeSequence + 1);
        StrokeTool = tool;
        IsDrawing = true;
        return true;
    }

    public bool Append(uint pointer, AnnotationPoint point)
    {
        // Rejects points from other pointers and points timed before the stroke's first point.
        if (!IsDrawing || pointer != _pointer
            || !Valid(point) || point.Time < StartedAt)
        {
            return false;
        }
        if (_points.Count == MaximumPoints)
        {
            // Keeps the points with even indexes: 2→1, 4→2, … 4094→2047. Then it drops slots 2048
            // to 4095, so the 4096 points become 2048 with the first point unchanged, and the new
            // point makes 2049.
            for (var index = 2; index < MaximumPoints; index += 2)
            {
                _points[index / 2] = _points[index];
            }
            _points.RemoveRange(
                MaximumPoints / 2,
                MaximumPoints / 2);
        }
        _points.Add(point);
        return true;
    }

    public IReadOnlyList<AnnotationPoint>? End(uint pointer)
    {
        if (!IsDrawing || pointer != _pointer)
        {
            return null;
        }
        IsDrawing = false;
        // A copy, so the Clear below and later strokes don't change what the caller holds.
        var points = _points.ToArray();
        _points.Clear();
        return points;
    }

    public void Cancel()
    {
        IsDrawing = false;
        _points.Clear();
        // Clearing the holds makes Tool fall back to the selected tool. StrokeSequence is kept, so
        // numbering continues.
        Array.Clear(_holds);
        StrokeTool = AnnotationTool.None;
    }

    private static bool Valid(AnnotationPoint point) =>
        double.IsFinite(point.X)
        && double.IsFinite(point.Y)
        && double.IsFinite(point.Time)
        && double.IsFinite(point.Pressure)
        && point.Pressure is >= 0 and <= 1;
}
