using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Session;

/// <summary>
/// The hash is a pure function of the text, so the same script always gives the same string across
/// runs and machines.
/// </summary>
public static class ContentHash
{
    // FNV-1a 64-bit over the UTF-8 bytes of the text.
    private const ulong OffsetBasis = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    public static string Of(string text)
    {
        var hash = OffsetBasis;
        // Hashing UTF-8 bytes, not chars, keeps the result independent of the runtime's UTF-16
        // layout.
        foreach (var b in Encoding.UTF8.GetBytes(text))
        {
            // FNV-1a order: XOR the byte in first, then multiply; swapping the two steps gives a
            // different hash.
            hash ^= b;
            // The multiply wraps modulo 2^64 because the code is unchecked by default.
            hash *= Prime;
        }
        // x16 pads to 16 hex digits, so every result is "fnv1a:" plus exactly 16 characters; an
        // empty text yields the offset basis itself.
        return "fnv1a:" + hash.ToString("x16", CultureInfo.InvariantCulture);
    }
}

/// <summary>Decides WHICH files in logs/ are RALVALIA's recorded reading, so "Erase
/// history" can delete exactly those and nothing else, removing each deleted file
/// entirely. The names belong to two roles — the session journal
/// (JournalPrefix, JournalSuffix) and the live diagnostics log
/// (LiveDiagnosticsPrefix) — and the deletion is not debug-gated.
/// IsReadingLog is pure, so the fence is tested without a file system.</summary>
public static class ReadingLogsEraser
{
    /// <summary>
    /// These names must match SessionJournal's constants, or Erase stops finding the journals it
    /// writes.
    /// </summary>
    public const string JournalPrefix = "RALVALIA-sessions";
    public const string JournalSuffix = ".jsonl";
    public const string LiveDiagnosticsPrefix = "RALVALIA-live-diagnostics";

    /// <summary>True when the file name is RALVALIA's wholly reading-dependent output.
    /// Everything else in logs/ is left alone.</summary>
    public static bool IsReadingLog(string name)
    {
        // Ordinal comparison, so casing and culture never widen the match.
        var journal = name.StartsWith(JournalPrefix, StringComparison.Ordinal)
            && name.EndsWith(JournalSuffix, StringComparison.Ordinal);

        // Diagnostics files must also end in .jsonl; a same-prefix file with another extension is
        // kept.
        var flightRecorder = name.StartsWith(LiveDiagnosticsPrefix, StringComparison.Ordinal)
            && name.EndsWith(JournalSuffix, StringComparison.Ordinal);

        return journal || flightRecorder;
    }

    /// <summary>Deletes every reading log in the folder; returns how many were
    /// removed. One unremovable file must not stop the rest — file-system
    /// failures are swallowed.</summary>
    public static int Erase(string logsFolder)
    {
        var removed = 0;
        try
        {
            // EnumerateFiles is not recursive; files in subfolders are never touched.
            foreach (var path in Directory.EnumerateFiles(logsFolder))
            {
                if (!IsReadingLog(Path.GetFileName(path)))
                {
                    continue;
                }

                // Each delete is fenced on its own so one failure does not end the loop.
                try
                {
                    File.Delete(path);
                    // Counted only after Delete returns without throwing.
                    removed++;
                }
                catch (Exception exception) when (
                    exception is IOException
                        or UnauthorizedAccessException
                        or SecurityException
                        or NotSupportedException)
                {
                    // A locked or vanished file stays; the next Erase finds it.
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or SecurityException
                or NotSupportedException)
        {
            // The folder itself is gone — vacuously zero removed.
        }

        // Files deleted before an enumeration failure are still counted.
        return removed;
    }
}

public sealed record SessionJournalScriptRow(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("atNanos")] long AtNanos,
    [property: JsonPropertyName("scriptHash")] string ScriptHash,
    [property: JsonPropertyName("scriptWordCount")] int ScriptWordCount);

public sealed record SessionJournalCommitRow(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("atNanos")] long AtNanos,
    [property: JsonPropertyName("previous")] int Previous,
    [property: JsonPropertyName("committed")] int Committed,
    [property: JsonPropertyName("outcome")] string Outcome);

/// <summary>Per-talk JSONL journal at logs/RALVALIA-sessions-*.jsonl, written by
/// SessionLogWriter (one per talk). Only committed read positions persist,
/// plus the script's hash and word count: never transcripts, audio or script
/// content. Failing to open or write the file is silently tolerated.</summary>
public sealed class SessionJournal : IDisposable
{
    public const string JournalPrefix = "RALVALIA-sessions";
    public const string JournalSuffix = ".jsonl";

    // The only commit outcome this journal writes.
    public const string AlignedOutcome = "aligned";

    /// <summary>
    /// Null when opening failed; every write then becomes a no-op.
    /// </summary>
    private readonly StreamWriter? _writer;
    /// <summary>
    /// Incremented even when the writer is null, so seq numbers stay dense per journal instance.
    /// </summary>
    private int _seq;

