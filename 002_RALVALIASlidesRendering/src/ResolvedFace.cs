/*
 * Holds the typeface chosen for a request, with the family actually used and flags saying the face
 * lacks the requested slant or weight.
 */
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

public sealed class ResolvedFace
{
	public ResolvedFace(SKTypeface typeface, string family, bool syntheticItalic, bool syntheticBold)
	{
		Typeface = typeface;
		Family = family;
		SyntheticItalic = syntheticItalic;
		SyntheticBold = syntheticBold;
	}

	public SKTypeface Typeface { get; }

	public string Family { get; }

	public bool SyntheticItalic { get; }

	public bool SyntheticBold { get; }
}
