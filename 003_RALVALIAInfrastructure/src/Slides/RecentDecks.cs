/*
 * Keeps a most-recent-first list of opened deck paths in one JSON file, with an optional PNG per
 * deck in a Recent subfolder. Each public operation takes the semaphore, reads the whole list from
 * disk, changes it and writes it back through a temporary file moved over the list. Listing skips
 * decks missing on disk and stops at five. Remembering, forgetting and clearing raise Changed
 * after the semaphore is released.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RALVALIA.Core.Slides;

namespace RALVALIA.Infrastructure.Slides;

/// <summary>
/// The small library of recent slide decks. A JSON list, with PNG thumbnails
/// held beside it keyed by the SHA-256 of the full path.
/// The thumbnail is passed in already encoded.
/// </summary>
public sealed class RecentDecks : IRecentDecks, IDisposable
{
    public const int ShownCount = 5;
    /// <summary>
    /// Twenty entries are stored against five shown, which leaves spares for ListAsync to fall back
    /// on when earlier decks have been moved or deleted.
    /// </summary>
    private const int KeptCount = 20;
    public const int ThumbnailWidth = 428;

    private readonly string _folder;
    private readonly string _listPath;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Serialises the list operations of this instance only; another instance or process using the
    /// same folder is not held back by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecentDecks(string folder, TimeProvider? clock = null)
    {
        _folder = folder;
        _listPath = Path.Combine(folder, "recents.json");
        _clock = clock ?? TimeProvider.System;
    }

    public int Limit => ShownCount;

    public event EventHandler? Changed;

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RALVALIA", "Slides");

    /// <summary>
    /// The key comes from the full path, so relative and absolute spellings share one file. Hashing
    /// is case-sensitive while list matching ignores case, so paths that differ only in case get
    /// separate thumbnails.
    /// </summary>
    public string ThumbnailPathFor(string deckPath) =>
        Path.Combine(_folder, "Recent", Key(Path.GetFullPath(deckPath)) + ".png");

    public async Task<IReadOnlyList<RecentDeck>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var shown = new List<RecentDeck>();
            foreach (var entry in entries)
            {
                if (!File.Exists(entry.Path)) continue; // the moved-or-deleted
                var thumb = ThumbnailPathFor(entry.Path);
                shown.Add(new RecentDeck(
                    entry.Path,
                    Path.GetFileNameWithoutExtension(entry.Path),
                    entry.Opened,
                    File.Exists(thumb) ? thumb : null));
                // Once five decks are found, later entries are not checked on disk.
                if (shown.Count == ShownCount) break;
            }
            return shown;
        }
        finally { _gate.Release(); }
    }

    public async Task RememberAsync(string path, ReadOnlyMemory<byte> thumbnailPng = default, CancellationToken cancellationToken = default)
    {
        // Resolved before waiting, so an invalid path throws without holding the semaphore.
        var full = Path.GetFullPath(path);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // With twenty entries and a new path, the insert makes twenty-one and RemoveRange(20,
            // 1) drops the oldest. A path already present is removed first, so it only moves to
            // the front.
            entries.RemoveAll(entry => string.Equals(entry.Path, full, StringComparison.OrdinalIgnoreCase));
            entries.Insert(0, new Entry { Path = full, Opened = _clock.GetUtcNow() });
            if (entries.Count > KeptCount) entries.RemoveRange(KeptCount, entries.Count - KeptCount);
            await WriteAsync(entries, cancellationToken).ConfigureAwait(false);

            // The empty default leaves any existing thumbnail in place.
            if (!thumbnailPng.IsEmpty)
            {
                var thumb = ThumbnailPathFor(full);
                Directory.CreateDirectory(Path.GetDirectoryName(thumb)!);
                await WriteAtomicAsync(thumb, thumbnailPng, cancellationToken).ConfigureAwait(false);
            }
        }
        finally { _gate.Release(); }
        // Raised outside the gate, so a handler can call back into this class. It is skipped when
        // an exception leaves the try.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task ForgetAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // The list is rewritten only when something was removed, but the thumbnail is deleted
            // either way.
            if (entries.RemoveAll(entry => string.Equals(entry.Path, full, StringComparison.OrdinalIgnoreCase)) > 0)
                await WriteAsync(entries, cancellationToken).ConfigureAwait(false);
            DeleteQuietly(ThumbnailPathFor(full));
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only thumbnails of listed entries are deleted; PNGs for paths already dropped from
            // the list remain.
            foreach (var entry in await ReadAsync(cancellationToken).ConfigureAwait(false)) DeleteQuietly(ThumbnailPathFor(entry.Path));
            await WriteAsync([], cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Lowercase hex of the 32-byte digest, giving a 64-character file name.
    /// </summary>
    private static string Key(string fullPath) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant();

    private static void DeleteQuietly(string path)
    {
        // Other exception types still propagate.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private async Task<List<Entry>> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(_listPath);
            var file = await JsonSerializer.DeserializeAsync(stream, RecentJson.Default.RecentFile, cancellationToken).ConfigureAwait(false);
            // Entries with blank paths are dropped, and a null document becomes an empty list.
            return file?.Decks.Where(entry => !string.IsNullOrWhiteSpace(entry.Path)).ToList() ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return []; // a missing or damaged list reads as empty; the next write replaces it
        }
    }

    private async Task WriteAsync(List<Entry> entries, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_folder);
        var temporary = _listPath + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, new RecentFile { Decks = entries }, RecentJson.Default.RecentFile, cancellationToken).ConfigureAwait(false);
        // The finished temporary file replaces the list in one move, so a reader does not see a
        // partly written list.
        File.Move(temporary, _listPath, overwrite: true);
    }

    private static async Task WriteAtomicAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        // Same temporary-then-move pattern as WriteAsync, with the .tmp file beside the target.
        await File.WriteAllBytesAsync(temporary, bytes.ToArray(), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    internal sealed class RecentFile
    {
        public List<Entry> Decks { get; set; } = [];
    }

    internal sealed class Entry
    {
        /// <summary>
        /// The empty default lets an entry without a path deserialize, and ReadAsync then filters
        /// it out.
        /// </summary>
        public string Path { get; set; } = "";
        public DateTimeOffset Opened { get; set; }
    }
}
