/*
 * Keeps per-deck autosave copies in one folder. Writes go to a uniquely named temporary file that
 * is then moved over the deck's final path, one write at a time. Listing skips temporaries,
 * deletes stale ones and returns the visible copies newest first. Retiring moves a copy into an
 * archive subfolder and queues a background prune; queued prunes run one after another.
 */
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using RALVALIA.Presentation.Slides.Recovery;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>The atomic autosave backend.</summary>
public sealed class SlidesRecoveryStore : ISlidesRecoveryStore, IDisposable
{
    internal const string Extension = ".sayaslides";
    internal const string ArchiveFolder = "Archive";
    internal const string TemporaryMarker = ".writing-";
    /// <summary>
    /// Candidates deletes temporaries last written more than an hour ago, treating them as
    /// abandoned.
    /// </summary>
    private static readonly TimeSpan StaleTemporary = TimeSpan.FromHours(1);

    /// <summary>
    /// Archive file names that match any of these fragments are never considered by the prune.
    /// </summary>
    private static readonly Regex ExcludedArchiveNames = new(
        "m15|m-15|sealed|custody|held|ownasr|own-asr",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly string _folder;
    private readonly SemaphoreSlim _writes = new(1, 1);
    private readonly object _archiveGate = new();
    /// <summary>
    /// Tail of the prune chain; only replaced under _archiveGate so concurrent Retire calls each
    /// append a link.
    /// </summary>
    private Task _archivePrune = Task.CompletedTask;

    public SlidesRecoveryStore(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = folder;
    }

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RALVALIA", "Slides", "Autosave");

    public string Folder => _folder;
    public string PathFor(string deckId) => Path.Combine(_folder, PlainId(deckId) + Extension);

    public async Task WriteAsync(string deckId, Func<string, Task> write, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Validating the id here throws before the semaphore is taken. The temporary name below
        // reuses the raw id, which holds only because this call already rejected dots and invalid
        // characters.
        var final = PathFor(deckId);
        await _writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The marker in the name, e.g. "deck1.writing-" plus 32 hex digits, lets Candidates skip
        // this file.
        var temporary = Path.Combine(_folder, deckId + TemporaryMarker + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(_folder);
            await write(temporary).ConfigureAwait(false);
            // If write throws, this move never runs and the previous copy stays intact.
            File.Move(temporary, final, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary no longer exists, so this only removes partial
            // output from a failed write.
            DeleteQuietly(temporary);
            _writes.Release();
        }
    }

    public IReadOnlyList<SlidesRecoveryCopy> Candidates()
    {
        if (!Directory.Exists(_folder)) return Array.Empty<SlidesRecoveryCopy>();
        var result = new List<SlidesRecoveryCopy>();
        foreach (var info in new DirectoryInfo(_folder).EnumerateFiles())
        {
            // The marker check comes first so temporaries are never returned, whatever their
            // extension.
            if (info.Name.Contains(TemporaryMarker, StringComparison.Ordinal))
            {
                if (DateTime.UtcNow - info.LastWriteTimeUtc > StaleTemporary) DeleteQuietly(info.FullName);
                continue;
            }
            if (!string.Equals(info.Extension, Extension, StringComparison.OrdinalIgnoreCase) ||
                (info.Attributes & FileAttributes.Hidden) != 0) continue;
            result.Add(new(
                Path.GetFileNameWithoutExtension(info.Name),
                info.FullName,
                info.LastWriteTimeUtc,
                info.Length));
        }
        // Newest first; equal times fall back to ordinal id order so the result is deterministic.
        result.Sort((a, b) =>
        {
            var order = b.ModifiedUtc.CompareTo(a.ModifiedUtc);
            return order == 0 ? string.CompareOrdinal(a.Id, b.Id) : order;
        });
        return result;
    }

    public void Retire(string deckId)
    {
        var source = PathFor(deckId);
        if (!File.Exists(source)) return;
        var archive = Path.Combine(_folder, ArchiveFolder);
        Directory.CreateDirectory(archive);
        // A fresh GUID name means retiring the same deck again never overwrites an earlier
        // archived copy.
        File.Move(source, Path.Combine(
            archive,
            Guid.NewGuid().ToString("D").ToUpperInvariant() + Extension));
        // Each prune continues the previous one whatever its outcome, so prunes never overlap.
        lock (_archiveGate)
            _archivePrune = _archivePrune.ContinueWith(
                _ => PruneArchive(archive),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
    }

    private static void PruneArchive(string archive)
    {
        try
        {
            // A reparse-point archive folder is left untouched.
            if (File.GetAttributes(archive) is var rootAttributes &&
                (rootAttributes & FileAttributes.ReparsePoint) != 0) return;
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.ReparsePoint,
                IgnoreInaccessible = true
            };
            var copies = new FileSystemEnumerable<(string Path, DateTime Modified)>(
                archive,
                (ref entry) => (entry.ToFullPath(), entry.LastWriteTimeUtc.UtcDateTime),
                options)
            {
                ShouldIncludePredicate = (ref entry) => !ExcludedArchiveNames.IsMatch(entry.FileName.ToString()) &&
                                                         !entry.IsDirectory &&
                                                         !entry.FileName.StartsWith(".", StringComparison.Ordinal) &&
                                                         entry.FileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            };
            // The 20 newest eligible copies are always kept; beyond them a copy is deleted only if
            // older than 30 days. With 25 copies, the 5 lowest-ranked go only if each is past the
            // cutoff.
            var cutoff = DateTime.UtcNow.AddDays(-30.0);
            foreach (var copy in copies.OrderByDescending(static copy => copy.Modified)
                         .ThenBy(static copy => copy.Path, StringComparer.Ordinal).Skip(20))
                if (copy.Modified < cutoff) DeleteQuietly(copy.Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static string PlainId(string deckId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deckId);
        // Rejecting dots keeps an id from supplying its own extension or "..".
        if (deckId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || deckId.Contains('.', StringComparison.Ordinal))
            throw new ArgumentException("A recovery id is a plain name, not a path.", nameof(deckId));
        return deckId;
    }

    private static void DeleteQuietly(string file)
    {
        try { File.Delete(file); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only the semaphore is released; a queued prune is not awaited.
    /// </summary>
    public void Dispose() => _writes.Dispose();
}
