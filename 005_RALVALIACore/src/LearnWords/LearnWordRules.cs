using System.Globalization;
using System.Text;
namespace RALVALIA.Core.LearnWords;
public sealed record LearnWordToken(int Index, string Original, bool IsProperNoun = false);
public sealed record UnknownWord(string Fold, string Word, IReadOnlyList<int> Indices, bool IsProperNoun);
public static class LearnWordRules {
	public const int CardLimit = 12, MaxSpellings = 8, MaxSpellingLength = 64;
	// Token joiners: hyphens and dashes, soft hyphen, minus, slashes, underscore.
	private const string Joiners = "-‐‑‒–—―−/⁄_";
	// Orthographic fold: decompose, keep only letters and digits (dropping marks),
	// lowercase invariantly with dotless i as i, then recompose.
	public static string Fold(string text) {
		var sb = new StringBuilder();
		foreach (var c in text.Normalize(NormalizationForm.FormD).EnumerateRunes())
			if (Rune.IsLetterOrDigit(c)) sb.Append(c.Value == 305 ? new Rune('i') : Rune.ToLowerInvariant(c));
		return sb.ToString().Normalize(NormalizationForm.FormC);
	}
	// Curly single quotes become straight, the text is composed, then leading and
	// trailing runes that are neither letters nor digits are trimmed.
	public static string Surface(string text) {
		var runes = text.Replace('’', '\'').Replace('‘', '\'')
				.Normalize(NormalizationForm.FormC).EnumerateRunes().ToArray();
		int start = 0, end = runes.Length;
		while (start < end && !Rune.IsLetterOrDigit(runes[start])) start++;
		while (end > start && !Rune.IsLetterOrDigit(runes[end - 1])) end--;
		return string.Concat(runes[start..end].Select(r => r.ToString()));
	}
	// Split a token at the joiners and keep the trimmed pieces that fold to
	// something; apostrophes do not split.
	public static IReadOnlyList<string> Parts(string original) =>
		original.Split(Joiners.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
			.Select(Surface).Where(p => Fold(p).Length > 0).ToArray();
	/// <summary>
	/// Counts letter-numbers and other numbers (such as Roman numerals and superscripts) as digits,
	/// not just decimal digits.
	/// </summary>
	public static bool HasDigit(string text) => text.EnumerateRunes().Any(r => {
		var unicodeCategory = Rune.GetUnicodeCategory(r);
		return unicodeCategory is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
	});
	// The unknown-card candidate for one token fragment, or null when the
	// fragment is not a nameable lexeme at all (empty fold, single character,
	// carries a digit, already known, or is the possessive of a known base).
	public static string? CandidateFold(string part, Func<string, bool> isKnown) {
		string folded = Fold(part);
		if (folded.Length < 2 || HasDigit(part) || isKnown(folded)) return null;
		// A possessive is dropped only when its base is known; for example "Anna's" folds to
		// "annas", and if "anna" is known, no card is made.
		if (Surface(part).EndsWith("'s", StringComparison.Ordinal) && folded.EndsWith('s')
				&& folded.Length >= 3 && isKnown(folded[..^1])) return null;
		return folded;
	}
	// The unknown words of a session, one per fold with the token indices it
	// occurs at, proper nouns first. Tokens before excludedPrefix and aliased
	// tokens are skipped.
	public static IReadOnlyList<UnknownWord> Unknown(IReadOnlyList<LearnWordToken> tokens,
			int excludedPrefix, IReadOnlySet<int> aliased, Func<string, bool> isKnown) {
		var byFold = new Dictionary<string, (string Word, List<int> Indices, bool IsProperNoun)>(StringComparer.Ordinal);
		foreach (var t in tokens.Where(t => t.Index >= Math.Max(0, excludedPrefix)
				&& !aliased.Contains(t.Index)))
			foreach (var part in Parts(t.Original))
				if (CandidateFold(part, isKnown) is { } fold) {
					if (byFold.TryGetValue(fold, out var unknownWord)) {
						// Compares with the last index only, which relies on tokens arriving in
						// index order, so that two parts of one token record that index once.
						if (unknownWord.Indices[^1] != t.Index) unknownWord.Indices.Add(t.Index);
					} else byFold[fold] = (part, [t.Index], t.IsProperNoun);
				}
		return byFold.Select(e => new UnknownWord(e.Key, e.Value.Word, e.Value.Indices,
			e.Value.IsProperNoun)).OrderByDescending(w => w.IsProperNoun).ToArray();
	}
	// Re-spell the part inside the multi-part original: the matching part uses
	// the given spelling, other parts their learned spelling or their original
	// spelling lowercased; the spoken form is cut to 64 text elements, dropping
	// trailing parts first.
	public static string SpokenForm(string original, string partFold, string spelling,
			Func<string, string?> learned) {
		var parts = Parts(original);
		// A token with fewer than two parts is spoken as the spelling alone.
		if (parts.Count < 2) return spelling;
		string spoken = string.Join(' ', parts.Select(p => Fold(p) == partFold ? spelling
			: (learned(Fold(p)) ?? p.ToLowerInvariant())));
		// Drops whole trailing words while over 64 text elements; a single word that is still too
		// long is then cut at 64 text elements.
		while (new StringInfo(spoken).LengthInTextElements > MaxSpellingLength && spoken.LastIndexOf(' ') is >= 0 and var lastSpace)
			spoken = spoken[..lastSpace];
		if (new StringInfo(spoken).LengthInTextElements > MaxSpellingLength)
			spoken = new StringInfo(spoken).SubstringByTextElements(0, MaxSpellingLength);
		return spoken;
	}
	// Add-unique-with-cap: existing order first, dedupe by fold, keep the last
	// eight.
	public static IReadOnlyList<string> Merge(IEnumerable<string> existing, IEnumerable<string> fresh) {
		var list = existing.ToList();
		foreach (string spelling in fresh)
			if (!list.Any(s => Fold(s) == Fold(spelling))) list.Add(spelling);
		// Keeps the newest eight; for example six existing plus four fresh unique spellings leave
		// the last eight, so the two oldest are dropped.
		return list.TakeLast(MaxSpellings).ToArray();
	}
	// Field normalization: trim every raw comma piece, drop empties, then cap at
	// the first three spellings.
	public static IReadOnlyList<string> TypedSpellings(string text) =>
		text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Take(3).ToArray();
}
