/*
 * Gathers the commit rows of up to ten session journals in a logs folder that belong to one
 * script. JournalFiles picks the newest journal files by last write time, and Readings hands each
 * file's lines to CommitRows in that order. CommitRows accepts a journal only when a script-start
 * fact matches both the word count and one of the hashes, and then deserializes its
 * positionCommitted lines. The cancel delegate is polled between files and every 256 lines, and a
 * cancelled run returns an empty list, never a partial one. Files that can't be read are skipped.
 */
using System.Text.Json;
namespace RALVALIA.Core.LearnWords;
public sealed class TroubleWordHistory {
	// Journal files are named RALVALIA-sessions*.jsonl; other files in the same
	// folder are not journals.
	public const int MaxFiles = 24, MaxSessions = 10;
	/// <summary>
	/// 24 MiB is 25,165,824 bytes, and a file of exactly that size still qualifies because the
	/// check uses &lt;=.
	/// </summary>
	public const long MaxFileBytes = 24L * 1024 * 1024;
	// The commit fact kind.
	public const string CommitKind = "positionCommitted";
	public TroubleWordHistory(string logsFolder) { this.logsFolder = logsFolder; }
	public IReadOnlyList<IReadOnlyList<TroubleCommitRow>> Readings(IReadOnlySet<string> hashes,
			int wordCount, Func<bool>? isCancelled = null) {
		var doCheckCancelled = isCancelled ?? (() => false);
		// With no hashes or a non-positive word count no journal can match, so this returns before
		// touching the disk.
		if (hashes.Count == 0 || wordCount <= 0) return Array.Empty<IReadOnlyList<TroubleCommitRow>>();
		var sessions = new List<IReadOnlyList<TroubleCommitRow>>();
		foreach (string path in JournalFiles(logsFolder)) {
			if (doCheckCancelled()) return Array.Empty<IReadOnlyList<TroubleCommitRow>>();
			IReadOnlyList<TroubleCommitRow>? rows;
			try {
				// CommitRows materializes the lazy File.ReadLines, so read errors surface inside
				// this try and only skip that file.
				rows = CommitRows(File.ReadLines(path), hashes, wordCount, doCheckCancelled);
			} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException) { continue; }
			// A null result (no match, or cancelled) and an empty row list both add nothing, and
			// only non-empty sessions count toward MaxSessions.
			if (rows is { Count: > 0 }) {
				sessions.Add(rows);
				if (sessions.Count >= MaxSessions) break;
			}
		}
		// This final check throws away any sessions already collected if cancellation came during
		// the last file.
		return doCheckCancelled() ? Array.Empty<IReadOnlyList<TroubleCommitRow>>() : sessions;
	}
	internal static IReadOnlyList<string> JournalFiles(string folder) {
		// Attribute/size only: size-gated files are never opened, and 24 bounds
		// growth; an unopenable journal simply contributes no rows.
		try {
			var entries = new List<(string Path, DateTime Modified)>();
			foreach (string path in Directory.EnumerateFiles(folder))
				if (Path.GetFileName(path).StartsWith("RALVALIA-sessions", StringComparison.Ordinal)
						&& Path.GetExtension(path) == ".jsonl") {
					var info = new FileInfo(path);
					if (info.Length <= MaxFileBytes) entries.Add((path, info.LastWriteTimeUtc));
				}
			// Newest first; with 30 qualifying files, only the 24 most recently written are
			// returned.
			return entries.OrderByDescending(entry => entry.Modified).Take(MaxFiles)
					.Select(entry => entry.Path).ToArray();
		} catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
				or System.Security.SecurityException or NotSupportedException) { return Array.Empty<string>(); }
	}
	// A journal counts only when one of its script-start facts carries the word
	// count and one of the hashes; then its commit rows are returned (null
	// otherwise or when cancelled).
	internal static IReadOnlyList<TroubleCommitRow>? CommitRows(IEnumerable<string> lines,
			IReadOnlySet<string> hashes, int wordCount, Func<bool>? isCancelled = null) {
		var doCheckCancelled = isCancelled ?? (() => false);
		// The lines are walked twice, once for the script match and once for the rows, so a
		// one-shot enumerable is copied into a list first.
		var all = lines as IReadOnlyList<string> ?? lines.ToList();
		// KindOf has already parsed the line, so only valid JSON objects reach this Parse.
		if (!all.Any(line => KindOf(line) is string kind && Array.IndexOf(ScriptKinds, kind) >= 0
				&& JsonDocument.Parse(line) is var document && document.RootElement.TryGetProperty("scriptWordCount", out var count)
				&& count.ValueKind == JsonValueKind.Number && count.GetInt32() == wordCount
				&& document.RootElement.TryGetProperty("scriptHash", out var hash)
				&& hash.ValueKind == JsonValueKind.String && hashes.Contains(hash.GetString()!)))
			return null;
		var rows = new List<TroubleCommitRow>();
		var numLines = 0;
		foreach (string line in all) {
			numLines++;
			// Polls only on every 256th line (256, 512, …) to keep the cost of the check low.
			if (numLines % 256 == 0 && doCheckCancelled()) return null;
			if (KindOf(line) != CommitKind) continue;
			try { if (JsonSerializer.Deserialize<TroubleCommitRow>(line) is { } row) rows.Add(row); }
			catch (JsonException) { } // an invalid row is skipped
		}
		return doCheckCancelled() ? null : rows;
	}
	private static string? KindOf(string line) {
		try {
			using var document = JsonDocument.Parse(line);
			// Yields null for arrays, scalars, a missing kind, or a kind that is not a string.
			return document.RootElement.ValueKind == JsonValueKind.Object
					&& document.RootElement.TryGetProperty("kind", out var kindValue) && kindValue.ValueKind == JsonValueKind.String
				? kindValue.GetString() : null;
		} catch (JsonException) { return null; }
	}
	private string logsFolder;
	/// <summary>
	/// A fact of either kind counts as a script-start fact.
	/// </summary>
	private static readonly string[] ScriptKinds = ["scriptLoaded", "sessionStarted"];
}
