using System.Text.Json;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Library;

/// <summary>
/// The script store: one JSON file per script under <c>scripts</c> in the data folder, and
/// <c>library.json</c> for the last selection. Creating, pinning, deleting, restoring and marking
/// a script used write at once; body and title edits are kept in memory and written when the
/// user leaves the script or the window (<see cref="SaveWhenLeaving"/>) and at quit
/// (<see cref="Flush"/>). A write that fails stays owed and is tried again on the next save;
/// while any failed write is owed, <see cref="SaveFailing"/> is true.
/// </summary>
public sealed class ScriptLibrary : IScriptLibrary
{
    readonly string _scriptsFolder;
    readonly string _indexPath;
    readonly TimeProvider _clock;
    readonly Lock _gate = new();
    readonly HashSet<Guid> _unsaved = [];
    readonly HashSet<Guid> _failed = [];
    readonly HashSet<Guid> _drafts = [];
    List<ScriptRecord> _scripts = [];
    Guid? _lastSelectedId;
    bool _indexUnsaved;
    bool _firstRestore;

    public ScriptLibrary(string dataFolder, TimeProvider? clock = null)
    {
        _scriptsFolder = Path.Combine(dataFolder, "scripts");
        _indexPath = Path.Combine(dataFolder, "library.json");
        _clock = clock ?? TimeProvider.System;
    }

    public event EventHandler? Changed;

    public IReadOnlyList<ScriptRecord> Scripts
    {
        get { lock (_gate) return _scripts.ToArray(); }
    }

    public bool SaveFailing
    {
        get { lock (_gate) return _failed.Count > 0 || _indexUnsaved; }
    }

    public Guid? LastSelectedId
    {
        get { lock (_gate) return _lastSelectedId; }
        set
        {
            lock (_gate)
            {
                if (_lastSelectedId == value) return;
                _lastSelectedId = value;
                _indexUnsaved = true;
                SaveIndexLocked();
            }
        }
    }

