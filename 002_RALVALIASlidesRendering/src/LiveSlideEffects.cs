/*
 * Draws live presentation effects onto a Skia canvas. ApplyZoom applies an animated clip and scale
 * to the canvas for an element that is the target of a zoom effect. DrawOverlays strokes outlines
 * for highlight, callout and zoom effects over a projected display list. Both skip effects that
 * are static or hidden, and both find the target element by matching its Id or SourceId without
 * regard to case. ApplyZoom has no Save or Restore of its own, so the clip and matrix it sets stay
 * on the canvas after it returns.
 */
using System.Linq;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

internal static class LiveSlideEffects
{
    /// <summary>
    /// Default stroke colour, used when the snapshot has no FocusColor.
    /// </summary>
    private static readonly SKColor Accent = new(224, 189, 120);

    public static void ApplyZoom(SKCanvas canvas, DisplayElement element, LivePresentationSnapshot live, double elapsed, bool reduceMotion)
    {
        if (reduceMotion || element.Opacity <= 0) return;
        // LastOrDefault means the last matching zoom effect in the list takes precedence.
        var effect = live.Effects.LastOrDefault(effect =>
            !effect.IsStatic && effect.State != LiveRevealState.Hidden &&
            effect.Kind == LiveEffectKind.Zoom && Matches(effect, element));
        var region = effect?.Region;
        if (region is null) return;
        // A frozen snapshot evaluates the effect with zero elapsed time.
        var value = LiveSlideProjection.EffectElapsed(effect!, live, live.Frozen ? 0 : elapsed);
        var duration = Math.Max(0, effect!.DurationSeconds);
        var hold = Math.Max(0, effect.HoldSeconds);
        // The zoom ramps in over the duration, holds at full strength for the hold time, then
        // ramps out over the same duration.
        var raw = value <= duration
            ? LiveSlideProjection.Progress(value, duration, false)
            : value <= duration + hold
                ? 1
                : 1 - LiveSlideProjection.Progress(value - duration - hold, duration, false);
        if (raw <= 0) return;
        // Smoothstep easing. For example, a raw value of 0.25 eases to 0.15625, and 0.5 stays 0.5.
        var eased = raw * raw * (3 - 2 * raw);
        // Scale is clamped to the range 1 to 4. A scale of 3 with an eased value of 0.5 gives a
        // factor of 2.
        var factor = 1 + (Math.Clamp(effect.Scale, 1, 4) - 1) * eased;
        var frame = element.Frame;
        // The region is given as fractions of the frame. Its centre is converted to canvas space
        // so the zoom grows around that point.
        var center = ToWorld(element,
            (region.X + region.Width / 2) * frame.Width,
            (region.Y + region.Height / 2) * frame.Height);
        using var clipBuilder = new SKPathBuilder();
        // Clipping to the element's rotated and flipped rectangle keeps the enlarged content from
        // spilling outside the element.
        var corners = new[] { ToWorld(element, 0, 0), ToWorld(element, frame.Width, 0), ToWorld(element, frame.Width, frame.Height), ToWorld(element, 0, frame.Height) };
        clipBuilder.MoveTo(corners[0].X, corners[0].Y);
        foreach (var point in corners.Skip(1)) clipBuilder.LineTo(point.X, point.Y);
        clipBuilder.Close();
        using var clip = clipBuilder.Detach();
        canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
        // Translating, scaling, then translating back scales the canvas about the region centre.
        canvas.Translate((float)center.X, (float)center.Y);
        canvas.Scale((float)factor);
        canvas.Translate((float)-center.X, (float)-center.Y);
    }

