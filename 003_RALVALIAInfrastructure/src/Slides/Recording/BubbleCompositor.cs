using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>
/// Draws the camera as a round bubble over the slide: the camera picture fills the disc (cropped
/// to a square around its centre) and a white ring edges it. The geometry is the normalized one
/// of <see cref="CameraBubbleGeometry"/>.
/// </summary>
public sealed class BubbleCompositor
{
    public void Compose(Span<byte> frame, int width, int height, CameraFrame camera, CameraBubbleValue bubble)
    {
        if (camera.Width < 2 || camera.Height < 2 || camera.Bgra.Length < (long)camera.Width * camera.Height * 4) return;
        var value = CameraBubbleGeometry.Clamped(bubble);
        double radius = value.Diameter * height / 2, ring = CameraBubbleGeometry.RingWidth * height;
        double centerX = value.CenterX * width, centerY = value.CenterY * height, outer = radius + ring;
        int side = Math.Min(camera.Width, camera.Height);
        double left = (camera.Width - side) / 2.0, top = (camera.Height - side) / 2.0, scale = side / (2 * radius);
        var source = camera.Bgra.Span;
        for (int y = Math.Max(0, (int)(centerY - outer)); y < Math.Min(height, (int)Math.Ceiling(centerY + outer)); y++)
        {
            for (int x = Math.Max(0, (int)(centerX - outer)); x < Math.Min(width, (int)Math.Ceiling(centerX + outer)); x++)
            {
                double dx = x + .5 - centerX, dy = y + .5 - centerY, distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance > outer) continue;
                var pixel = frame.Slice((y * width + x) * 4, 4);
                if (distance > radius)
                {
                    pixel[0] = pixel[1] = pixel[2] = pixel[3] = 255;
                    continue;
                }
                int sourceX = Math.Clamp((int)(left + (dx + radius) * scale), 0, camera.Width - 1);
                int sourceY = Math.Clamp((int)(top + (dy + radius) * scale), 0, camera.Height - 1);
                source.Slice((sourceY * camera.Width + sourceX) * 4, 3).CopyTo(pixel);
                pixel[3] = 255;
            }
        }
    }
}
