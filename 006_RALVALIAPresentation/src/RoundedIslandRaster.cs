namespace RALVALIA.Presentation;

/// <summary>Rounds the chrome of translucent islands drawn into a pixel buffer. The geometry lives here so it answers without a window or a monitor behind it.</summary>
public static class RoundedIslandRaster
{
    /// <summary>One island's outline: where it sits, how round its corners are, and its colour.</summary>
    public readonly record struct Island(int Left, int Top, int Right, int Bottom, double Radius, uint Rgb);

    /// <summary>A band of rows <c>[Top, Bottom)</c> and columns <c>[Left, Right)</c>.</summary>
    public readonly record struct Run(int Top, int Bottom, int Left, int Right);
    /// <summary>
    /// Eight by eight gives 64 sub-samples per pixel, so coverage moves in steps of about four on
    /// the 0 to 255 scale.
    /// </summary>
    private const int Samples = 8;

    /// <summary>The bands that cover every pixel lying wholly inside the island: one row-high band for each row of the rounded corners above and below, and the remaining full-width middle.</summary>
    public static IReadOnlyList<Run> Inside(Island island)
    {
        var runs = new List<Run>();
        var (radius, size) = Fit(island);
        // The fit runs first, but an empty or inverted island still returns no bands.
        if (island.Right <= island.Left || island.Bottom <= island.Top) return runs;
        for (var row = 0; row < size; row++)
        {
            var firstFull = FirstFullColumn(radius, size, row);
            var left = island.Left + firstFull;
            var right = island.Right - firstFull;
            if (left < right)
            {
                runs.Add(new Run(island.Top + row, island.Top + row + 1, left, right));
                // The mirrored row below is added even when it coincides with the top row, so a
                // very short island can yield the same band twice.
                runs.Add(new Run(island.Bottom - row - 1, island.Bottom - row, left, right));
            }
        }
        // The middle band spans the full width and only exists when the corner rows above and
        // below leave rows between them.
        if (island.Top + size < island.Bottom - size) runs.Add(new Run(island.Top + size, island.Bottom - size, island.Left, island.Right));
        return runs;
    }