    public static void DrawOverlays(SKCanvas canvas, DisplayList projected, LivePresentationSnapshot live, double elapsed, bool reduceMotion)
    {
        foreach (var effect in live.Effects)
        {
            if (effect.IsStatic || effect.State == LiveRevealState.Hidden) continue;
            switch (effect.Kind)
            {
                case LiveEffectKind.HighlightCurrent:
                case LiveEffectKind.Callout:
                case LiveEffectKind.Zoom:
                {
                    var effectElapsed = LiveSlideProjection.EffectElapsed(effect, live, live.Frozen ? 0 : elapsed);
                    if (effectElapsed > LiveSlideProjection.Lifetime(effect)) break;
                    // Only the first matching element with opacity above zero receives the
                    // overlay.
                    var element = projected.Elements.FirstOrDefault(element => Matches(effect, element) && element.Opacity > 0);
                    if (element is null) break;
                    // A paragraph target is skipped when its index is out of range or all its runs
                    // are fully transparent. An element without text still gets the overlay.
                    if (effect.ParagraphIndex is { } paragraph)
                    {
                        var text = element.Text;
                        if (text is not null)
                        {
                            if (paragraph >= text.Paragraphs.Count) break;
                            if (text.Paragraphs[paragraph].Runs.All(run => run.Color.Opacity <= 0)) break;
                        }
                    }
                    // Zoom draws an outline only under reduced motion, where ApplyZoom does
                    // nothing.
                    if (effect.Kind == LiveEffectKind.Zoom && !reduceMotion) break;
                    var frame = element.Frame;
                    // A missing region means the whole frame.
                    var region = effect.Region ?? new RectValue { Width = 1, Height = 1 };
                    var saved = canvas.Save();
                    // Rebuilds the element's local space: rotate and flip about the frame centre,
                    // then put the origin at the frame's top-left so region fractions times frame
                    // size land in place.
                    canvas.Translate((float)(frame.X + frame.Width / 2), (float)(frame.Y + frame.Height / 2));
                    canvas.RotateDegrees((float)element.Rotation);
                    canvas.Scale(element.FlipH ? -1 : 1, element.FlipV ? -1 : 1);
                    canvas.Translate((float)-(frame.Width / 2), (float)-(frame.Height / 2));
                    var rect = new SKRect((float)(region.X * frame.Width), (float)(region.Y * frame.Height),
                        (float)((region.X + region.Width) * frame.Width), (float)((region.Y + region.Height) * frame.Height));
                    // The dark halo goes under the accent stroke only when no focus colour is set.
                    using var halo = new SKPaint { Color = SKColors.Black.WithAlpha(150), Style = SKPaintStyle.Stroke, StrokeWidth = 5, IsAntialias = true };
                    using var paint = new SKPaint { Color = live.FocusColor is null ? Accent : ColorMath.ToSkia(live.FocusColor), Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f, IsAntialias = true };
                    if (effect.Kind == LiveEffectKind.HighlightCurrent)
                    {
                        if (live.FocusColor is null) canvas.DrawRoundRect(rect, 4, 4, halo);
                        canvas.DrawRoundRect(rect, 4, 4, paint);
                    }
                    else
                    {
                        if (live.FocusColor is null) DrawCallout(canvas, rect, effect.CalloutStyle, halo);
                        DrawCallout(canvas, rect, effect.CalloutStyle, paint);
                    }
                    canvas.RestoreToCount(saved);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// "box" draws a rounded rectangle. "arrow" draws a diagonal from bottom-left to top-right with
    /// a two-stroke head. Any other style draws an oval.
    /// </summary>
    private static void DrawCallout(SKCanvas canvas, SKRect rect, string style, SKPaint paint)
    {
        switch (style)
        {
            case "box":
                canvas.DrawRoundRect(rect, 4, 4, paint);
                break;
            case "arrow":
                var start = new SKPoint(rect.Left, rect.Bottom);
                var end = new SKPoint(rect.Right, rect.Top);
                canvas.DrawLine(start, end, paint);
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var length = MathF.Sqrt(dx * dx + dy * dy);
                if (length <= 0) break;
                var ux = dx / length;
                var uy = dy / length;
                var head = MathF.Min(14, length / 3);
                // Each head stroke runs back along the line by the head length and sideways by
                // half that, on opposite sides.
                canvas.DrawLine(end, new SKPoint(end.X - head * ux - head * 0.5f * uy, end.Y - head * uy + head * 0.5f * ux), paint);
                canvas.DrawLine(end, new SKPoint(end.X - head * ux + head * 0.5f * uy, end.Y - head * uy - head * 0.5f * ux), paint);
                break;
            default:
                canvas.DrawOval(rect, paint);
                break;
        }
    }

    private static bool Matches(LiveEffectPresentation effect, DisplayElement element) =>
        string.Equals(effect.ElementId, element.SourceId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(effect.ElementId, element.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a point given in the element's own top-left coordinates to canvas space. It flips the
    /// point about the frame centre, then rotates it by Rotation degrees. With no rotation or flip,
    /// (0, 0) maps to (frame.X, frame.Y).
    /// </summary>
    private static SKPoint ToWorld(DisplayElement element, double x, double y)
    {
        var frame = element.Frame;
        var localX = (x - frame.Width / 2) * (element.FlipH ? -1 : 1);
        var localY = (y - frame.Height / 2) * (element.FlipV ? -1 : 1);
        var radians = element.Rotation * Math.PI / 180;
        return new SKPoint(
            (float)(frame.X + frame.Width / 2 + localX * Math.Cos(radians) - localY * Math.Sin(radians)),
            (float)(frame.Y + frame.Height / 2 + localX * Math.Sin(radians) + localY * Math.Cos(radians)));
    }
}
