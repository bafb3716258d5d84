/*
 * Holds the mutable results of text layout: positioned fragments, grouped into lines, and the
 * lines with column geometry for the whole block.
 */
namespace RALVALIA.Slides.Rendering;

internal sealed class TextFragment(string text, TextRunStyle style, double x, double width, int start = -1, bool rightToLeft = false)
{
	public string Text { get; } = text;

	public TextRunStyle Style { get; } = style;

	public double X { get; set; } = x;

	public double Width { get; } = width;

	/// <summary>
	/// -1 when the fragment is not tied to a source offset.
	/// </summary>
	public int Start { get; } = start;

	public bool RightToLeft { get; } = rightToLeft;
}

internal sealed class LaidOutLine
{
	public List<TextFragment> Fragments { get; } = [];

	public int Column { get; set; }

	public double Top { get; set; }

	public double Height { get; set; }

	public double Baseline { get; set; }

	public double Left { get; set; }

	public double Width { get; set; }

	public int ParagraphIndex { get; set; }

	public int Start { get; set; }

	public int Length { get; set; }
}

internal sealed class TextLayoutResult(int columnCount, double columnWidth, double columnSpacing)
{
	public List<LaidOutLine> Lines { get; } = [];

	public int ColumnCount { get; } = columnCount;

	public double ColumnWidth { get; } = columnWidth;

	public double ColumnSpacing { get; } = columnSpacing;

	/// <summary>
	/// Has one slot for each column, fixed when the result is created.
	/// </summary>
	public double[] UsedHeight { get; } = new double[columnCount];

	public bool Overflows { get; set; }
}