    /// <summary>Clears the buffer, paints the antialiased corner pixels of every island in its colour, premultiplied by their coverage (a stronger pixel wins where islands overlap), and then clears every pixel lying wholly inside an island back to transparent.</summary>
    public static void PaintRim(uint[] pixels, int width, int height, IReadOnlyList<Island> islands)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        ArgumentNullException.ThrowIfNull(islands);
        // Clearing first means the strongest-alpha rule in Put only compares against pixels this
        // call painted.
        Array.Clear(pixels);
        foreach (var island in islands)
        {
            var (radius, size) = Fit(island);
            for (var row = 0; row < size; row++)
                for (var column = 0; column < size; column++)
                {
                    var coverage = Coverage(radius, column, row);
                    // Fully outside and fully inside pixels are skipped; the inside is cleared
                    // later, so only the antialiased rim is painted.
                    if (coverage is 0 or 255) continue;
                    var value = Premultiplied(island.Rgb, coverage);
                    Put(pixels, width, height, island.Left + column, island.Top + row, value);
                    Put(pixels, width, height, island.Right - column - 1, island.Top + row, value);
                    Put(pixels, width, height, island.Left + column, island.Bottom - row - 1, value);
                    Put(pixels, width, height, island.Right - column - 1, island.Bottom - row - 1, value);
                }
        }
        // Clearing runs after every rim is painted, so one island's interior erases another
        // island's rim pixels that overlap it.
        foreach (var island in islands)
            foreach (var run in Inside(island))
            {
                var left = Math.Max(run.Left, 0);
                var right = Math.Min(run.Right, width);
                if (left >= right) continue;
                // Runs are clipped to the buffer, since islands may extend past its edges.
                for (var row = Math.Max(run.Top, 0); row < Math.Min(run.Bottom, height); row++)
                    Array.Clear(pixels, row * width + left, right - left);
            }
    }

    private static (double Radius, int Size) Fit(Island island)
    {
        // The radius is capped at half the shorter side; for a 10 by 30 island with radius 8 it
        // becomes 5.
        var radius = Math.Min(island.Radius, Math.Min(island.Right - island.Left, island.Bottom - island.Top) / 2.0);
        if (radius <= 0) return (0, 0);
        // Size is the number of corner rows and columns touched, e.g. radius 4.5 gives 5.
        return (radius, (int)Math.Ceiling(radius));
    }

    private static int FirstFullColumn(double radius, int size, int row)
    {
        for (var column = 0; column < size; column++)
            if (Coverage(radius, column, row) == 255) return column;
        // A row with no full pixel returns size, which makes its band empty for narrow islands.
        return size;
    }

    /// <summary>How much of one corner pixel the rounding circle covers, counted on <see cref="Samples"/> by <see cref="Samples"/> sub-samples of the pixel. The answer is exactly 255 only when the whole pixel is inside the circle, and at most 254 otherwise.</summary>
    private static byte Coverage(double radius, int column, int row)
    {
        var hits = 0;
        for (var sampleRow = 0; sampleRow < Samples; sampleRow++)
            for (var sampleColumn = 0; sampleColumn < Samples; sampleColumn++)
            {
                // Distances are measured from the corner circle centre at (radius, radius);
                // clamping to zero treats sub-samples past the centre as inside.
                var fromCenterX = Math.Max(radius - (column + (sampleColumn + 0.5) / Samples), 0);
                var fromCenterY = Math.Max(radius - (row + (sampleRow + 0.5) / Samples), 0);
                if (fromCenterX * fromCenterX + fromCenterY * fromCenterY <= radius * radius) hits++;
            }
        var pixelFromX = Math.Max(radius - column, 0);
        var pixelFromY = Math.Max(radius - row, 0);
        // The pixel's corner nearest the centre decides full coverage, which is what reserves 255
        // for wholly inside pixels.
        if (pixelFromX * pixelFromX + pixelFromY * pixelFromY <= radius * radius) return 255;
        // Partial coverage is capped at 254 so a pixel with every sample inside but an outer
        // corner outside is still treated as rim.
        return (byte)Math.Min(Math.Round(hits * 255.0 / (Samples * Samples)), 254);
    }

    private static uint Premultiplied(uint rgb, byte alpha)
    {
        // Each channel is scaled by alpha/255; red 200 at alpha 128 becomes 100.
        uint Channel(int shift) => (uint)Math.Round(((rgb >> shift) & 255) * alpha / 255.0);
        return ((uint)alpha << 24) | (Channel(16) << 16) | (Channel(8) << 8) | Channel(0);
    }

    private static void Put(uint[] pixels, int width, int height, int x, int y, uint value)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return;
        var index = y * width + x;
        // Only a strictly higher alpha replaces a pixel, so among equal alphas the first island
        // painted wins.
        if (value >> 24 > pixels[index] >> 24) pixels[index] = value;
    }

    /// <summary>How a colour at this alpha and opacity looks once it lies over the colour already there: each of the three channels mixed by the combined coverage.</summary>
    public static uint Over(uint underRgb, byte alpha, byte red, byte green, byte blue, double opacity)
    {
        uint Mix(uint under, byte over, double share) => (uint)Math.Round(over * share + under * (1 - share));
        // Coverage combines alpha and opacity and is clamped to [0, 1]; alpha 255 at opacity 0.5
        // mixes half and half.
        var coverage = Math.Clamp(alpha / 255.0 * opacity, 0, 1);
        return (Mix((underRgb >> 16) & 255, red, coverage) << 16)
             | (Mix((underRgb >> 8) & 255, green, coverage) << 8)
             | Mix(underRgb & 255, blue, coverage);
    }
}
