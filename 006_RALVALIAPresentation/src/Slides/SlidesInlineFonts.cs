namespace RALVALIA.Presentation.Slides;

/// <summary>Resolves the family the editor submits for a selected run.</summary>
/// <remarks>
/// Keeps the authored name unless a different, non-empty native name was
/// reported; only then is that native name substituted.
/// </remarks>
public static class SlidesInlineFonts
{
	/// <summary>
	/// The comparison ignores case, so a native name that differs only in case keeps the authored
	/// name.
	/// </summary>
	public static string StoredFamily(
		string authoredFamily, string displayedFamily, string nativeFamily)
		=> !string.IsNullOrWhiteSpace(nativeFamily) &&
			!string.Equals(nativeFamily, displayedFamily, StringComparison.OrdinalIgnoreCase)
				? nativeFamily : authoredFamily;
}
