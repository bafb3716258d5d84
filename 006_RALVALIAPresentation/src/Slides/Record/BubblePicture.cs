/*
 * Crops the centered square of a BGRA camera frame, scales it so the square covers a size-by-size
 * target, and averages a taps-by-taps block of source pixels for each output pixel. Render checks
 * both buffers, then calls Prepare. Prepare caches the source column indices for each output
 * column and the source row offsets for each output row, and rebuilds them only when the camera
 * size or target size changes. Render reads those tables and the pixels through unchecked
 * references, so its length checks must come first. Every output pixel is written fully opaque.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RALVALIA.Presentation.Slides.Record;

/// <summary>Scales the newest camera pixels into a square bubble.</summary>
public sealed class BubblePicture
{
    /// <summary>
    /// The -1 values match no real size, so the first Prepare always builds the tables.
    /// </summary>
    private int _width = -1, _height = -1, _size = -1, _taps;
    private int[] _columns = [], _rows = [];

    /// <summary>
    /// Fills <paramref name="target"/> with a centered square from <paramref name="camera"/>,
    /// scaled to cover it and box-filtered. Draws nothing when either buffer is too small.
    /// </summary>
    public void Render(CameraFrame camera, int size, byte[] target)
    {
        ArgumentNullException.ThrowIfNull(camera);
        ArgumentNullException.ThrowIfNull(target);
        if (size <= 0 || camera.Width < 1 || camera.Height < 1) return;
        var source = camera.Bgra.Span;
        // The sizes are computed in long so width*height*4 cannot overflow int. A buffer that is
        // too short returns silently and leaves the target as it was.
        if (source.Length < (long)camera.Width * camera.Height * 4L
            || target.Length < (long)size * size * 4) return;
        Prepare(camera.Width, camera.Height, size);
        int taps = _taps;
        uint divisor = (uint)(taps * taps);
        // This is the ceiling of 2^32/divisor, so a multiply and a 32-bit shift replace a division
        // per channel. With taps 2: divisor 4, inverse 2^30, and a full sum of 1020 gives
        // 1020*2^30>>32 = 255.
        ulong inverse = ((1UL << 32) + divisor - 1) / divisor;
        ref uint pixels = ref Unsafe.AsRef(in MemoryMarshal.GetReference(MemoryMarshal.Cast<byte, uint>(source)));
        ref int columns = ref MemoryMarshal.GetArrayDataReference(_columns);
        ref int rows = ref MemoryMarshal.GetArrayDataReference(_rows);
        ref uint result = ref MemoryMarshal.GetReference(
            MemoryMarshal.Cast<byte, uint>(target.AsSpan(0, size * size * 4)));
        for (int y = 0; y < size; y++)
        {
            ref int sampleRows = ref Unsafe.Add(ref rows, y * taps);
            for (int x = 0; x < size; x++)
            {
                ref int sampleColumns = ref Unsafe.Add(ref columns, x * taps);
                uint blue = 0, green = 0, red = 0;
                for (int j = 0; j < taps; j++)
                {
                    int row = Unsafe.Add(ref sampleRows, j);
                    for (int i = 0; i < taps; i++)
                    {
                        // The row entries already hold row*width, so adding a column index gives
                        // the pixel index directly.
                        uint p = Unsafe.Add(ref pixels, row + Unsafe.Add(ref sampleColumns, i));
                        blue += p & 0xFF;
                        green += p >> 8 & 0xFF;
                        red += p >> 16 & 0xFF;
                    }
                }
                // The packed uint is read as little-endian BGRA: blue in the low byte, then green,
                // red, and alpha forced to 0xFF.
                Unsafe.Add(ref result, y * size + x) = 0xFF000000u
                    | (uint)(red * inverse >> 32) << 16
                    | (uint)(green * inverse >> 32) << 8
                    | (uint)(blue * inverse >> 32);
            }
        }
    }

    private void Prepare(int width, int height, int size)
    {
        if (width == _width && height == _height && size == _size) return;
        // Taking the larger ratio makes the shorter camera side fill the square. For 1280x720 into
        // 200: max(0.156, 0.278) = 0.278, so taps = round(3.6) = 4.
        double scale = Math.Max((double)size / width, (double)size / height);
        int taps = Math.Max(1, (int)Math.Round(1d / scale));
        var columns = new int[size * taps];
        var rows = new int[size * taps];
        for (int step = 0; step < size; step++)
        {
            // This maps the center of output pixel step to a source coordinate measured from the
            // image center. One step serves both axes because the target is square.
            double x = (step + .5 - size / 2d) / scale + width / 2d;
            double y = (step + .5 - size / 2d) / scale + height / 2d;
            // The block starts taps/2 before the mapped point. The clamps below repeat edge pixels
            // when the block runs past the frame.
            int left = (int)Math.Floor(x) - taps / 2;
            int top = (int)Math.Floor(y) - taps / 2;
            for (int tap = 0; tap < taps; tap++)
            {
                columns[step * taps + tap] = Math.Clamp(left + tap, 0, width - 1);
                rows[step * taps + tap] = Math.Clamp(top + tap, 0, height - 1) * width;
            }
        }
        // The cache fields are set only after both tables are complete.
        _width = width; _height = height; _size = size; _taps = taps;
        _columns = columns; _rows = rows;
    }
}
