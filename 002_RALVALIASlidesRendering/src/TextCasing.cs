using System.Buffers;
using System.Globalization;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Slides.Rendering;

internal static class TextCasing
{
	/// <summary>
	/// Falls back to invariant casing when the platform lacks Turkish culture data.
	/// </summary>
	private static readonly CultureInfo Turkish = TurkishCulture();

	private static CultureInfo TurkishCulture()
	{
		try
		{
			return CultureInfo.GetCultureInfo("tr-TR");
		}
		catch (CultureNotFoundException)
		{
			return CultureInfo.InvariantCulture;
		}
	}

	// Letters that mark a text as Turkish: dotless i, dotted capital I, soft g
	// and s cedilla, each in both cases. One call, not a Contains scan per letter.
	private static readonly SearchValues<char> TurkishOnlyLetters = SearchValues.Create("ıİğĞşŞ");

	/// <summary>
	/// True only for a non-empty text holding at least one of those letters.
	/// </summary>
	public static bool HoldsTurkishLetter(string text)
	{
		return !string.IsNullOrEmpty(text) && text.AsSpan().IndexOfAny(TurkishOnlyLetters) >= 0;
	}

	// Turkish casing where any text holds one of those letters, invariant
	// casing otherwise.
	public static CultureInfo CultureFor(IEnumerable<string> texts)
	{
		// One Turkish letter anywhere switches the whole set of texts, so dotless and dotted i
		// case properly across runs.
		return texts.Any(HoldsTurkishLetter)
			? Turkish
			: CultureInfo.InvariantCulture;
	}

	public static CultureInfo CultureFor(DisplayText text) => CultureFor(text.Paragraphs.SelectMany(paragraph => paragraph.Runs).Select(run => run.Text));

	public static string Upper(string text, CultureInfo culture) => text.ToUpper(culture);

	public static char Upper(char character, CultureInfo culture) => char.ToUpper(character, culture);
}
