/*
 * Composites a camera picture into an already drawn BGRA slide frame, in place. Compose leaves the
 * frame alone for the slides-only or presenter-overlay layouts or without a camera, and hands the
 * bubble layout to the bubble compositor. For the remaining layout it copies the slide aside,
 * clears the frame to opaque black, and then draws the slide and the camera side by side through
 * Draw, which resamples each source bilinearly into a horizontal band of the frame.
 */
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Share;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>Builds one recorded picture: either the camera bubble over the slide, or the slide
/// fitted into the left part of the frame with the camera filling the right part.</summary>
public sealed class RecordVideoCompositor
{
    private readonly BubbleCompositor _bubble = new();
    /// <summary>
    /// Scratch copy of the slide, reused across calls and reallocated only when the frame's byte
    /// count changes.
    /// </summary>
    private byte[] _slide = [];

    public void Compose(Span<byte> frame, int width, int height, CameraFrame? camera, CameraBubbleValue bubble,
        RecordCameraLayout layout)
    {
        if (layout is RecordCameraLayout.Slides or RecordCameraLayout.PresenterOverlay || camera is null) return;
        if (layout == RecordCameraLayout.Bubble) { _bubble.Compose(frame, width, height, camera, bubble); return; }
        // A camera under 2 pixels on a side, or with a buffer shorter than its size implies,
        // leaves the slide as drawn.
        if (camera.Width < 2 || camera.Height < 2 || camera.Bgra.Length < (long)camera.Width * camera.Height * 4) return;
        var bytes = checked(width * height * 4);
        if (_slide.Length != bytes) _slide = new byte[bytes];
        frame[..bytes].CopyTo(_slide);
        frame[..bytes].Clear();
        // Offset 3 of each 4-byte pixel is alpha, so the cleared frame becomes opaque black.
        for (var i = 3; i < bytes; i += 4) frame[i] = 255;
        var slideWidth = width * 0.72;
        Draw(_slide, width, height, frame, width, height, 0, slideWidth, false);
        // A 12-pixel gap separates the two bands; at width 1280 the slide band is 921.6 wide and
        // the camera band starts at 933.6 and is 346.4 wide.
        var cameraX = slideWidth + 12;
        if (cameraX < width) Draw(camera.Bgra.Span, camera.Width, camera.Height, frame, width, height, cameraX, width - cameraX, true);
    }

    private static void Draw(ReadOnlySpan<byte> source, int sourceWidth, int sourceHeight,
        Span<byte> frame, int width, int height, double rectX, double rectWidth, bool fill)
    {
        var horizontal = rectWidth / sourceWidth;
        var vertical = (double)height / sourceHeight;
        // Fill takes the larger scale so the camera covers its whole band and is cropped; fit
        // takes the smaller so the slide shows whole, letterboxed.
        var scale = fill ? Math.Max(horizontal, vertical) : Math.Min(horizontal, vertical);
        var fittedWidth = sourceWidth * scale;
        var fittedHeight = sourceHeight * scale;
        var left = rectX + (rectWidth - fittedWidth) / 2;
        var top = (height - fittedHeight) / 2;
        var minY = Math.Max(0, (int)Math.Ceiling(top));
        var maxY = Math.Min(height, (int)Math.Floor(top + fittedHeight));
        for (var y = minY; y < maxY; y++)
        {
            // Maps pixel centres back to the source; the clamp holds edge rows to the first or
            // last source row.
            var sourceY = Math.Clamp((y + .5 - top) / scale - .5, 0, sourceHeight - 1);
            var lowY = (int)sourceY;
            var highY = Math.Min(lowY + 1, sourceHeight - 1);
            var fractionY = sourceY - lowY;
            var minX = Math.Max(0, (int)Math.Ceiling(Math.Max(rectX, left)));
            // Clips columns to both the band and the fitted picture, so a filled camera never
            // spills outside its band.
            var maxX = Math.Min(width, (int)Math.Floor(Math.Min(rectX + rectWidth, left + fittedWidth)));
            for (var x = minX; x < maxX; x++)
            {
                var sourceX = Math.Clamp((x + .5 - left) / scale - .5, 0, sourceWidth - 1);
                var lowX = (int)sourceX;
                var highX = Math.Min(lowX + 1, sourceWidth - 1);
                var fractionX = sourceX - lowX;
                for (var channel = 0; channel < 4; channel++)
                {
                    var topColor = source[(lowY * sourceWidth + lowX) * 4 + channel] * (1 - fractionX)
                                 + source[(lowY * sourceWidth + highX) * 4 + channel] * fractionX;
                    var bottomColor = source[(highY * sourceWidth + lowX) * 4 + channel] * (1 - fractionX)
                                    + source[(highY * sourceWidth + highX) * 4 + channel] * fractionX;
                    frame[(y * width + x) * 4 + channel] = (byte)Math.Clamp(
                        (int)Math.Round(topColor * (1 - fractionY) + bottomColor * fractionY), 0, 255);
                }
            }
        }
    }
}
