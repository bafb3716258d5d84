/*
 * Draws an annotation overlay onto a SkiaSharp canvas over a slide, layering reveal and decoration
 * effects first, then pen strokes and highlights, live wet ink, filled shapes, text labels and
 * finally the pointer. Text runs and fill paths are costly to build, so PrepareText builds them
 * ahead of time into fixed slot arrays through two indexes and cached callbacks, and Draw only
 * looks them up, counting misses in UnpreparedTextFrames. An epoch ties preparation to drawing:
 * Invalidate moves it forward and drops every prepared slot and cache, and Draw ignores frames
 * carrying any other epoch. Frames that exceed the fixed capacities are skipped whole and counted
 * in CapacityOverflows. Two shared paints are reconfigured by each helper, and several helpers
 * restore the width or color they borrow.
 */
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering.Annotation;

public sealed class AnnotationSkiaRenderer : IDisposable
{
    /// <summary>
    /// Budget of line segments per Draw call, shared by every stroked mark and the wet ink; once
    /// reached, the remaining segments are not drawn.
    /// </summary>
    private const int MaximumSegments = 69952;
    /// <summary>
    /// Delegates are created once in the constructor, so each PrepareText and Invalidate call
    /// passes the same instances instead of converting the method groups again.
    /// </summary>
    private readonly Action<int, string, string, AnnotationBounds> _prepareLabel;
    private readonly Action<int> _clearLabel;
    private readonly Action<int, AnnotationMark> _prepareFill;
    private readonly Action<int> _clearFill;
    /// <summary>
    /// Draw renders only frames whose Epoch equals this value; Invalidate never moves it backwards.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Last ink instance that passed the resolved-point budget check, so redrawing the same
    /// instance skips that check; reset by Invalidate and Dispose.
    /// </summary>
    private AnnotationRenderFrame? _validatedInk;
    /// <summary>
    /// Wet ink color seen last; the opposing halo below is recomputed only when this changes.
    /// </summary>
    private AnnotationColor? _wetColor;
    private AnnotationColor _wetHalo;
    private bool _disposed;
    /// <summary>
    /// Shared stroke paint reconfigured by SetStroke and the draw helpers before each use; round
    /// caps make a zero-length line draw as a dot.
    /// </summary>
    private readonly SKPaint _stroke = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
    private readonly SKPaint _fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
    private readonly SKRoundRect _scratchAperture = new();
    /// <summary>
    /// 784 label slots, addressed by the slot numbers the text index passes to the prepare and
    /// clear callbacks.
    /// </summary>
    private readonly PreparedLabel[] _labels = new PreparedLabel[256 * 3 + 16];
    private readonly AnnotationTextPreparationIndex _textIndex = new();
    private readonly AnnotationPreparedMarkIndex _fillIndex = new();
    /// <summary>
    /// Fill paths owned by this renderer, one per fill index slot; ClearFill disposes them.
    /// </summary>
    private readonly SKPath?[] _filledPaths = new SKPath?[512];
    /// <summary>
    /// Text marks keyed by Id, filled only while PrepareText runs so PrepareLabel can find the mark
    /// behind a slot; with duplicate Ids the later mark wins.
    /// </summary>
    private readonly Dictionary<string, AnnotationMark> _preparingTextMarks = new(256, StringComparer.Ordinal);
    /// <summary>
    /// Per-effect tear cache for up to 136 effects, the same cap Draw enforces on PlayfulEffects:
    /// the path instance and bounds the edges were computed for, plus 64 sampled edge heights per
    /// effect.
    /// </summary>
    private readonly IReadOnlyList<AnnotationPoint>?[] _tearPaths = new IReadOnlyList<AnnotationPoint>?[136];
    private readonly AnnotationBounds[] _tearBounds = new AnnotationBounds[136];
    private readonly double[] _tearEdges = new double[136 * 64];
    /// <summary>
    /// Linear filtering without mipmaps for surfaces drawn back onto the canvas.
    /// </summary>
    private static readonly SKSamplingOptions SurfaceSampling = new(SKFilterMode.Linear, SKMipmapMode.None);

    public AnnotationSkiaRenderer()
    {
        // Every slot holds an object up front, so the prepare and clear callbacks never meet a
        // null slot.
        for (int i = 0; i < _labels.Length; i++) _labels[i] = new PreparedLabel();
        _prepareLabel = PrepareLabel;
        _clearLabel = ClearLabel;
        _prepareFill = PrepareFill;
        _clearFill = ClearFill;
    }

    public long UnpreparedTextFrames { get; private set; }
    public long CapacityOverflows { get; private set; }
    public int AllocatedTextSlots => _labels.Length;

    /// <summary>
    /// Builds the label runs and fill paths the next Draw calls will need; both indexes are always
    /// attempted, and each one that reports it ran out of room adds one to CapacityOverflows.
    /// </summary>
    public void PrepareText(
        AnnotationRenderFrame ink,
        IReadOnlyList<AnnotationPlayfulEffect>? effects = null)
    {
        ArgumentNullException.ThrowIfNull(ink);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _preparingTextMarks.Clear();
        // Collect the marks that need text so PrepareLabel can read their font size, weight and
        // alignment.
        for (int i = 0; i < ink.Marks.Count; i++)
            if (AnnotationTextPreparationIndex.NeedsText(ink.Marks[i]))
                _preparingTextMarks[ink.Marks[i].Id] = ink.Marks[i];
        if (!_textIndex.Prepare(ink, effects, _prepareLabel, _clearLabel)) CapacityOverflows++;
        if (!_fillIndex.Prepare(ink, _prepareFill, _clearFill)) CapacityOverflows++;
        // Cleared again so no mark stays referenced between preparations.
        _preparingTextMarks.Clear();
    }

    /// <summary>
    /// Effect labels have no entry in the map, so the slot gets a null mark and falls back to
    /// 22-point, left-aligned, non-bold text.
    /// </summary>
    private void PrepareLabel(int index, string id, string text, AnnotationBounds bounds)
    {
        _labels[index].Prepare(id, text, bounds, _preparingTextMarks.GetValueOrDefault(id));
    }

    private void ClearLabel(int index) => _labels[index].Clear();

