using System.IO;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

namespace RALVALIA.Core.Diagnostics;

// split by concern (storage, send); one type to construct and hold
public sealed partial class CrashReports
{

	/// every pending file still due, in name order, with how many tries it has failed
	private List<(string File, int Attempts)> DueFiles(CrashReportState state)
	{
		var now = _clock.GetUtcNow();
		var due = new List<(string, int)>();
		foreach (var file in Pending())
		{
			// never failed before, or the back-off has elapsed
			if (!state.Attempts.TryGetValue(file, out var note)) due.Add((file, 0));
			else if (note.Next <= now) due.Add((file, note.Attempts));
		}
		return due;
	}

	private bool OverDailyCap(CrashReportState state)
	{
		var since = _clock.GetUtcNow() - TimeSpan.FromHours(24);
		// A rolling 24-hour window, not a calendar day.
		return state.Sent.Count(note => note.At >= since) >= MaximumSentPerDay;
	}

	private void MarkSent(CrashReportState state, string file, string id, string reference)
	{
		using (_stateGate.EnterScope())
		{
			// Clears the backoff before the file is deleted, so no stale note outlives the file.
			state.Attempts.Remove(file);
			state.Sent.Add(new CrashReportSentNote(id, reference, _clock.GetUtcNow()));
			// references older than the retention stop being listed
			var cutoff = _clock.GetUtcNow() - SentRetention;
			state.Sent.RemoveAll(note => note.At < cutoff);
			SaveState(state);
		}
		// The file is deleted after the state is saved; if deletion fails, ForgetGone does not
		// clean it up, and the file is sent again.
		TryDelete(Path.Combine(_pendingFolder, file));
	}

	private void MarkRetry(CrashReportState state, string file, int attempts, TimeSpan? retryAfter)
	{
		using (_stateGate.EnterScope())
		{
			state.Attempts[file] = new CrashReportAttemptNote(
				attempts + 1, _clock.GetUtcNow() + RetryDelay(attempts + 1, retryAfter));
			SaveState(state);
		}
	}

	private void Remove(CrashReportState state, string file)
	{
		using (_stateGate.EnterScope())
		{
			state.Attempts.Remove(file);
			SaveState(state);
		}
		TryDelete(Path.Combine(_pendingFolder, file));
	}

	/// forgets bookkeeping for files that are gone and for references past retention,
	/// without writing when there is nothing to forget
	private void ForgetGone(CrashReportState state)
	{
		var present = new HashSet<string>(Pending(), StringComparer.Ordinal);
		var gone = state.Attempts.Keys.Where(file => !present.Contains(file)).ToArray();
		var cutoff = _clock.GetUtcNow() - SentRetention;
		var expired = state.Sent.Where(note => note.At < cutoff).ToList();
		// Skips writing when nothing changed, so an idle drain does not rewrite the state file.
		if (gone.Length == 0 && expired.Count == 0) return;
		foreach (var file in gone) state.Attempts.Remove(file);
		foreach (var note in expired) state.Sent.Remove(note);
		SaveState(state);
	}

	/// a random UUID, created once and reused - sent as a header on wire-backed attempts so
	/// the server can count one installation once however many of its reports it sends
	private string InstallId()
	{
		using var guard = _stateGate.EnterScope();
		var path = Path.Combine(_storeFolder, InstallIdName);
		try
		{
			// An unreadable or malformed id file is replaced with a fresh id.
			if (File.Exists(path) && Guid.TryParseExact(File.ReadAllText(path).Trim(), "D", out var existing))
				return existing.ToString("D");
			Directory.CreateDirectory(_storeFolder);
			var created = Guid.NewGuid().ToString("D");
			File.WriteAllText(path, created);
			return created;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
		{
			// Without disk access, each attempt gets a different id, so the server cannot group
			// them.
			return Guid.NewGuid().ToString("D");
		}
	}

	private static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException) { }
	}

	private CrashReportState LoadState()
	{
		try
		{
			using var stream = File.OpenRead(Path.Combine(_storeFolder, StateName));
			// A JSON null literal yields empty state rather than null.
			return JsonSerializer.Deserialize(stream, CrashReportsJson.Default.CrashReportState) ?? new();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException or NotSupportedException)
		{
			// A corrupt or missing state file resets all backoffs and the sent history.
			return new();
		}
	}

	private void SaveState(CrashReportState state)
	{
		try
		{
			Directory.CreateDirectory(_storeFolder);
			var path = Path.Combine(_storeFolder, StateName);
			var staging = path + ".tmp";
			using (var stream = File.Create(staging))
				JsonSerializer.Serialize(stream, state, CrashReportsJson.Default.CrashReportState);
			// Writing to a temporary file and then moving it means a crash mid-write never leaves
			// a half-written state file.
			File.Move(staging, path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
		{
			// bookkeeping lost - not worth propagating
		}
	}
}
