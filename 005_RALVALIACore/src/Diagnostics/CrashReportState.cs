/*
 * Holds crash report bookkeeping: an attempt count and next time per string key, plus a list of
 * sent reports with reference and time.
 */
namespace RALVALIA.Core.Diagnostics;

internal sealed class CrashReportState
{
	public Dictionary<string, CrashReportAttemptNote> Attempts { get; set; } = new();

	public List<CrashReportSentNote> Sent { get; set; } = new();
}

internal sealed record CrashReportAttemptNote(
	int Attempts,
	DateTimeOffset Next);

internal sealed record CrashReportSentNote(
	string Id,
	string Reference,
	DateTimeOffset At);
