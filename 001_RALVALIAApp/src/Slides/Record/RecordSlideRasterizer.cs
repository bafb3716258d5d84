/*
 * Renders one display list into a caller-supplied BGRA pixel buffer. Draw and DrawLive both funnel
 * into DrawCore, which checks the buffer, wraps it in a Skia surface, fits the slide inside the
 * frame and hands the canvas to the shared SlideRenderer. Draw passes no live snapshot, zero
 * elapsed time and no reduced motion, so it produces the plain slide without the overlay.
 */
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using SkiaSharp;

namespace RALVALIA.App.Slides.Record;

/// <summary>Draws the audience-display frame, scaled and centred on black, together with the live
/// timer / instant-cue overlay when a live snapshot is given.</summary>
internal sealed class RecordSlideRasterizer : ILiveSlideRasterizer
{
    private readonly SlideRenderer _renderer;

    public RecordSlideRasterizer(SlideRenderer renderer) => _renderer = renderer;

    public void Draw(DisplayList list, Span<byte> bgra, int width, int height)
        => DrawCore(list, live: null, elapsedSeconds: 0, reduceMotion: false, bgra, width, height);

    public void DrawLive(
        DisplayList list,
        LivePresentationSnapshot live,
        double elapsedSeconds,
        bool reduceMotion,
        Span<byte> bgra,
        int width,
        int height)
        => DrawCore(list, live, elapsedSeconds, reduceMotion, bgra, width, height);

    private void DrawCore(
        DisplayList list,
        LivePresentationSnapshot? live,
        double elapsedSeconds,
        bool reduceMotion,
        Span<byte> bgra,
        int width,
        int height)
    {
        ArgumentNullException.ThrowIfNull(list);
        // The buffer must hold exactly four bytes per pixel for the given size; checked makes an
        // overflowing product throw OverflowException instead of wrapping round to a length that
        // might happen to match.
        if (width <= 0 || height <= 0 || bgra.Length != checked(width * height * 4))
        {
            throw new ArgumentException("The frame buffer must match its dimensions.", nameof(bgra));
        }

        unsafe
        {
            // The span is pinned so Skia draws straight into its memory, with rows width * 4 bytes
            // apart; a surface that cannot be created becomes an InvalidOperationException.
            fixed (byte* p = &bgra.GetPinnableReference())
            using (SKSurface surface = SKSurface.Create(
                       new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul),
                       (nint)p,
                       width * 4) ?? throw new InvalidOperationException("The audience frame could not be rendered."))
            {
                SKCanvas canvas = surface.Canvas;
                canvas.Clear(SKColors.Black);
                // Takes the smaller axis ratio so the whole slide fits, and Math.Max keeps a
                // zero-sized list from dividing by zero. Example: a 500x250 list in a 1000x1000
                // frame gives ratios 2 and 4, so scale 2, a 1000x500 image and a vertical offset
                // of (1000 - 500) / 2 = 250.
                float scale = (float)Math.Min(width / Math.Max(1, list.Width), height / Math.Max(1, list.Height));
                canvas.Translate(
                    (width - (float)list.Width * scale) / 2f,
                    (height - (float)list.Height * scale) / 2f);
                _renderer.Draw(canvas, list, scale, live, elapsedSeconds, reduceMotion);
                // Pushes any pending drawing into the pinned buffer before the surface is disposed
                // and the pin ends.
                canvas.Flush();
            }
        }
    }
}
