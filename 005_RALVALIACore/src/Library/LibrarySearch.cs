using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RALVALIA.Core.Library;

/// <summary>
/// Search over the library's scripts by their folded text.
///
/// Every change to a script produces a fresh record, so identity alone cannot
/// key the cache. Each entry keeps the revision and title it was folded from as
/// well, and a script whose id, revision and title all match is answered from
/// the cache without folding its body again. Once the cache holds more than
/// twice as many entries as there are scripts (and more than 64), the entries of
/// scripts no longer present are pruned.
///
/// Matching is ordinal byte comparison of the folded UTF-8 text.
/// </summary>
public sealed class LibrarySearch
{
	readonly ITextServices _text;
	readonly Dictionary<Guid, Entry> _entries;

	public LibrarySearch(ITextServices text)
	{
		_text = text;
		_entries = new Dictionary<Guid, Entry>();
	}

	/// <summary>The scripts whose title or body contains <paramref name="query"/>;
	/// all of them for an empty query.</summary>
	public IReadOnlyList<ScriptRecord> Filter(
		IReadOnlyList<ScriptRecord> scripts, string query)
	{
		// An empty query returns the input list itself rather than a copy, so callers see the same
		// instance back.
		if (query.Length is 0) return scripts;

		byte[] needle = Encoding.UTF8.GetBytes(_text.Fold(query));
		// A query that folds to nothing would match every script by the usual rule, but Contains
		// rejects an empty needle, so the unfiltered list is returned here instead.
		if (needle.Length is 0) return scripts;

		// Pruning runs only past the threshold; with 10 scripts that is above 64 entries, with 100
		// scripts above 200.
		if (_entries.Count > Math.Max(64, scripts.Count * 2)) Prune(scripts);

		List<ScriptRecord> matches = new();
		foreach (ScriptRecord script in scripts)
			if (Contains(FoldedFor(script), needle)) matches.Add(script);
		return matches;
	}

	/// <summary>Whether <paramref name="needle"/> occurs anywhere in
	/// <paramref name="haystack"/>, by ordinal byte comparison. An empty needle
	/// never matches.</summary>
	public static bool Contains(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle)
		=> needle.Length > 0 && needle.Length <= haystack.Length &&
			haystack.IndexOf(needle) >= 0;

	byte[] FoldedFor(ScriptRecord script)
	{
		// The revision alone does not cover renames, so the title is compared too before the
		// cached bytes are reused.
		if (_entries.TryGetValue(script.Id, out Entry entry) &&
			entry.Revision == script.ContentRevision && entry.Title == script.Title)
			return entry.Folded;

		// The title is folded together with the body, so a query matches either.
		byte[] folded = Encoding.UTF8.GetBytes(
			_text.Fold(script.Title + '\n' + script.Content));
		// Overwrites the stale entry for this id, so edits do not grow the cache; only removed
		// scripts leave entries behind until Prune.
		_entries[script.Id] = new Entry(script.ContentRevision, script.Title, folded);
		return folded;
	}

	void Prune(IReadOnlyList<ScriptRecord> keeping)
	{
		HashSet<Guid> live = keeping.Select(script => script.Id).ToHashSet();
		// The keys are copied into a list first because removing from a dictionary while
		// enumerating its keys throws.
		foreach (Guid id in _entries.Keys.Where(id => !live.Contains(id)).ToList())
			_entries.Remove(id);
	}

	readonly record struct Entry(Guid Revision, string Title, byte[] Folded);
}