    public SessionJournal(string logsFolder)
    {
        try
        {
            Directory.CreateDirectory(logsFolder);
            // A fresh GUID per journal means talks never share or overwrite a file.
            var path = Path.Combine(logsFolder, JournalPrefix + "-" + Guid.NewGuid().ToString("N") + JournalSuffix);
            // AutoFlush puts each row on disk as written, so a crash loses at most the current
            // line.
            _writer = new StreamWriter(path) { AutoFlush = true };
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or SecurityException
                or NotSupportedException)
        {
        }
    }

    /// <summary>The first row of a new talk — written by SessionLogWriter.Begin
    /// before any position is committed.</summary>
    public void ScriptLoaded(string scriptHash, int wordCount)
    {
        // The post-increment gives this first row seq 0.
        Write(new SessionJournalScriptRow("scriptLoaded", _seq++, Nanos(), scriptHash, wordCount));
    }

    /// <summary>One fired position = one commit row whose previous equals the
    /// prior row's committed — a telescoping chain of positions.</summary>
    public void PositionCommitted(int previous, int committed)
    {
        Write(new SessionJournalCommitRow(
            "positionCommitted", _seq++, Nanos(), previous, committed, AlignedOutcome));
    }

    /// <summary>The monotonic Stopwatch timestamp converted to nanoseconds.</summary>
    public static long Nanos()
    {
        // Computed in double to avoid long overflow from timestamp times 1e9; a 10 MHz frequency
        // turns 25,000,000 ticks into 2,500,000,000 ns.
        return (long)(Stopwatch.GetTimestamp() * 1_000_000_000.0 / Stopwatch.Frequency);
    }

    private void Write<T>(T row)
    {
        if (_writer is null)
        {
            return;
        }

        try
        {
            // WriteLine after a single-line Serialize keeps exactly one JSON object per line.
            _writer.WriteLine(JsonSerializer.Serialize(row));
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _writer?.Dispose();
    }
}

/// <summary>The cursor → journal seam: Begin opens a fresh journal for a talk,
/// CursorApplied records each applied cursor as a move from the previous one,
/// End closes the journal. Calls before Begin or after End write nothing.</summary>
public sealed class SessionLogWriter : IDisposable
{
    private readonly string _logsFolder;
    private SessionJournal? _journal;
    private int _cursor;

    public SessionLogWriter(string logsFolder)
    {
        _logsFolder = logsFolder;
    }

    /// <summary>A new talk: close any open journal, open a fresh one, write the
    /// opening row, and restart the cursor at zero.</summary>
    public void Begin(string scriptHash, int wordCount)
    {
        // Closing first means a repeated Begin never leaves the previous journal open.
        End();
        // The reset comes before the new journal, so its first commit row reads previous 0.
        _cursor = 0;
        _journal = new SessionJournal(_logsFolder);
        _journal.ScriptLoaded(scriptHash, wordCount);
    }

    public void CursorApplied(int cursor)
    {
        if (_journal is null)
        {
            return;
        }

        // Writes the old cursor as previous, then advances, keeping the previous/committed chain
        // unbroken.
        _journal.PositionCommitted(_cursor, cursor);
        _cursor = cursor;
    }

    public void End()
    {
        // Dispose is idempotent here: after End, _journal is null and later calls do nothing.
        _journal?.Dispose();
        _journal = null;
    }

    public void Dispose()
    {
        End();
    }
}

/// <summary>A saved talk marker, parsed from its snapshot JSON at resume: a
/// well-formed "marker" object yields the snapshot, any failure yields null
/// (a cold start), never an error.</summary>
public sealed record TalkMarkerSnapshot(
    int CommittedWordIndex,
    string WindowHash,
    string ScriptContentHash)
{
    public static TalkMarkerSnapshot? Parse(string snapshotJson)
    {
        try
        {
            // A malformed document throws JsonException, which is caught below and turned into
            // null.
            using var document = JsonDocument.Parse(snapshotJson);
            // Every field is checked for both presence and kind, so a missing or mistyped value
            // yields null rather than an exception.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("marker", out var marker)
                || marker.ValueKind != JsonValueKind.Object
                || !marker.TryGetProperty("committedWordIndex", out var index)
                || index.ValueKind != JsonValueKind.Number
                || !index.TryGetInt32(out var committed)
                || !marker.TryGetProperty("windowHash", out var window)
                || window.ValueKind != JsonValueKind.String
                || !marker.TryGetProperty("scriptContentHash", out var sentence)
                || sentence.ValueKind != JsonValueKind.String)
            {
                // Fractional or out-of-range indexes fail TryGetInt32 and land here too.
                return null;
            }

            // Checked strings cannot be null, so the ?? "" fallbacks are never taken in practice.
            return new TalkMarkerSnapshot(
                committed,
                window.GetString() ?? "",
                sentence.GetString() ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }

}
