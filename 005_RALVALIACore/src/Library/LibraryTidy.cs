using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RALVALIA.Core.Library;

/// <summary>
/// Default titles in the library: recognising a numbered default title and
/// choosing the title a new script starts with.
/// </summary>
public static class LibraryTidy
{
	/// <summary>The base titles a numbered default title may start with.</summary>
	static readonly string[] BaseTitles = { "New Script", "Yeni Script" };

	/// <summary>Whether <paramref name="title"/> is a numbered default: a base
	/// title, one space, and a decimal number of 2 or greater without leading
	/// zeros.</summary>
	public static bool IsNumberedDefault(string title)
	{
		// The title is trimmed, so " New Script 3 " counts the same as "New Script 3".
		string trimmed = title.Trim();
		int separator = trimmed.LastIndexOf(' ');
		if (separator < 0) return false;

		ReadOnlySpan<char> number = trimmed.AsSpan(separator + 1);
		// Leading zeros are refused, so "New Script 02" is not a numbered default while "New
		// Script 2" is.
		if (number.Length is 0 || number[0] is '0') return false;
		foreach (char digit in number)
			if (digit is < '0' or > '9') return false;

		// Digits that overflow int fail TryParse, so an overlong number is simply not a default; 0
		// and 1 are refused by the value check.
		if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 2)
			return false;

		// Only the text before the last space is compared, and ordinally, so the base must match
		// exactly, case included.
		return BaseTitles.Contains(trimmed[..separator], StringComparer.Ordinal);
	}

	/// <summary>The name a new script starts with: the base title, or the base
	/// followed by the smallest number (2 and up) no other script carries.</summary>
	public static string NewTitle(IEnumerable<string> taken)
	{
		// Taken titles are trimmed the same way as in IsNumberedDefault, so a title with stray
		// spaces still occupies its name.
		HashSet<string> titles = taken.Select(title => title.Trim()).ToHashSet(StringComparer.Ordinal);
		if (!titles.Contains("New Script")) return "New Script";

		// Numbering starts at 2 because the bare base title stands for the first; with "New
		// Script" and "New Script 2" taken, the result is "New Script 3".
		int number = 2;
		while (titles.Contains("New Script " + number.ToString(CultureInfo.InvariantCulture))) number++;
		return "New Script " + number.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>An untouched scratch buffer: no body, not pinned, no typed title.</summary>
	public static bool IsUntouched(ScriptRecord script)
		=> script.Content.Length is 0 && !script.IsPinned && script.TypedTitle is null && LibraryOrder.IsDefaultTitle(script.Title);
}
