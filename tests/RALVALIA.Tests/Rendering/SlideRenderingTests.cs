/*
 * Tests the SkiaSharp slide renderer and the text measurer. Slide places one element on a white
 * 200×100 slide. Text builds an 80-high text frame at (10, 10) with no insets and black 12-point
 * text. Ink returns the bounds of the dark pixels in a bitmap. The render tests check pixel
 * colours or ink bounds at a chosen output width, and the measure test checks where lines break
 * and how MaxLines caps them.
 */
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Slides.Rendering;
using SkiaSharp;

namespace RALVALIA.Tests.Rendering;

public class SlideRenderingTests
{
    static DisplayList Slide(DisplayElement element) => new()
    {
        SlideId = "s1", Width = 200, Height = 100,
        Background = new DisplayFill { Color = new ColorValue { Hex = "FFFFFF" } },
        Elements = [element],
    };

    static DisplayElement Text(double width, string text) => new()
    {
        Id = "t", Kind = "text", Frame = new RectValue { X = 10, Y = 10, Width = width, Height = 80 },
        Text = new DisplayText
        {
            Insets = new InsetsValue { Left = 0, Top = 0, Right = 0, Bottom = 0 },
            Paragraphs = [new DisplayParagraph { Runs = [new DisplayRun { Text = text, FontSize = 12, Color = new ColorValue { Hex = "000000" } }] }],
        },
    };

    /// <summary>Rows and columns (slide units at scale 1) that hold dark ink.</summary>
    static (int Top, int Bottom, int Right) Ink(SKBitmap bitmap)
    {
        // If no pixel is dark, top stays int.MaxValue and both bottom and right stay -1.
        int top = int.MaxValue, bottom = -1, right = -1;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).Red < 128)
                {
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                    right = Math.Max(right, x);
                }
        return (top, bottom, right);
    }

    [Fact]
    public void FilledShapeDrawsItsColourWhereItStands()
    {
        var shape = new DisplayElement
        {
            Id = "r", Kind = "path", Frame = new RectValue { X = 20, Y = 20, Width = 60, Height = 40 },
            Paths = [new DisplayPath { D = "M0 0 L60 0 L60 40 L0 40 Z", Stroked = false, Fill = new DisplayFill { Color = new ColorValue { Hex = "FF0000" } } }],
        };
        // Rendering at width 400 doubles the 200-wide slide, so the bitmap is 200 high and the red
        // rectangle covers x 40–160 and y 40–120. Pixel (100, 80) lies inside it, (170, 80) lies
        // to its right, and (100, 130) lies below it.
        using var bitmap = new SlideRenderer().RenderToBitmap(Slide(shape), 400);

        Assert.Equal(200, bitmap.Height);
        Assert.Equal(new SKColor(255, 0, 0), bitmap.GetPixel(100, 80));
        Assert.Equal(SKColors.White, bitmap.GetPixel(170, 80));
        Assert.Equal(SKColors.White, bitmap.GetPixel(100, 130));
    }

    [Fact]
    public void TextWrapsToTheWidthItWasGiven()
    {
        const string words = "one two three four five six";
        using var renderer = new SlideRenderer();
        // Rendering at width 200 gives scale 1, so bitmap pixels are slide units. The 180-wide
        // frame has room for the words on one line, while the 60-wide frame does not.
        using var wide = renderer.RenderToBitmap(Slide(Text(180, words)), 200);
        using var narrow = renderer.RenderToBitmap(Slide(Text(60, words)), 200);

        var line = Ink(wide);
        var wrapped = Ink(narrow);
        // A single line of 12-point text is at most 16 pixels tall.
        Assert.InRange(line.Bottom - line.Top, 1, 16);
        // Ink more than two lines of 12 points tall shows that the words wrapped.
        Assert.True(wrapped.Bottom - wrapped.Top > 2 * 12, "the narrow frame breaks the words onto further lines");
        // The narrow frame spans x 10 to 70, and the wrapped ink must stay inside it.
        Assert.InRange(wrapped.Right, 11, 70);
        // The wide render's ink passes x 70, so the narrow result comes from wrapping and not from
        // shorter text.
        Assert.True(line.Right > 70);
    }

    [Fact]
    public void JustifiedTextReachesTheRightEdgeOfItsFrame()
    {
        // The frame spans x 10 to 110, and the long final word forces a second line.
        var text = Text(100, "aa bb cccccccccccc");
        text.Text!.Paragraphs[0].Alignment = "justify";
        using var bitmap = new SlideRenderer().RenderToBitmap(Slide(text), 200);

        // The first line, "aa bb", is spread to the frame's right edge at x = 110; the last line is not.
        Assert.InRange(Ink(bitmap).Right, 104, 110);
    }

    [Fact]
    public void MeasureBreaksLinesAtWordsWithinTheWidth()
    {
        const string text = "alpha beta gamma delta\nepsilon";
        // A local function builds the same request, differing only in MaxLines.
        static MeasureTextRequest Request(int maxLines) => new()
        {
            Runs = [new MeasureRun { Text = text, Font = new FontRequest { Family = "Arial", Size = 20 } }],
            Width = 120,
            MaxLines = maxLines,
        };

        // With MaxLines 0, the test expects the text to fit over three or more lines.
        var result = SlideTextMeasurer.Measure(Request(0));

        Assert.True(result.Fits);
        Assert.True(result.Lines.Count >= 3);
        Assert.All(result.Lines, line =>
        {
            Assert.True(line.Width <= 120);
            // Every line begins at the start of the text or right after a space or newline, so no
            // word is split.
            Assert.True(line.Start == 0 || text[line.Start - 1] is ' ' or '\n', $"line starts mid-word at {line.Start}");
        });
        // The newline puts "epsilon" at the start of the last line.
        Assert.Equal(text.IndexOf("epsilon"), result.Lines[^1].Start);
        // The total height reaches below the baseline of the last line.
        Assert.True(result.Height > result.Lines[^1].Baseline);

        // With a cap of two lines, the result reports that the text does not fit and returns
        // exactly two lines.
        var capped = SlideTextMeasurer.Measure(Request(2));
        Assert.False(capped.Fits);
        Assert.Equal(2, capped.Lines.Count);
    }
}
