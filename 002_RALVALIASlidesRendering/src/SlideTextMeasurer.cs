/*
 * Measures text by building a single-use DisplayText from the request and laying it out through
 * TextLayoutEngine with a style cache. The runs are split at newlines into paragraphs. The
 * laid-out lines are then turned into offsets within the concatenated run text, trimmed to
 * MaxLines.
 */
using RALVALIA.Core.Slides.Contracts;
using System.Linq;

namespace RALVALIA.Slides.Rendering;

public static class SlideTextMeasurer
{
	public static MeasureTextResult Measure(MeasureTextRequest request, SlideFontMap? fonts = null)
	{
		ArgumentNullException.ThrowIfNull(request);

		using TextStyleCache cache = new(fonts ?? SlideFontMap.Default);
		DisplayText text = new()
		{
			Insets = new InsetsValue { Left = 0, Top = 0, Right = 0, Bottom = 0 },
			Wrap = request.Width > 0,
		};
		DisplayParagraph paragraph = NewParagraph(request);
		text.Paragraphs.Add(paragraph);

		foreach (MeasureRun run in request.Runs)
		{
			string[] parts = run.Text.Split('\n');
			for (int index = 0; index < parts.Length; index++)
			{
				if (index > 0)
				{
					paragraph = NewParagraph(request);
					text.Paragraphs.Add(paragraph);
				}
				if (parts[index].Length > 0)
				{
					paragraph.Runs.Add(new DisplayRun
					{
						Text = parts[index],
						FontFamily = run.Font.Family,
						FontSize = run.Font.Size,
						FontWeight = run.Font.Weight,
						Italic = run.Font.Italic,
						LetterSpacing = run.Tracking != 0 ? run.Tracking : null,
					});
				}
			}
		}

		// A width of 0 or less turns wrapping off and gives a width wide enough that no line
		// breaks. The huge height keeps the layout from stopping for lack of room.
		double width = request.Width > 0 ? request.Width : 1_000_000;
		TextLayoutResult layout = TextLayoutEngine.Layout(text, width, 1_000_000_000, cache);

		int[] starts = new int[text.Paragraphs.Count];
		int running = 0;
		for (int index = 0; index < text.Paragraphs.Count; index++)
		{
			starts[index] = running;
			// Each paragraph after the first follows a newline, hence the extra 1. For example,
			// "ab\ncd" gives starts 0 and 3.
			running += text.Paragraphs[index].Runs.Sum(run => run.Text.Length) + 1;
		}

		List<MeasuredLine> lines = [];
		bool fits = true;
		foreach (LaidOutLine line in layout.Lines)
		{
			// MaxLines of 0 or less means no limit; any line past the limit sets Fits to false.
			if (request.MaxLines > 0 && lines.Count >= request.MaxLines)
			{
				fits = false;
				break;
			}
			lines.Add(new MeasuredLine
			{
				Start = starts[line.ParagraphIndex] + line.Start,
				Length = line.Length,
				Width = line.Width,
				Baseline = line.Top + line.Baseline,
			});
		}

		// Counts only the lines that were kept, and gives 0 when there are none.
		double height = layout.Lines
			.Where((_, index) => request.MaxLines <= 0 || index < request.MaxLines)
			.Select(line => line.Top + line.Height)
			.DefaultIfEmpty(0)
			.Max();

		return new MeasureTextResult
		{
			Height = height,
			Lines = lines,
			Fits = fits,
			Approx = false,
		};
	}

	public static (double Ascent, double Descent, double Lead) FontMetrics(
		FontRequest font, bool smallCaps = false, SlideFontMap? fonts = null)
	{
		ArgumentNullException.ThrowIfNull(font);

		using TextStyleCache cache = new(fonts ?? SlideFontMap.Default);
		FontStyleResources resources = cache.Get(
			font.Family, smallCaps ? font.Size * 0.8 : font.Size, font.Weight, font.Italic);
		return (resources.Ascent, resources.Descent, resources.Ascent + resources.Leading);
	}

	/// <summary>
	/// A positive LineSpacing is read as a multiple; otherwise spacing is left unset.
	/// </summary>
	private static DisplayParagraph NewParagraph(MeasureTextRequest request) => new()
	{
		Alignment = request.Alignment,
		LineSpacing = request.LineSpacing > 0 ? request.LineSpacing : null,
		LineSpacingIsMultiple = request.LineSpacing > 0,
	};
}
