using System.Text.Json;

namespace RALVALIA.Core.Library;

/// <summary>A script moved to the Trash: its id, the name it was shown under, when, and the whole record.</summary>
public sealed record TrashedScript(Guid Id, string Name, DateTimeOffset TrashedAt, ScriptRecord Script)
{
    public static TrashedScript From(ScriptRecord script, string name, DateTimeOffset trashedAt) =>
        new(script.Id, name, trashedAt, script);

    /// <summary>The record to put back into the library.</summary>
    public ScriptRecord ToRecord() => Script;
}

/// <summary>The "Moved to Trash" offer: the script it can put back and the line it shows.</summary>
public sealed record TrashUndoOffer(Guid Id, string Text);

/// <summary>
/// Recently Deleted: trashed scripts, newest first, kept for <see cref="KeepFor"/>. With a
/// folder the entries live in <c>trash.json</c> there and survive a restart; without one they
/// last as long as this object. The newest entry can be undone for <see cref="UndoFor"/>.
/// </summary>
public sealed class ScriptTrash
{
    /// <summary>How long a trashed script can be put back from Recently Deleted.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

    /// <summary>How long the newest entry answers an undo.</summary>
    public static readonly TimeSpan UndoFor = TimeSpan.FromSeconds(8);

    readonly string? _path;
    readonly TimeProvider _clock;
    List<TrashedScript> _entries;
    Guid? _undoable;

    public ScriptTrash(string? folder = null, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _path = folder is null ? null : Path.Combine(folder, "trash.json");
        _entries = Read(_path);
    }

    /// <summary>Entries younger than <see cref="KeepFor"/>, newest first.</summary>
    public IReadOnlyList<TrashedScript> Entries
    {
        get
        {
            var now = _clock.GetUtcNow();
            return _entries.Where(entry => now - entry.TrashedAt < KeepFor).ToArray();
        }
    }

    /// <summary>The newest entry while its undo lasts, else null.</summary>
    public Guid? Undoable =>
        _undoable is { } id && _entries.FirstOrDefault(entry => entry.Id == id) is { } entry
            && _clock.GetUtcNow() - entry.TrashedAt <= UndoFor
            ? id : null;

    /// <summary>Adds an entry and writes the Trash; a failed write throws IOException and adds nothing.</summary>
    public void Add(TrashedScript entry)
    {
        var now = _clock.GetUtcNow();
        var next = _entries.Where(kept => kept.Id != entry.Id && now - kept.TrashedAt < KeepFor).Prepend(entry).ToList();
        Write(next);
        _entries = next;
        _undoable = entry.Id;
    }

    /// <summary>Takes an entry out, as when it is put back; a failed write leaves it on disk only.</summary>
    public TrashedScript? Take(Guid id)
    {
        var entry = _entries.FirstOrDefault(candidate => candidate.Id == id);
        if (entry is null) return null;
        var next = _entries.Where(candidate => candidate.Id != id).ToList();
        TryWrite(next);
        _entries = next;
        if (_undoable == id) _undoable = null;
        return entry;
    }

    /// <summary>Deletes every entry for good.</summary>
    public void Empty()
    {
        TryWrite([]);
        _entries = [];
        _undoable = null;
    }

    void Write(List<TrashedScript> entries)
    {
        if (_path is null) return;
        try
        {
            ScriptLibrary.WriteAtomically(_path, JsonSerializer.SerializeToUtf8Bytes(entries, LibraryJson.Default.ListTrashedScript));
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new IOException("The Trash could not be written.", ex);
        }
    }

    void TryWrite(List<TrashedScript> entries)
    {
        try
        {
            Write(entries);
        }
        catch (IOException)
        {
        }
    }

    static List<TrashedScript> Read(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path)
                && JsonSerializer.Deserialize(File.ReadAllBytes(path), LibraryJson.Default.ListTrashedScript) is { } entries)
                return entries;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return [];
    }
}
