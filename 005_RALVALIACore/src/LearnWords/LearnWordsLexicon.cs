using System.Security.Cryptography;
using System.Text;
namespace RALVALIA.Core.LearnWords;
/// <summary>
/// Builds the set of folded words that the bundled pronunciation dictionary covers.
/// </summary>
public static class LearnWordsLexicon {
	// SHA-256 of the bundled pronunciation dictionary; a missing or different
	// file yields no word set instead of a wrong one.
	public const string Digest = "81917843c7f44ce2b094ac63873c2c7a4cf802040792c455ba3ca406891c3d22";
	// The bundled word set, loaded once from the file beside the assembly.
	public static IReadOnlySet<string> Keys => Bundled.Value;
	// The verified word set: null when the file is missing, unreadable or its
	// SHA-256 differs from Digest. Each entry head, without its "(n)" variant
	// marker, is folded; comment lines are skipped.
	public static IReadOnlySet<string>? Read(string path) {
		try {
			if (!File.Exists(path)) return null;
			byte[] bytes = File.ReadAllBytes(path);
			// The digest is checked before any parsing, so an edited file never feeds partly into
			// the set.
			if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), Digest, StringComparison.Ordinal))
				 return null;
			var set = new HashSet<string>(StringComparer.Ordinal);
			foreach (string raw in Encoding.UTF8.GetString(bytes).Split('\n')) {
				if (raw.StartsWith(";;;", StringComparison.Ordinal)) continue;
				int split = raw.IndexOfAny([' ', '\t']);
				// Lines without a separator after a non-empty head carry no entry.
				if (split <= 0) continue;
				string head = raw[..split], clause = head;
				int state = clause.IndexOf('(');
				// Strips a variant marker, so "word(2)" folds the same as "word".
				if (state >= 0) clause = clause[..state];
				string fold = LearnWordRules.Fold(clause);
				if (fold.Length > 0) set.Add(fold);
			}
			return set;
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
	}
	/// <summary>
	/// Read once, on first use; a failed verification stays null for the whole process.
	/// </summary>
	private static readonly Lazy<IReadOnlySet<string>> Bundled = new(() =>
		Read(Path.Combine(AppContext.BaseDirectory, "ScriptPronunciationCMUDict.txt")));
}
