using System;
using System.Collections.Generic;
using RALVALIA.Core.Library;

namespace RALVALIA.Core.Markup;

/// <summary>A text replacement for editor presentation. The replacement may be
/// empty, which deletes the range.</summary>
public sealed record MarkupEdit(Utf16Range Range, string Replacement, Utf16Range SelectionAfter);

public sealed record MarkupRanges(
	IReadOnlyList<Utf16Range> BoldInner,
	IReadOnlyList<Utf16Range> EmphasisWhole,
	IReadOnlyList<Utf16Range> NoteWhole,
	IReadOnlyList<MarkerSpan> HiddenMarkers,
	bool Plain)
{
	/// <summary>
	/// One shared empty instance with Plain false, standing for text that has no markup ranges.
	/// </summary>
	public static MarkupRanges None { get; } = new(Array.Empty<Utf16Range>(),
		Array.Empty<Utf16Range>(),
		Array.Empty<Utf16Range>(),
		Array.Empty<MarkerSpan>(),
		false);

	/// <summary>Whether a selection touches a styled span and should reveal markers.</summary>
	public static bool Reveals(Utf16Range span, Utf16Range selection)
		=> selection.End >= span.Start && selection.Start <= span.End;
}

/// <summary>
/// Range and Span are kept as separate ranges for each hidden marker.
/// </summary>
public readonly record struct MarkerSpan(Utf16Range Range, Utf16Range Span);
