using System.IO;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

namespace RALVALIA.Core.Diagnostics;

public sealed partial class CrashReports(
	string dataFolder, Func<bool> talkInProgress,
	CrashReportEndpoint? endpoint = null, string? appVersion = null, string? appBuild = null,
	Func<bool>? automaticReportsEnabled = null, TimeProvider? clock = null) : IDisposable
{
	/// <summary>
	/// Covers only the slot request; a stalled slot request is cancelled and the file is retried
	/// later.
	/// </summary>
	public static readonly TimeSpan SlotTimeout = TimeSpan.FromSeconds(10);
	/// <summary>
	/// Covers the whole upload, including reading the answer, through its own linked token.
	/// </summary>
	public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(30);
	// the retry delay grows from the first to the maximum, and is raised to at least the
	// server's instruction (RFC 9110 10.2.3), capped at the maximum
	private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromMinutes(5), MaximumRetryDelay = TimeSpan.FromDays(1);
	/// <summary>
	/// Sent references older than this stop being listed and are dropped from the state file.
	/// </summary>
	private static readonly TimeSpan SentRetention = TimeSpan.FromDays(30);
	public const string PendingFolderName = "problem-reports";
	/// <summary>
	/// MaximumBytes caps the built payload, not the message; a longer report is refused, not
	/// truncated.
	/// </summary>
	public const int MaximumBytes = 256 * 1024, MaximumSentPerDay = 5, MaximumKept = 20, MaximumDrainPerRun = 3;

	/// <summary>
	/// Slot and upload answers above this size are treated as no answer at all.
	/// </summary>
	private const int MaximumAnswerBytes = 16 * 1024;

	private abstract record Attempt
	{
		public sealed record Sent(string Id, string Reference) : Attempt;
		public sealed record Retry(TimeSpan? RetryAfter) : Attempt;
		public sealed record Refused : Attempt;
	}

	private const string StateName = "state-v1.json", InstallIdName = "install-id.txt";

	/// <summary>
	/// State and the install id live here, beside the pending folder, so pruning never touches
	/// them.
	/// </summary>
	private readonly string _storeFolder = Path.Combine(dataFolder, PendingFolderName);
	private readonly Lock _stateGate = new();
	/// <summary>
	/// Allows one drain at a time; a second caller waits rather than sending the same files twice.
	/// </summary>
	private readonly SemaphoreSlim _drain = new(1, 1);

	/// the rule "no report while a turn is in progress"
	private readonly Func<bool> _talkInProgress = talkInProgress;
	/// where reports are sent and the token that identifies this app to the server - may be
	/// null on a build no token was written for, which disables sending entirely
	private readonly CrashReportEndpoint? _endpoint = endpoint;
	/// stated once for all reports
	private readonly string? _appVersion = appVersion;
	private readonly string? _appBuild = appBuild;
	/// own-install automatic sending only; manual review and send still work
	private readonly Func<bool>? _automaticReportsEnabled = automaticReportsEnabled;
	private readonly TimeProvider _clock = clock ?? TimeProvider.System;
	/// <summary>
	/// Holds only report files; Pending lists everything in it, so nothing else may be written
	/// here.
	/// </summary>
	private readonly string _pendingFolder = Path.Combine(Path.Combine(dataFolder, PendingFolderName), "pending");

	public void Dispose() => _drain.Dispose();

	/// may the app contact the server just now - never while a turn is in progress
	public bool MaySendNow() => !_talkInProgress();

	/// stores, never contacts - safe to call from the handler of the crash that may be
	/// ending the process; sending happens later
	public CrashReportOutcome OnCrash(string message, Exception? exception)
	{
		var now = _clock.GetUtcNow();
		// The random part of the file name, so two crashes in the same second never overwrite each
		// other.
		var name = Guid.NewGuid().ToString("D");
		var text = message ?? "";
		try
		{
			var bytes = CrashReportPayload.Build(name, text, exception?.ToString() ?? "",
				_talkInProgress(), now, _appVersion ?? "", _appBuild ?? "");
			// nothing to report, or oversized: must not reach the file, let alone the wire
			if (text.Length == 0 && exception is null || bytes.Length > MaximumBytes)
				return CrashReportOutcome.Refused;
			// Created lazily so an install that never crashes leaves no folder behind.
			Directory.CreateDirectory(_pendingFolder);
			File.WriteAllBytes(Path.Combine(_pendingFolder,
				$"crash-{now:yyyyMMdd-HHmmss}-{name}.json"), bytes);
			// Runs after the write, so the report just written counts toward the limit and the
			// oldest ones go first.
			Prune();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
		{
			// the disk is unavailable; there is nothing else to do in a crash handler
		}
		// Also returned when the disk failed and nothing was written.
		return CrashReportOutcome.Kept;
	}

	/// sends what is due, at most five per 24 h and at most three per run; a report the
	/// server refuses is discarded a file at a time, and one bad file is skipped, not fatal
	public async Task<int> DrainAsync(CancellationToken cancel = default)
	{
		// every entry point checks this
		if (!CanSend() || !MayStartRequest()) return 0;
		// The cheap checks run before waiting, so a refused drain never queues behind a running
		// one.
		await _drain.WaitAsync(cancel).ConfigureAwait(false);
		try
		{
			using var http = new HttpClient(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
			CrashReportState state;
			using (_stateGate.EnterScope())
			{
				// Loaded once per drain; the same instance is then changed and saved by MarkSent,
				// MarkRetry and Remove.
				state = LoadState();
				ForgetGone(state);
			}

			var sent = 0;
			foreach (var (file, attempts) in DueFiles(state))
			{
				// Rechecked before every file, because a turn can start or consent be withdrawn
				// while a drain runs.
				if (sent >= MaximumDrainPerRun || !MaySendNow() || !MayStartRequest() || OverDailyCap(state)) break;
				byte[] payload;
				try { payload = File.ReadAllBytes(Path.Combine(_pendingFolder, file)); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException)
				{
					// A file that cannot be read is dropped and its bookkeeping removed, so it
					// cannot block later files.
					Remove(state, file);
					continue;
				}

				// CanSend has already checked that the endpoint is not null.
				switch (await AttemptAsync(http, _endpoint!, payload, cancel).ConfigureAwait(false))
				{
					case Attempt.Sent(var id, var reference):
						MarkSent(state, file, id, reference);
						sent++;
						break;
					case Attempt.Retry(var retryAfter):
						// transient: back off, and stay pending across process restarts
						MarkRetry(state, file, attempts, retryAfter);
						// Ends the run after the first transient failure, since the server or
						// network is unlikely to recover within the same run.
						return sent;
					case Attempt.Refused:
						// the server read it and will not take it (any 4xx refusal); a thousand
						// pending reports must fail one at a time, not stall behind one bad file
						Remove(state, file);
						break;
				}
			}
			return sent;
		}
		finally { _drain.Release(); }
	}

	/// the surviving pending files, oldest first (the names sort by timestamp)
	public IReadOnlyList<string> Pending()
	{
		// Ordinal order matches time order because the names start with a fixed-width UTC
		// timestamp.
		try { return [.. Directory.EnumerateFiles(_pendingFolder).Order(StringComparer.Ordinal)]; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException) { return []; }
	}

	/// reports this installation sent and the server stored, newest first, within retention
	public IReadOnlyList<SentCrashReport> Sent()
	{
		using var guard = _stateGate.EnterScope();
		var cutoff = _clock.GetUtcNow() - SentRetention;
		// Filters by retention again, because the file may not have been pruned since the last
		// drain.
		return [.. LoadState().Sent.Where(note => note.At >= cutoff)
			.Select(note => new SentCrashReport(note.Id, note.Reference, note.At))
			.OrderByDescending(report => report.SentAt)];
	}
}