    /// <summary>
    /// Builds one path holding a closed polygon contour for each filled path of the mark with at
    /// least three points; unfilled or shorter paths are skipped, so a mark with none of them
    /// yields an empty path.
    /// </summary>
    private void PrepareFill(int index, AnnotationMark mark)
    {
        using var builder = new SKPathBuilder();
        for (int p = 0; p < mark.Paths.Count; p++)
        {
            AnnotationPath path = mark.Paths[p];
            if (!path.Filled || path.Points.Count < 3) continue;
            builder.MoveTo((float)path.Points[0].X, (float)path.Points[0].Y);
            for (int i = 1; i < path.Points.Count; i++) builder.LineTo((float)path.Points[i].X, (float)path.Points[i].Y);
            builder.Close();
        }
        // Detach hands the finished path to the slot, and the using disposes only the builder.
        _filledPaths[index] = builder.Detach();
    }

    private void ClearFill(int index)
    {
        _filledPaths[index]?.Dispose();
        _filledPaths[index] = null;
    }

    /// <summary>
    /// An older epoch is ignored, while an equal epoch still drops all caches. Example: with the
    /// epoch at 5, Invalidate(4) does nothing, Invalidate(5) clears everything and keeps 5, and
    /// after Invalidate(7) frames stamped 5 are not drawn.
    /// </summary>
    public void Invalidate(long nextEpoch)
    {
        if (nextEpoch < _epoch) return;
        _epoch = Math.Max(_epoch, nextEpoch);
        Array.Clear(_tearPaths);
        _validatedInk = null;
        _preparingTextMarks.Clear();
        _textIndex.Clear(_clearLabel);
        _fillIndex.Clear(_clearFill);
    }

    /// <summary>
    /// Largest rectangle with the slide's aspect ratio that fits the viewport, centered in it.
    /// Example: slide 1920×1080 into viewport (0,0,1000,1000) gives scale min(0.5208, 0.9259) =
    /// 0.5208, size 1000×562.5, placed at (0, 218.75).
    /// </summary>
    public static SKRect AspectFit(double slideWidth, double slideHeight, SKRect viewport)
    {
        // The negated comparisons also reject NaN viewport sizes; any bad input returns an empty
        // rect, which Draw treats as nothing to draw.
        if (slideWidth <= 0 || slideHeight <= 0 || !double.IsFinite(slideWidth) || !double.IsFinite(slideHeight) || !(viewport.Width > 0) || !(viewport.Height > 0)) return SKRect.Empty;
        double scale = Math.Min(viewport.Width / slideWidth, viewport.Height / slideHeight);
        float width = (float)(slideWidth * scale);
        float height = (float)(slideHeight * scale);
        return SKRect.Create(viewport.MidX - width / 2, viewport.MidY - height / 2, width, height);
    }

