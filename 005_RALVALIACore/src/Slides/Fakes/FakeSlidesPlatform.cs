using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Fakes;

/// <summary>Deterministic approximate text measurement so layout tests stay stable.</summary>
public sealed class FakeSlidesPlatform : ISlidesPlatform
{
    /// <inheritdoc />
    public MeasureTextResult MeasureText(MeasureTextRequest request)
    {
        MeasureCalls++;
        // Only the first run's size counts; with no runs the size is 28.
        var size = request.Runs.Count > 0 ? request.Runs[0].Font.Size : 28;
        var text = string.Concat(request.Runs.Select(run => run.Text));
        var result = new MeasureTextResult { Approx = true };
        var lineHeight = size * 1.2;
        // At size 20 in a width of 300, each line holds 300 / 10 = 30 characters. A width of zero
        // or less means no wrapping.
        var perLine = request.Width > 0 ? Math.Max(1, (int)(request.Width / (size * 0.5))) : int.MaxValue;
        var start = 0;
        // The loop runs at least once, so empty text still yields one empty line.
        while (start < text.Length || result.Lines.Count == 0)
        {
            var length = Math.Min(perLine, text.Length - start);
            result.Lines.Add(new MeasuredLine
            {
                Start = start,
                Length = length,
                Width = length * size * 0.5,
                Baseline = result.Lines.Count * lineHeight + size * 0.95
            });
            // At least one is added so the loop always advances.
            start += Math.Max(1, length);
            if (start >= text.Length)
                break;
        }
        // Height is computed before truncation, so it reflects every wrapped line even when
        // MaxLines cuts the list.
        result.Height = result.Lines.Count * lineHeight;
        if (request.MaxLines > 0 && result.Lines.Count > request.MaxLines)
        {
            result.Fits = false;
            result.Lines.RemoveRange(request.MaxLines, result.Lines.Count - request.MaxLines);
        }
        return result;
    }

    /// <inheritdoc />
    public ImageInfoResult ImageInfo(ImageInfoRequest request) =>
        new() { Width = 1280, Height = 720, Format = "png", HasAlpha = false };

    /// <inheritdoc />
    public byte[]? Rasterize(RasterizeRequest request) => null;

    /// <summary>How many times the engine asked this stub for a measurement.</summary>
    public int MeasureCalls { get; private set; }
}