    /// <summary>Reads every stored script; a file that cannot be read is left where it is and skipped.</summary>
    public async Task LoadAsync()
    {
        var (scripts, last) = await Task.Run(ReadAll).ConfigureAwait(true);
        lock (_gate)
        {
            _scripts = scripts;
            _lastSelectedId = last;
            _firstRestore = scripts.Count > 0;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True once, after a load that brought stored scripts back.</summary>
    public bool TakeFirstRestore()
    {
        lock (_gate)
        {
            var first = _firstRestore;
            _firstRestore = false;
            return first;
        }
    }

    public ScriptRecord Create(string title, string content)
    {
        var now = _clock.GetUtcNow();
        var record = new ScriptRecord(Guid.NewGuid(), title, content, now, now, Guid.NewGuid(), null, CountWords(content), false, null);
        lock (_gate)
        {
            _scripts.Add(record);
            SaveLocked(record.Id);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return record;
    }

    public void UpdateContent(Guid id, string content) =>
        Change(id, false, script => script.Content == content ? script : script with
        {
            Content = content,
            ContentRevision = Guid.NewGuid(),
            WordCount = CountWords(content),
            UpdatedAt = _clock.GetUtcNow(),
        });

    public void CommitTitle(Guid id, string committedTitle, bool typed) =>
        Change(id, false, script => script with
        {
            Title = committedTitle,
            TypedTitle = typed ? committedTitle : null,
            UpdatedAt = script.Title == committedTitle ? script.UpdatedAt : _clock.GetUtcNow(),
        });

    public void SetPinned(Guid id, bool pinned) => Change(id, true, script => script with { IsPinned = pinned });

    public void MarkUsed(Guid id) => Change(id, true, script => script with { LastUsedAt = _clock.GetUtcNow() });

    /// <summary>Takes the script out of the library and off the disk; the trash keeps its own copy.</summary>
    public void Delete(Guid id)
    {
        lock (_gate)
        {
            if (_scripts.RemoveAll(script => script.Id == id) == 0) return;
            _drafts.Remove(id);
            _unsaved.Remove(id);
            _failed.Remove(id);
            try
            {
                File.Delete(PathOf(id));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file stays owed: the next save tries to remove it again.
                _unsaved.Add(id);
                _failed.Add(id);
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Puts a script back under its own id; null when that id is already in the library.</summary>
    public ScriptRecord Restore(ScriptRecord script)
    {
        lock (_gate)
        {
            if (_scripts.Any(existing => existing.Id == script.Id)) return null;
            _scripts.Add(script);
            SaveLocked(script.Id);
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return script;
    }

    /// <summary>Marks a freshly made script as a draft that is dropped if it is left untouched.</summary>
    public void NoteDraft(Guid id)
    {
        lock (_gate) _drafts.Add(id);
    }

    /// <summary>Leaving a draft: an untouched one is deleted (true); a touched one stops being a draft.</summary>
    public bool LeaveDraft(Guid id)
    {
        ScriptRecord? script;
        lock (_gate)
        {
            if (!_drafts.Remove(id)) return false;
            script = _scripts.FirstOrDefault(candidate => candidate.Id == id);
        }
        if (script is null || !LibraryTidy.IsUntouched(script)) return false;
        Delete(id);
        return true;
    }

    public void SaveWhenLeaving()
    {
        lock (_gate) SaveOwedLocked();
    }

    public void Flush()
    {
        lock (_gate) SaveOwedLocked();
    }

    void Change(Guid id, bool saveNow, Func<ScriptRecord, ScriptRecord> change)
    {
        lock (_gate)
        {
            var index = _scripts.FindIndex(script => script.Id == id);
            if (index < 0) return;
            var changed = change(_scripts[index]);
            if (changed == _scripts[index]) return;
            _scripts[index] = changed;
            _unsaved.Add(id);
            if (saveNow) SaveLocked(id);
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void SaveOwedLocked()
    {
        foreach (var id in _unsaved.ToArray()) SaveLocked(id);
        if (_indexUnsaved) SaveIndexLocked();
    }

    /// <summary>Writes one script, or removes its file when it is no longer in the library.</summary>
    void SaveLocked(Guid id)
    {
        var script = _scripts.FirstOrDefault(candidate => candidate.Id == id);
        try
        {
            if (script is null)
                File.Delete(PathOf(id));
            else
                WriteAtomically(PathOf(id), JsonSerializer.SerializeToUtf8Bytes(script, LibraryJson.Default.ScriptRecord));
            _unsaved.Remove(id);
            _failed.Remove(id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _unsaved.Add(id);
            _failed.Add(id);
        }
    }

    void SaveIndexLocked()
    {
        try
        {
            WriteAtomically(_indexPath, JsonSerializer.SerializeToUtf8Bytes(new LibraryIndex(_lastSelectedId), LibraryJson.Default.LibraryIndex));
            _indexUnsaved = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _indexUnsaved = true;
        }
    }

    (List<ScriptRecord> Scripts, Guid? LastSelected) ReadAll()
    {
        var scripts = new List<ScriptRecord>();
        if (Directory.Exists(_scriptsFolder))
        {
            foreach (var path in Directory.EnumerateFiles(_scriptsFolder, "*.json"))
            {
                try
                {
                    if (JsonSerializer.Deserialize(File.ReadAllBytes(path), LibraryJson.Default.ScriptRecord) is { } script
                        && script.Title is not null && script.Content is not null)
                        scripts.Add(script);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
        }
        Guid? last = null;
        try
        {
            if (File.Exists(_indexPath))
                last = JsonSerializer.Deserialize(File.ReadAllBytes(_indexPath), LibraryJson.Default.LibraryIndex)?.LastSelectedId;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return (scripts, last);
    }

    string PathOf(Guid id) => Path.Combine(_scriptsFolder, id.ToString("D") + ".json");

    static int CountWords(string content) =>
        content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Writes beside the target and moves over it, so a failed write keeps the old file whole.</summary>
    internal static void WriteAtomically(string target, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, target, overwrite: true);
    }
}

/// <summary>The library's own record beside the scripts.</summary>
internal sealed record LibraryIndex(Guid? LastSelectedId);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ScriptRecord))]
[JsonSerializable(typeof(LibraryIndex))]
[JsonSerializable(typeof(List<TrashedScript>))]
internal sealed partial class LibraryJson : JsonSerializerContext;