    /// <summary>
    /// Renders one overlay frame. Text and filled shapes appear only if PrepareText ran for the
    /// same ink and epoch; otherwise those items are skipped and counted.
    /// </summary>
    public void Draw(
        SKCanvas canvas,
        AnnotationOverlayFrame frame,
        SKRect viewport,
        SKSurface? cleanSlide = null,
        SKSurface? underlay = null,
        string? underlayKey = null,
        bool nextSlide = false,
        AnnotationBounds? authoredRegion = null,
        AnnotationAnswerSourceAuthority? answerAuthority = null,
        SKSurface? nextSlideSurface = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Frames from another epoch or hidden frames draw nothing and are not counted.
        if (frame.Epoch != _epoch || !frame.IsVisible) return;
        // These limits match the fixed arrays: 256 marks and 136 effects, the size of the tear
        // cache.
        if (frame.Ink.Marks.Count > 256 ||
            frame.PlayfulEffects.Count > 136 ||
            !AnnotationVisualMath.FitsScratchPointBudget(frame.PlayfulEffects))
        {
            CapacityOverflows++;
            return;
        }
        // The wet point cap is checked every frame, while the heavier resolved-point budget is
        // checked only for an ink instance not yet validated.
        if (frame.WetPoints.Count > 4096 ||
            (!ReferenceEquals(_validatedInk, frame.Ink) &&
             !AnnotationVisualMath.FitsResolvedPointBudget(frame.Ink)))
        {
            CapacityOverflows++;
            return;
        }
        _validatedInk = frame.Ink;

        SKRect fit = AspectFit(frame.Ink.Width, frame.Ink.Height, viewport);
        if (fit.IsEmpty) return;
        // The fit keeps the aspect ratio, so one factor taken from the width serves both axes.
        float scale = fit.Width / (float)frame.Ink.Width;
        int save = canvas.Save();
        try
        {
            // From here on the canvas works in slide units, clipped to the fitted slide area.
            canvas.ClipRect(fit);
            canvas.Translate(fit.Left, fit.Top);
            canvas.Scale(scale);
            for (int effectIndex = 0; effectIndex < frame.PlayfulEffects.Count; effectIndex++)
            {
                AnnotationPlayfulEffect effect = frame.PlayfulEffects[effectIndex];
                // An effect with no UnderlayKey, when a next-slide surface is given, reveals that
                // surface as a next-slide reveal with no key; otherwise it uses the given underlay
                // and key.
                bool crossSlide = effect.UnderlayKey is null && nextSlideSurface is not null;
                DrawPlayful(
                    canvas,
                    effect,
                    effectIndex,
                    frame,
                    cleanSlide,
                    crossSlide ? nextSlideSurface : underlay,
                    fit,
                    scale,
                    crossSlide ? null : underlayKey,
                    crossSlide || nextSlide,
                    authoredRegion,
                    answerAuthority);
            }
            // Shared budget counter carried across all marks and then into the wet ink.
            int segments = 0;
            for (int m = 0; m < frame.Ink.Marks.Count && segments < MaximumSegments; m++)
            {
                AnnotationMark mark = frame.Ink.Marks[m];
                double opacity = AnnotationVisualMath.MarkOpacity(mark, frame.Timestamp, frame.ReduceMotion);
                int markSave = canvas.Save();
                float drawScale = AnnotationVisualMath.MarkScale(mark, frame.Timestamp, frame.ReduceMotion);
                // Pulse scaling is applied about the mark's bounds center, so the mark grows in
                // place.
                if (drawScale != 1)
                {
                    float cx = (float)(mark.Bounds.X + mark.Bounds.Width / 2);
                    float cy = (float)(mark.Bounds.Y + mark.Bounds.Height / 2);
                    canvas.Translate(cx, cy); canvas.Scale(drawScale); canvas.Translate(-cx, -cy);
                }
                SetStroke(mark.Color, mark.Width, opacity);
                for (int p = 0; p < mark.Paths.Count; p++)
                {
                    AnnotationPath path = mark.Paths[p];
                    // Closed, unfilled highlight paths are drawn as solid rectangles; filled paths
                    // are left for the fill pass below.
                    if (mark.Kind == AnnotationMarkKind.Highlight && path.Closed && !path.Filled)
                        DrawHighlight(canvas, path.Points, mark.Color, opacity);
                    else if (!path.Filled) DrawPoints(canvas, path.Points, path.Closed, ref segments, mark.Halo, mark.HaloWidth, opacity);
                }
                canvas.RestoreToCount(markSave);
            }
            if (frame.WetInkVisible)
            {
                if (_wetColor != frame.WetColor)
                {
                    _wetColor = frame.WetColor;
                    _wetHalo = AnnotationVisualMath.OpposingHalo(frame.WetColor);
                }
                // Highlighter wet ink gets no halo; other wet ink gets the cached opposing halo at
                // a fixed width of 1.5.
                AnnotationColor? halo = frame.WetKind == AnnotationMarkKind.Highlight ? null : _wetHalo;
                SetStroke(frame.WetColor, frame.WetWidth, 1);
                DrawPoints(canvas, frame.WetPoints, false, ref segments, halo, halo.HasValue ? 1.5 : 0);
                // The predicted tip extends the live stroke to where the pen is expected to be,
                // drawn at 55% of the stroke alpha and scaled by the average pressure of the last
                // point and the tip, clamped to 0.2..1.
                if (frame.PredictedTip is { } tip && frame.WetPoints.Count > 0 && segments < MaximumSegments)
                {
                    AnnotationPoint from = frame.WetPoints[^1];
                    float width = _stroke.StrokeWidth;
                    _stroke.Color = _stroke.Color.WithAlpha((byte)(_stroke.Color.Alpha * 0.55));
                    _stroke.StrokeWidth *= (float)Math.Clamp((from.Pressure + tip.Pressure) / 2, 0.2, 1);
                    DrawSegment(canvas, from, tip, halo, halo.HasValue ? 1.5 : 0, 1);
                    // Only the width is put back; the next SetStroke call resets the color.
                    _stroke.StrokeWidth = width;
                }
            }
            // All bitmap/path marks first, all text second: highlighter never obscures a label.
            for (int m = 0; m < frame.Ink.Marks.Count; m++)
            {
                AnnotationMark mark = frame.Ink.Marks[m];
                if (!AnnotationPreparedMarkIndex.HasFilled(mark)) continue;
                int path = _fillIndex.Find(mark);
                // A filled mark whose path was not prepared is skipped and counted like a missing
                // label.
                if (path < 0) { UnpreparedTextFrames++; continue; }
                double opacity = AnnotationVisualMath.MarkOpacity(mark, frame.Timestamp, frame.ReduceMotion);
                _fill.Color = new SKColor(mark.Color.R, mark.Color.G, mark.Color.B,
                    (byte)Math.Clamp(mark.Color.A * opacity, 0, 255));
                int markSave = canvas.Save();
                float drawScale = AnnotationVisualMath.MarkScale(mark, frame.Timestamp, frame.ReduceMotion);
                if (drawScale != 1)
                {
                    float cx = (float)(mark.Bounds.X + mark.Bounds.Width / 2);
                    float cy = (float)(mark.Bounds.Y + mark.Bounds.Height / 2);
                    canvas.Translate(cx, cy); canvas.Scale(drawScale); canvas.Translate(-cx, -cy);
                }
                // The halo stroke is twice the halo width and centered on the outline, and the
                // fill drawn over it covers the inner half. Example: HaloWidth 3 gives a 6-wide
                // stroke with 3 units showing outside the shape.
                if (mark.Halo is { } haloFill && mark.HaloWidth > 0)
                {
                    SetStroke(haloFill, mark.HaloWidth * 2, opacity);
                    canvas.DrawPath(_filledPaths[path]!, _stroke);
                }
                canvas.DrawPath(_filledPaths[path]!, _fill);
                canvas.RestoreToCount(markSave);
            }
            for (int m = 0; m < frame.Ink.Marks.Count; m++)
            {
                AnnotationMark mark = frame.Ink.Marks[m];
                if (!AnnotationTextPreparationIndex.NeedsText(mark)) continue;
                DrawNote(canvas, mark, AnnotationVisualMath.MarkOpacity(mark, frame.Timestamp, frame.ReduceMotion),
                    frame.Timestamp, frame.ReduceMotion);
            }
            // The pointer is drawn last, so it stays above every mark and label.
            DrawPointer(canvas, frame, cleanSlide, fit, scale);
        }
        finally { canvas.RestoreToCount(save); }
    }

