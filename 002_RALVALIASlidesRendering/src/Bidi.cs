using System.Globalization;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// Resolves bidirectional levels for one paragraph of UTF-16 text with a reduced class set: no
/// explicit embeddings, isolates or bracket pairs, and surrogate halves classified one code unit at
/// a time.
/// </summary>
internal static class Bidi
{
	private enum Kind : byte
	{
		L, R, AL, EN, AN, ES, ET, CS, NSM, ON,
	}

	/// <summary>
	/// Returns one level per char, or null for empty text and for a left-to-right paragraph with no
	/// R, AL or AN character, so callers treat null as "all level zero".
	/// </summary>
	public static byte[]? ResolveLevels(string text, bool baseRightToLeft)
	{
		int length = text.Length;
		if (length == 0)
		{
			return null;
		}

		Kind[] kinds = new Kind[length];
		// Despite the name, this turns true as soon as one right-to-left or Arabic-number
		// character appears.
		bool allRightToLeft = false;
		for (int index = 0; index < length; index++)
		{
			kinds[index] = Classify(text[index]);
			if (kinds[index] is Kind.R or Kind.AL or Kind.AN)
			{
				allRightToLeft = true;
			}
		}

		if (!allRightToLeft && !baseRightToLeft)
		{
			return null;
		}

		Kind sos = baseRightToLeft ? Kind.R : Kind.L;

		// Rule W1: a nonspacing mark takes the direction of its base. A mark
		// opening the paragraph takes the paragraph's (sos) rather than
		// falling to ON and being folded into neutral resolution below.
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] == Kind.NSM)
			{
				// A chain of marks copies the same resolved kind forward, since each reads the
				// already rewritten slot before it.
				kinds[index] = index == 0 ? sos : kinds[index - 1];
			}
		}

		// Rule W2: in a right-to-left context a European digit becomes an
		// Arabic digit.
		Kind last = sos;
		for (int index = 0; index < length; index++)
		{
			// Only strong kinds move the context; digits after a Hebrew letter stay EN because W2
			// looks for AL alone.
			if (kinds[index] is Kind.L or Kind.R or Kind.AL)
			{
				last = kinds[index];
			}
			else if (kinds[index] == Kind.EN && last == Kind.AL)
			{
				kinds[index] = Kind.AN;
			}
		}

		// Rule W3
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] == Kind.AL)
			{
				kinds[index] = Kind.R;
			}
		}

		// Rule W4
		for (int index = 1; index < length - 1; index++)
		{
			if (kinds[index] == Kind.ES && kinds[index - 1] == Kind.EN && kinds[index + 1] == Kind.EN)
			{
				kinds[index] = Kind.EN;
			}
			else if (kinds[index] == Kind.CS
				&& kinds[index - 1] == kinds[index + 1]
				&& kinds[index - 1] is Kind.EN or Kind.AN)
			{
				kinds[index] = kinds[index - 1];
			}
		}

		// Rule W5: a run of terminators adjacent to a European number is that number
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] != Kind.ET)
			{
				continue;
			}
			// A whole run of terminators is judged together, so "$$5" turns both dollars into EN.
			int run = index;
			while (run < length && kinds[run] == Kind.ET)
			{
				run++;
			}
			if ((index > 0 && kinds[index - 1] == Kind.EN) || (run < length && kinds[run] == Kind.EN))
			{
				for (int fill = index; fill < run; fill++)
				{
					kinds[fill] = Kind.EN;
				}
			}
			// Skips past the run just handled; the loop's own increment lands on the first char
			// after it.
			index = run - 1;
		}

		// Rule W6: the remaining stray separators and terminators are neutrals
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] is Kind.ES or Kind.ET or Kind.CS)
			{
				kinds[index] = Kind.ON;
			}
		}

		// Rule W7
		last = sos;
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] is Kind.L or Kind.R)
			{
				last = kinds[index];
			}
			else if (kinds[index] == Kind.EN && last == Kind.L)
			{
				kinds[index] = Kind.L;
			}
		}

		// Rules N1 and N2, bracket pairs elided. Runs of neutrals settle by their
		// strong neighbours, sos and eos standing for the paragraph edges.
		Kind eos = baseRightToLeft ? Kind.R : Kind.L;
		for (int index = 0; index < length; index++)
		{
			if (kinds[index] != Kind.ON)
			{
				continue;
			}
			int run = index;
			while (run < length && kinds[run] == Kind.ON)
			{
				run++;
			}
			// Numbers count as right-to-left neighbours here, so a neutral between an R letter and
			// a digit settles to R.
			Kind before = index == 0 ? sos : Direction(kinds[index - 1]);
			Kind after = run == length ? eos : Direction(kinds[run]);
			// Neutrals whose neighbours disagree take the paragraph direction. Example: in a
			// left-to-right paragraph, "a - א" resolves the spaces and dash to L.
			Kind resolved = before == after ? before : sos;
			for (int fill = index; fill < run; fill++)
			{
				kinds[fill] = resolved;
			}
			index = run - 1;
		}

		// Rules I1 and I2: levels from the resolved kinds, numbers at a level of two
		byte[] levels = new byte[length];
		for (int index = 0; index < length; index++)
		{
			// In a right-to-left paragraph, L and numbers both go to level two and R to level one;
			// in a left-to-right paragraph L is zero, R one, and numbers two.
			levels[index] = baseRightToLeft
				? (byte)(kinds[index] == Kind.R ? 1 : 2)
				: (byte)(kinds[index] switch
				{
					Kind.L => 0,
					Kind.R => 1,
					_ => 2,
				});
		}

		return levels;
	}

	// UAX #9 rule L2, by level from the deepest down to the lowest odd one
	// present.
	public static void Reorder<T>(List<(T Value, int Level)> runs)
	{
		// Empty and single-run lists need no reordering.
		if (runs.Count < 2)
		{
			return;
		}

		int deepest = 0;
		int lowestOdd = int.MaxValue;
		foreach ((_, int level) in runs)
		{
			deepest = Math.Max(deepest, level);
			if ((level & 1) == 1)
			{
				lowestOdd = Math.Min(lowestOdd, level);
			}
		}

		// With no odd level present, lowestOdd stays at int.MaxValue and no pass runs, so all-even
		// input keeps its order.
		for (int level = deepest; level >= lowestOdd && level > 0; level--)
		{
			int index = 0;
			while (index < runs.Count)
			{
				if (runs[index].Level < level)
				{
					index++;
					continue;
				}
				int after = index;
				while (after < runs.Count && runs[after].Level >= level)
				{
					after++;
				}
				runs.Reverse(index, after - index);
				index = after;
			}
		}
	}

	private static Kind Direction(Kind kind)
	{
		// EN and AN count as right-to-left for neutral resolution.
		return kind == Kind.L ? Kind.L : Kind.R;
	}

	private static Kind Classify(char character)
	{
		int code = character;

		if (code is >= '0' and <= '9')
		{
			return Kind.EN;
		}
		// Below 0x80, only ASCII letters are strong; the listed punctuation feeds the number rules
		// and everything else is neutral.
		if (code < 0x80)
		{
			return char.IsAsciiLetter(character)
				? Kind.L
				: character switch
				{
					'+' or '-' => Kind.ES,
					'#' or '%' or '$' => Kind.ET,
					',' or '.' or '/' or ':' => Kind.CS,
					_ => Kind.ON,
				};
		}
		// The directional marks are checked before the category test because they are format
		// characters, not marks.
		if (code == 0x200E)
		{
			return Kind.L;
		}
		if (code == 0x200F)
		{
			return Kind.R;
		}
		if (code == 0x061C)
		{
			return Kind.AL;
		}
		UnicodeCategory category = char.GetUnicodeCategory(character);
		if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark)
		{
			return Kind.NSM;
		}
		// The AN test comes before the broad Arabic range below, so these code points never fall
		// into AL.
		if ((code >= 0x0660 && code <= 0x0669)
			|| code is 0x066B or 0x066C
			|| (code >= 0x0600 && code <= 0x0605)
			|| code == 0x06DD)
		{
			return Kind.AN;
		}
		if (code >= 0x06F0 && code <= 0x06F9)
		{
			return Kind.EN;
		}
		if (code is 0x00A0 or 0x060C or 0x202F or 0x2044)
		{
			return Kind.CS;
		}
		if (code == 0x2212)
		{
			return Kind.ES;
		}
		if ((code >= 0x00A2 && code <= 0x00A5)
			|| code == 0x00B0
			|| (code >= 0x2030 && code <= 0x2034)
			|| (code >= 0x20A0 && code <= 0x20CF))
		{
			return Kind.ET;
		}
		// R is tested before AL because the ranges border each other at 0x07C0.
		if ((code >= 0x0590 && code <= 0x05FF)
			|| (code >= 0x07C0 && code <= 0x085F)
			|| (code >= 0xFB1D && code <= 0xFB4F))
		{
			return Kind.R;
		}
		if ((code >= 0x0600 && code <= 0x07BF)
			|| (code >= 0x0860 && code <= 0x08FF)
			|| (code >= 0xFB50 && code <= 0xFDFF)
			|| (code >= 0xFE70 && code <= 0xFEFF))
		{
			return Kind.AL;
		}
		// Letters outside the listed scripts default to L; every remaining non-letter becomes a
		// neutral.
		return char.IsLetter(character) ? Kind.L : Kind.ON;
	}
}