    /// <summary>
    /// Draws a polyline as individual segments, each one's width scaled by its endpoints' average
    /// pressure clamped to 0.2..1. Example: base width 4 with pressures 0.1 and 0.3 gives 4 × 0.2 =
    /// 0.8. Segments with a non-finite end are skipped and not counted.
    /// </summary>
    private void DrawPoints(SKCanvas canvas, IReadOnlyList<AnnotationPoint> points, bool closed,
        ref int segments, AnnotationColor? halo = null, double haloWidth = 0, double opacity = 1)
    {
        // A lone point becomes a dot: a zero-length segment that round caps or the capsule draw as
        // a circle.
        if (points.Count == 1 && Finite(points[0]))
        {
            float width = _stroke.StrokeWidth;
            _stroke.StrokeWidth = width * (float)Math.Clamp(points[0].Pressure, 0.2, 1);
            DrawSegment(canvas, points[0], points[0], halo, haloWidth, opacity);
            _stroke.StrokeWidth = width;
            segments++;
        }
        float baseWidth = _stroke.StrokeWidth;
        for (int i = 1; i < points.Count && segments < MaximumSegments; i++)
        {
            AnnotationPoint a = points[i - 1], b = points[i];
            if (!Finite(a) || !Finite(b)) continue;
            _stroke.StrokeWidth = baseWidth * (float)Math.Clamp((a.Pressure + b.Pressure) / 2, 0.2, 1);
            DrawSegment(canvas, a, b, halo, haloWidth, opacity);
            segments++;
        }
        // Closed paths with three or more points add a segment from the last point back to the
        // first; it counts against the budget even when one end is not finite.
        if (closed && points.Count > 2 && segments < MaximumSegments)
        {
            AnnotationPoint a = points[^1], b = points[0];
            _stroke.StrokeWidth = baseWidth * (float)Math.Clamp((a.Pressure + b.Pressure) / 2, 0.2, 1);
            if (Finite(a) && Finite(b)) DrawSegment(canvas, a, b, halo, haloWidth, opacity);
            segments++;
        }
        _stroke.StrokeWidth = baseWidth;
    }

    /// <summary>
    /// Without a halo this is a plain round-capped line. With one, the segment becomes a capsule
    /// aligned to it: filled with the ink color at ink width plus halo width, then outlined by a
    /// halo-colored stroke. Example: width 4 and halo 1.5 give a capsule 5.5 tall, distance + 5.5
    /// long, with corner radius 2.75.
    /// </summary>
    private void DrawSegment(SKCanvas canvas, AnnotationPoint a, AnnotationPoint b,
        AnnotationColor? halo, double haloWidth, double opacity)
    {
        if (halo is not { } haloColor || haloWidth <= 0)
        {
            canvas.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, _stroke);
            return;
        }
        SKColor inkColor = _stroke.Color;
        float width = _stroke.StrokeWidth;
        // The halo size is clamped to 0..32 before it widens the capsule.
        float haloSize = (float)Math.Clamp(haloWidth, 0, 32);
        float dx = (float)(b.X - a.X), dy = (float)(b.Y - a.Y);
        float distance = MathF.Sqrt(dx * dx + dy * dy);
        float capsuleWidth = width + haloSize;
        var rect = SKRect.Create(-capsuleWidth / 2, -capsuleWidth / 2, distance + capsuleWidth, capsuleWidth);
        int save = canvas.Save();
        canvas.Translate((float)a.X, (float)a.Y);
        // For a zero-length segment Atan2(0,0) is 0 and the capsule is a circle of diameter
        // capsuleWidth.
        canvas.RotateDegrees(MathF.Atan2(dy, dx) * 180f / MathF.PI);
        _fill.Color = inkColor;
        canvas.DrawRoundRect(rect, capsuleWidth / 2, capsuleWidth / 2, _fill);
        _stroke.StrokeWidth = haloSize;
        _stroke.Color = new SKColor(haloColor.R, haloColor.G, haloColor.B,
            (byte)Math.Clamp(haloColor.A * opacity, 0, 255));
        canvas.DrawRoundRect(rect, capsuleWidth / 2, capsuleWidth / 2, _stroke);
        canvas.RestoreToCount(save);
        // Restore the ink color and width, so later segments of the same polyline keep the ink
        // look.
        _stroke.Color = inkColor;
        _stroke.StrokeWidth = width;
    }

    /// <summary>
    /// Treats points 0, 1 and 3 as a corner and its two neighbors, then draws a rectangle whose
    /// sides have those edge lengths, rotated to the first edge. Example: (10,10), (50,10),
    /// (50,30), (10,30) gives a 40×20 rectangle at (10,10) with no rotation. Fewer than four points
    /// draw nothing.
    /// </summary>
    private void DrawHighlight(SKCanvas canvas, IReadOnlyList<AnnotationPoint> points, AnnotationColor color, double opacity)
    {
        if (points.Count < 4) return;
        AnnotationPoint origin = points[0], x = points[1], y = points[3];
        double dxx = x.X - origin.X, dxy = x.Y - origin.Y;
        double dyx = y.X - origin.X, dyy = y.Y - origin.Y;
        int save = canvas.Save();
        canvas.Translate((float)origin.X, (float)origin.Y);
        canvas.RotateDegrees((float)(Math.Atan2(dxy, dxx) * 180 / Math.PI));
        _fill.Color = new SKColor(color.R, color.G, color.B,
            (byte)Math.Clamp(color.A * opacity, 0, 255));
        canvas.DrawRect(SKRect.Create((float)Math.Sqrt(dxx * dxx + dxy * dxy),
            (float)Math.Sqrt(dyx * dyx + dyy * dyy)), _fill);
        canvas.RestoreToCount(save);
    }

    private void DrawPointer(
        SKCanvas canvas,
        AnnotationOverlayFrame frame,
        SKSurface? clean,
        SKRect fit,
        float scale)
    {
        // A missing or non-finite pointer draws nothing.
        if (frame.Pointer is not { } pointer || !Finite(pointer)) return;
        float x = (float)pointer.X, y = (float)pointer.Y;
        switch (frame.Effect)
        {
            case AnnotationPointerEffect.Laser:
                // Up to 63 trail segments, each fading linearly to transparent over 0.25 time
                // units since its newer point. Example: age 0.1 gives opacity 0.6, alpha 153. With
                // ReduceMotion the trail is fully transparent and only the dot shows.
                for (int i = 1; i < frame.LaserTrail.Count && i < 64; i++)
                {
                    AnnotationPoint a = frame.LaserTrail[i - 1], b = frame.LaserTrail[i];
                    double age = Math.Max(0, frame.Timestamp - b.Time);
                    SetStroke(
                        new AnnotationColor(255, 60, 70, 255),
                        4,
                        frame.ReduceMotion ? 0 : Math.Clamp(1 - age / 0.25, 0, 1));
                    canvas.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, _stroke);
                }
                _fill.Color = new SKColor(255, 60, 70);
                canvas.DrawCircle(x, y, 5, _fill);
                break;
            case AnnotationPointerEffect.Spotlight:
                DrawSpotlight(
                    canvas,
                    x,
                    y,
                    (float)frame.Ink.Width,
                    (float)frame.Ink.Height);
                break;
            case AnnotationPointerEffect.Magnifier:
                // The magnifier needs a clean slide surface other than the one being drawn into,
                // since it reads from that surface while drawing.
                if (clean is not null && !ReferenceEquals(clean.Canvas, canvas))
                {
                    int save = canvas.Save();
                    // A 164×116 lens centered on the pointer, showing the clean slide at twice the
                    // size, zoomed about the pointer.
                    var lens = SKRect.Create(x - 82, y - 58, 164, 116);
                    canvas.ClipRect(lens, SKClipOperation.Intersect);
                    canvas.Translate(x, y);
                    canvas.Scale(2);
                    canvas.Translate(-x, -y);
                    DrawOutputSurface(canvas, clean, fit, scale);
                    canvas.RestoreToCount(save);
                }
                break;
        }
    }

    /// <summary>
    /// Darkens the slide outside a 96-unit circle around the pointer using 96 horizontal bands. For
    /// each band the chord half-width is sqrt(r² − d²), where d is the distance from the band's
    /// center to the pointer row. Example: d = 50 gives about 82, so the band is shaded from 0 to x
    /// − 82 and from x + 82 to the slide width. Bands farther than the radius have no gap.
    /// </summary>
    private void DrawSpotlight(SKCanvas canvas, float x, float y, float width, float height)
    {
        const float radius = 96;
        const int steps = 96;
        _fill.Color = new SKColor(0, 0, 0, 164);
        float bandHeight = height / steps;
        for (int i = 0; i < steps; i++)
        {
            float yy = i * bandHeight;
            float center = yy + bandHeight / 2 - y;
            float half = MathF.Abs(center) >= radius ? 0 : MathF.Sqrt(radius * radius - center * center);
            // The extra half unit of height overlaps neighboring bands so no seams show between
            // them.
            canvas.DrawRect(SKRect.Create(0, yy, Math.Clamp(x - half, 0, width), bandHeight + .5f), _fill);
            float right = Math.Clamp(x + half, 0, width);
            canvas.DrawRect(SKRect.Create(right, yy, width - right, bandHeight + .5f), _fill);
        }
        // Sixteen rings with radii from 96 down to 81 and alpha falling from 164 to 10 soften the
        // circle's edge.
        for (int i = 0; i < 16; i++)
        {
            SetStroke(new AnnotationColor(0, 0, 0, (byte)(164 * (1 - i / 16f))), 1.25, 1);
            canvas.DrawCircle(x, y, radius - i, _stroke);
        }
    }

    /// <summary>
    /// Draws one playful effect in slide units. Reveal kinds (tear, crumple, scratch-off, peel)
    /// show the underlay only when a reveal is authorized, and for keyed effects only within the
    /// declared answer region. Sticky notes and stamps draw prepared text.
    /// </summary>
    private void DrawPlayful(
        SKCanvas canvas,
        AnnotationPlayfulEffect effect,
        int effectIndex,
        AnnotationOverlayFrame frame,
        SKSurface? clean,
        SKSurface? underlay,
        SKRect fit,
        float scale,
        string? underlayKey,
        bool nextSlide,
        AnnotationBounds? authoredRegion,
        AnnotationAnswerSourceAuthority? answerAuthority)
    {
        AnnotationBounds bounds = effect.Bounds;
        if (effect.Kind is AnnotationPlayfulKind.Tear or AnnotationPlayfulKind.Crumple or
            AnnotationPlayfulKind.ScratchOff or AnnotationPlayfulKind.PeelCorner)
        {
            if (underlay is null || !AnnotationVisualMath.RevealAuthorized(
                    effect, underlayKey, nextSlide, authoredRegion, answerAuthority))
                return;
            if (effect.UnderlayKey is not null)
            {
                // The region comes from the answer authority when it declares one for the key, and
                // otherwise from the authored region.
                AnnotationBounds authority = answerAuthority?.TryGetRegion(
                    effect.UnderlayKey, out AnnotationBounds declared) == true
                    ? declared : authoredRegion!.Value;
                bounds = AnnotationVisualMath.IntersectBounds(bounds, authority);
            }
            // The negated comparisons also drop NaN sizes, so an empty or invalid intersection
            // reveals nothing.
            if (!(bounds.Width > 0) || !(bounds.Height > 0)) return;
        }
        var aperture = SKRect.Create((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
        float progress = AnnotationVisualMath.EffectProgress(effect, frame.Timestamp, frame.ReduceMotion);
        int save = canvas.Save();
        try
        {
            switch (effect.Kind)
            {
                // Each path point opens a 32-wide round-ended capsule from the previous point,
                // clipped to the aperture, through which the underlay is drawn. StrokeBreaks lists
                // indices where a new stroke starts: boundary advances past breaks below i, and a
                // point equal to a break, like index 0, gets a dot instead of a bridge from the
                // previous stroke. Example: breaks [5] means point 5 is not joined to point 4.
                case AnnotationPlayfulKind.ScratchOff:
                    if (underlay is null) return;
                    int boundary = 0;
                    for (int i = 0; i < effect.Path.Count; i++)
                    {
                        while (effect.StrokeBreaks is { } breaks &&
                               boundary < breaks.Count && breaks[boundary] < i) boundary++;
                        bool restore = i == 0 ||
                                       (effect.StrokeBreaks is { } starts &&
                                        boundary < starts.Count && starts[boundary] == i);
                        AnnotationPoint from = effect.Path[restore ? i : i - 1];
                        AnnotationPoint to = effect.Path[i];
                        int crossSave = canvas.Save();
                        canvas.ClipRect(aperture);
                        float dx = (float)(to.X - from.X), dy = (float)(to.Y - from.Y);
                        float angle = MathF.Atan2(dy, dx) * 180f / MathF.PI;
                        canvas.Translate((float)from.X, (float)from.Y);
                        canvas.RotateDegrees(angle);
                        _scratchAperture.SetRect(
                            SKRect.Create(-16, -16, MathF.Sqrt(dx * dx + dy * dy) + 32, 32),
                            16, 16);
                        canvas.ClipRoundRect(_scratchAperture, SKClipOperation.Intersect, antialias: true);
                        // The transform is undone after clipping, so the surface is drawn
                        // unrotated while the rotated clip stays.
                        canvas.RotateDegrees(-angle);
                        canvas.Translate(-(float)from.X, -(float)from.Y);
                        DrawOutputSurface(canvas, underlay, fit, scale);
                        canvas.RestoreToCount(crossSave);
                    }
                    return;
                // The path instance is compared by reference and the bounds by value; the 64 edge
                // samples are recomputed only when either changes, at cell centers. Example:
                // bounds X 0, width 640 samples x = 5, 15, …, 635.
                case AnnotationPlayfulKind.Tear:
                    if (underlay is null) return;
                    if (effectIndex >= _tearPaths.Length) return;
                    if (!ReferenceEquals(_tearPaths[effectIndex], effect.Path) ||
                        _tearBounds[effectIndex] != bounds)
                    {
                        _tearPaths[effectIndex] = effect.Path;
                        _tearBounds[effectIndex] = bounds;
                        for (int i = 0; i < 64; i++)
                            _tearEdges[effectIndex * 64 + i] =
                                AnnotationVisualMath.TearEdge(
                                    effect,
                                    bounds.X + bounds.Width * (i + 0.5) / 64);
                    }
                    for (int cell = 0; cell < 64; cell++)
                    {
                        float left = (float)(bounds.X + bounds.Width * cell / 64);
                        float right = (float)(bounds.X + bounds.Width * (cell + 1) / 64);
                        float edge = (float)_tearEdges[effectIndex * 64 + cell];
                        int cellSave = canvas.Save();
                        canvas.ClipRect(aperture);
                        // Each 1/64-wide cell reveals downward from its edge by progress times the
                        // remaining height. Example: edge 100, aperture bottom 300, progress 0.5
                        // reveals 100..200.
                        canvas.ClipRect(new SKRect(left, edge, right + .5f, edge + (aperture.Bottom - edge) * (float)progress));
                        DrawOutputSurface(canvas, underlay, fit, scale);
                        canvas.RestoreToCount(cellSave);
                        // While the tear is moving, a strip of the clean slide from 18 above to 6
                        // below the edge is drawn lifted up to 18 units and tilted up to 4
                        // degrees, both peaking at progress 0.5 and back to zero at the ends.
                        if (clean is not null && progress > 0 && progress < 1)
                        {
                            int carrySave = canvas.Save();
                            canvas.ClipRect(aperture);
                            canvas.Translate(0, -18 * MathF.Sin((float)progress * MathF.PI));
                            canvas.RotateDegrees(-4 * MathF.Sin((float)progress * MathF.PI), (left + right) / 2, edge);
                            canvas.ClipRect(new SKRect(left, edge - 18, right + .5f, edge + 6));
                            DrawOutputSurface(canvas, clean, fit, scale);
                            canvas.RestoreToCount(carrySave);
                        }
                    }
                    return;
                case AnnotationPlayfulKind.Crumple:
                    // The whole underlay is drawn, limited only by the outer slide clip, and 64
                    // transformed pieces of the clean slide are drawn on top until progress
                    // reaches 1.
                    if (underlay is null || clean is null) return;
                    DrawOutputSurface(canvas, underlay, fit, scale);
                    if (progress >= 1) return;
                    for (int i = 0; i < 64; i++)
                    {
                        AnnotationPaperPiece piece = AnnotationVisualMath.CrumplePiece(bounds, i, progress);
                        int pieceSave = canvas.Save();
                        canvas.Translate((float)(piece.CenterX + piece.OffsetX),
                            (float)(piece.CenterY + piece.OffsetY));
                        canvas.RotateDegrees((float)piece.Rotation);
                        canvas.Scale((float)piece.Scale);
                        canvas.Translate(-(float)piece.CenterX, -(float)piece.CenterY);
                        canvas.ClipRect(SKRect.Create((float)piece.Bounds.X, (float)piece.Bounds.Y,
                            (float)piece.Bounds.Width + .5f, (float)piece.Bounds.Height + .5f));
                        DrawOutputSurface(canvas, clean, fit, scale);
                        canvas.RestoreToCount(pieceSave);
                    }
                    return;
                case AnnotationPlayfulKind.PeelCorner:
                    if (underlay is null) return;
                    for (int i = 0; i < 64; i++)
                    {
                        AnnotationBounds piece = AnnotationVisualMath.PeelPiece(bounds, i, progress);
                        // Pieces with zero or negative height have not started peeling and are
                        // skipped.
                        if (piece.Height <= 0) continue;
                        int pieceSave = canvas.Save();
                        canvas.ClipRect(aperture);
                        canvas.ClipRect(SKRect.Create((float)piece.X, (float)piece.Y,
                            (float)piece.Width + .5f, (float)piece.Height));
                        DrawOutputSurface(canvas, underlay, fit, scale);
                        canvas.RestoreToCount(pieceSave);
                    }
                    return;
                case AnnotationPlayfulKind.StickyNote:
                    _fill.Color = new SKColor(255, 234, 126);
                    canvas.DrawRoundRect(aperture, 3, 3, _fill);
                    _fill.Color = new SKColor(28, 26, 24);
                    canvas.ClipRect(aperture);
                    // The +12 and +8 offsets match the 24 and 16 units PreparedLabel removes from
                    // the layout area, leaving 12 on each side and 8 at the top.
                    DrawPreparedLabel(canvas, effect.Id, AnnotationTextPreparationIndex.EffectText(effect), bounds,
                        aperture.Left + 12, aperture.Top + 8, _fill);
                    return;
                case AnnotationPlayfulKind.Stamp:
                    // Bounce scale 1 + 0.12·sin(3πp)·(1 − p), settling at 1. Example: p = 1/6
                    // gives 1 + 0.12 × 5/6 = 1.1. ReduceMotion holds it at 1.
                    float stampScale = frame.ReduceMotion
                        ? 1
                        : 1 + .12f * MathF.Sin((float)progress * MathF.PI * 3) * (1 - (float)progress);
                    canvas.Translate(aperture.MidX, aperture.MidY);
                    canvas.Scale(stampScale);
                    _fill.Color = new SKColor(36, 166, 101);
                    // The label origin is offset from the stamp center because the canvas was
                    // moved to the aperture center.
                    DrawPreparedLabel(canvas, effect.Id, AnnotationTextPreparationIndex.EffectText(effect), bounds, -aperture.Width / 2 + 12,
                        -aperture.Height / 2 + 8, _fill);
                    return;
            }
        }
        finally { canvas.RestoreToCount(save); }
    }

    /// <summary>
    /// Scale(1/scale) and Translate(−fit) cancel Draw's Translate(fit) and Scale(scale), so a
    /// surface pixel lands where the canvas put it before Draw, meaning surfaces are laid out like
    /// the viewport. Clips and any transform added in slide units, such as the lens zoom or a
    /// crumple piece, still apply.
    /// </summary>
    private static void DrawOutputSurface(SKCanvas canvas, SKSurface surface, SKRect fit, float scale)
    {
        int save = canvas.Save();
        canvas.Scale(1 / scale);
        canvas.Translate(-fit.Left, -fit.Top);
        canvas.DrawSurface(surface, 0, 0, SurfaceSampling);
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// Alpha is the color alpha times opacity, clamped to 0..255; for example A 200 at opacity 0.5
    /// gives 100. Non-finite widths become 1, and all widths are clamped to 0.25..128.
    /// </summary>
    private void SetStroke(AnnotationColor color, double width, double opacity)
    {
        _stroke.Color = new SKColor(color.R, color.G, color.B, (byte)Math.Clamp(color.A * opacity, 0, 255));
        _stroke.StrokeWidth = (float)Math.Clamp(double.IsFinite(width) ? width : 1, 0.25, 128);
    }

    /// <summary>
    /// Only X and Y are checked; pressure and time are not.
    /// </summary>
    private static bool Finite(AnnotationPoint p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

    /// <summary>
    /// Draws a mark's text, with a colored box behind sticky notes and key points that have no
    /// filled path. When the mark has a text quad, the canvas is mapped so a local width×height
    /// rectangle lands on that quad.
    /// </summary>
    private void DrawNote(SKCanvas canvas, AnnotationMark mark, double opacity, double timestamp, bool reduceMotion)
    {
        var kind = mark.Kind;
        var bounds = mark.Bounds;
        SKRect marker = SKRect.Create((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
        if (!AnnotationPreparedMarkIndex.HasFilled(mark) && (kind == AnnotationMarkKind.StickyNote || AnnotationVisualMath.IsKeyPoint(mark)))
        { _fill.Color = new SKColor(mark.Color.R, mark.Color.G, mark.Color.B, (byte)Math.Clamp(mark.Color.A * opacity, 0, 255)); canvas.DrawRoundRect(marker, 3, 3, _fill); }
        int labelSave = canvas.Save();
        AnnotationBounds textBounds = AnnotationTextPreparationIndex.MarkBounds(mark);
        if (mark.TextGeometry is { Quad.Count: >= 4 } geometry && geometry.Width > 0 && geometry.Height > 0)
        {
            AnnotationPoint o = geometry.Quad[0], horizontal = geometry.Quad[1], vertical = geometry.Quad[3];
            // The matrix sends local (w,0) to Quad[1] and (0,h) to Quad[3]. Example: Quad[0]
            // (100,50), Quad[1] (300,50), Quad[3] (100,150) with a 200×100 geometry gives unit
            // scale, no skew, and a translation of (100,50).
            var transform = new SKMatrix
            {
                ScaleX = (float)((horizontal.X - o.X) / geometry.Width),
                SkewY = (float)((horizontal.Y - o.Y) / geometry.Width),
                SkewX = (float)((vertical.X - o.X) / geometry.Height),
                ScaleY = (float)((vertical.Y - o.Y) / geometry.Height),
                TransX = (float)o.X, TransY = (float)o.Y, Persp2 = 1
            };
            canvas.Concat(ref transform);
            marker = SKRect.Create((float)geometry.Width, (float)geometry.Height);
        }
        float textScale = AnnotationVisualMath.MarkScale(mark, timestamp, reduceMotion);
        if (textScale != 1)
        {
            canvas.Translate(marker.MidX, marker.MidY); canvas.Scale(textScale);
            canvas.Translate(-marker.MidX, -marker.MidY);
        }
        canvas.ClipRect(marker);
        // The halo is the same runs drawn first with the stroke paint at twice the halo width, so
        // the fill drawn afterwards leaves an outline around the glyphs.
        if (mark.Halo is { } halo && mark.HaloWidth > 0)
        {
            SetStroke(halo, mark.HaloWidth * 2, opacity);
            DrawPreparedLabel(canvas, mark.Id, AnnotationTextPreparationIndex.MarkText(mark), textBounds, marker.Left + 12, marker.Top + 8, _stroke,
                mark.TextGeometry, AnnotationVisualMath.IsKeyPoint(mark));
        }
        // Without an explicit text color, the opposing halo of the mark color is used.
        AnnotationColor textColor = mark.TextColor ?? AnnotationVisualMath.OpposingHalo(mark.Color);
        _fill.Color = new SKColor(textColor.R, textColor.G, textColor.B, (byte)Math.Clamp(textColor.A * opacity, 0, 255));
        DrawPreparedLabel(canvas, mark.Id, AnnotationTextPreparationIndex.MarkText(mark), textBounds, marker.Left + 12, marker.Top + 8, _fill,
            mark.TextGeometry, AnnotationVisualMath.IsKeyPoint(mark));
        canvas.RestoreToCount(labelSave);
    }

    /// <summary>
    /// A second call does nothing. Afterwards PrepareText and Draw throw ObjectDisposedException,
    /// and all prepared blobs and paths are released through the same clear callbacks Invalidate
    /// uses.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _validatedInk = null;
        Array.Clear(_tearPaths);
        _textIndex.Clear(_clearLabel);
        _fillIndex.Clear(_clearFill);
        _stroke.Dispose(); _fill.Dispose(); _scratchAperture.Dispose();
    }

    /// <summary>
    /// A shaped text blob and its offset relative to the label's origin; the owning PreparedLabel
    /// disposes the blob.
    /// </summary>
    private sealed record PreparedRun(SKTextBlob Blob, float X, float Y);

    /// <summary>
    /// Cached layout of one label slot, keyed by id, text, bounds size, font size, weight and
    /// centering; Prepare with an unchanged key returns without laying the text out again.
    /// </summary>
    private sealed class PreparedLabel
    {
        public string? Id { get; private set; }
        public List<PreparedRun> Runs { get; } = new(16);
        private string? _text;
        private double _width, _height, _fontSize;
        private bool _bold, _centered;

        public void Prepare(string id, string text, AnnotationBounds bounds, AnnotationMark? mark)
        {
            // Marks without text geometry, and effect labels with no mark, use 22-point text.
            double fontSize = mark?.TextGeometry?.FontSize ?? 22;
            bool centered = mark is not null && AnnotationVisualMath.IsKeyPoint(mark);
            bool bold = mark?.TextGeometry?.Bold ?? false;
            if (string.Equals(Id, id, StringComparison.Ordinal) && string.Equals(_text, text, StringComparison.Ordinal) &&
                _width == bounds.Width && _height == bounds.Height && _fontSize == fontSize &&
                _bold == bold && _centered == centered) return;
            // Clear disposes the old blobs before the new key is stored.
            Clear();
            Id = id; _text = text; _width = bounds.Width; _height = bounds.Height;
            _fontSize = fontSize; _bold = bold; _centered = centered;
            var d = new DisplayText
            {
                Insets = new InsetsValue { Left = 0, Right = 0, Top = 0, Bottom = 0 },
                Paragraphs =
                [
                    new DisplayParagraph
                    {
                        // Key points are centered horizontally here and vertically below; line
                        // spacing is 1.2 times the font size, so 22-point text gets 26.4.
                        Alignment = centered ? "center" : "left",
                        LineSpacing = fontSize * 1.2,
                        Runs =
                        [
                            new DisplayRun
                            {
                                Text = text,
                                FontFamily = "Helvetica Neue",
                                FontSize = fontSize,
                                Bold = bold
                            }
                        ]
                    }
                ]
            };
            // Layout area is the bounds less 24 across and 16 down, never below 1. Example: bounds
            // 20 wide lays out in a width of 1.
            using var cache = new TextStyleCache(SlideFontMap.Default);
            TextLayoutResult layout = TextLayoutEngine.Layout(
                d,
                Math.Max(1, bounds.Width - 24),
                Math.Max(1, bounds.Height - 16),
                cache);
            // Example: height 116 with 40 units of used height gives a start of (116 − 16 − 40) /
            // 2 = 30; overflowing text is clamped to start at 0.
            double verticalStart = centered
                ? Math.Max(0, (bounds.Height - 16 - layout.UsedHeight[0]) / 2)
                : 0;
            foreach (LaidOutLine line in layout.Lines)
            {
                // Lines starting at or below the bounds height end the label.
                if (line.Top >= bounds.Height) break;
                foreach (TextFragment fragment in line.Fragments)
                {
                    // The fragment is split into runs by the fonts that can render it;
                    // right-to-left fragments walk their runs in reverse so the pen still moves
                    // left to right.
                    var segments = fragment.Style.Font.Segment(fragment.Text);
                    float pen = (float)fragment.X;
                    for (int run = 0; run < segments.Count; run++)
                    {
                        (string segmentText, FontStyleResources resources) =
                            fragment.RightToLeft ? segments[segments.Count - run - 1] : segments[run];
                        ShapedText? shaped = resources.Shape(segmentText, fragment.RightToLeft, true);
                        SKTextBlob blob;
                        if (shaped is null)
                        {
                            // When shaping yields nothing, the blob is built straight from the
                            // text and font.
                            blob = SKTextBlob.Create(segmentText, resources.Font, new SKPoint());
                        }
                        else
                        {
                            var positions = new SKPoint[shaped.Glyphs.Length];
                            // Shaper output is in font units; unit converts it to pixels. Example:
                            // size 22 with 2048 units per em gives about 0.0107, so an advance of
                            // 1024 is 11 pixels. Y offsets are negated because canvas y grows
                            // downward.
                            float unit = (float)(resources.Size / shaped.UnitsPerEm);
                            float x = 0;
                            for (int i = 0; i < positions.Length; i++)
                            {
                                positions[i] = new SKPoint(x + shaped.XOffsets[i] * unit,
                                    -shaped.YOffsets[i] * unit);
                                x += shaped.Advances[i] * unit;
                            }
                            using var builder = new SKTextBlobBuilder();
                            builder.AddPositionedRun(shaped.Glyphs, resources.Font, positions);
                            blob = builder.Build();
                        }
                        if (blob is not null)
                            Runs.Add(new PreparedRun(blob, pen,
                                (float)(verticalStart + line.Top + line.Baseline)));
                        // The pen advances by the measured width of the segment whether or not a
                        // blob was made.
                        pen += (float)resources.Width(segmentText, fragment.RightToLeft, true, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Resetting Id means the next Prepare never matches the old key and always lays the text
        /// out again.
        /// </summary>
        public void Clear()
        {
            foreach (PreparedRun run in Runs) run.Blob.Dispose();
            Runs.Clear(); Id = _text = null;
        }
    }

    /// <summary>
    /// Finds the prepared slot matching this label; a missing slot is counted in
    /// UnpreparedTextFrames and nothing is drawn, otherwise each run is drawn at its offset from
    /// (x, y) with the given paint.
    /// </summary>
    private void DrawPreparedLabel(SKCanvas canvas, string id, string text, AnnotationBounds bounds,
        float x, float y, SKPaint paint, AnnotationTextGeometry? geometry = null, bool centered = false)
    {
        int index = _textIndex.Find(id, text, bounds, geometry, centered);
        if (index < 0) { UnpreparedTextFrames++; return; }
        var runs = _labels[index].Runs;
        for (int i = 0; i < runs.Count; i++)
            canvas.DrawText(runs[i].Blob, x + runs[i].X, y + runs[i].Y, paint);
    }
}
