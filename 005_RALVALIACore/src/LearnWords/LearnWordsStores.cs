using System.Text.Json;
using System.Text.Json.Nodes;

namespace RALVALIA.Core.LearnWords;

/// <summary>
/// A script as the engine tokenised it for Learn Words: its text and title, the engine's token
/// hash and model pin, the tokens, and the dictionary of words already known.
/// </summary>
public sealed record LearnWordsScript(
    string Content,
    string Title,
    string TokensSha,
    string ModelPin,
    IReadOnlyList<LearnWordToken> Tokens,
    IReadOnlySet<string> Dictionary);

/// <summary>
/// Per-script learning, one file per token hash in <c>folder</c>: the spoken aliases by token
/// index, and the word sheet with its dismissed words. Writes throw IOException or
/// UnauthorizedAccessException when the folder cannot be written.
/// </summary>
public sealed class LearnWordsScriptStore(string folder)
{
    readonly Lock _gate = new();

    sealed record ScriptFile(int TokenCount, Dictionary<int, IReadOnlyList<string>> Aliases, LearnWordsScriptState State);

    /// <summary>A token hash is 64 hexadecimal characters.</summary>
    public static bool ValidHash(string? sha) => sha is { Length: 64 } && sha.All(Uri.IsHexDigit);

    public IReadOnlyDictionary<int, IReadOnlyList<string>> Aliases(string sha)
    {
        lock (_gate) return Read(sha).Aliases;
    }

    public LearnWordsScriptState State(string sha)
    {
        lock (_gate) return Read(sha).State;
    }

    /// <summary>The aliases the engine applies for a token hash, as JSON; null when there are none.</summary>
    public string? LoadAliases(string sha)
    {
        lock (_gate)
        {
            var file = Read(sha);
            if (file.Aliases.Count == 0) return null;
            var aliases = new JsonObject();
            foreach (var (index, spellings) in file.Aliases.OrderBy(pair => pair.Key))
                aliases[index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = new JsonArray(spellings.Select(s => (JsonNode?)s).ToArray());
            return new JsonObject { ["token_count"] = file.TokenCount, ["aliases"] = aliases }.ToJsonString();
        }
    }

    /// <summary>Every saved spelling by fold, across scripts, as a JSON object; null when none are saved.</summary>
    public string? LearnedFormsJson()
    {
        lock (_gate)
        {
            var forms = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var path in Files())
                foreach (var entry in ReadPath(path).State.Entries)
                    forms[entry.Fold] = LearnWordRules.Merge(forms.GetValueOrDefault(entry.Fold) ?? [], entry.Spellings);
            if (forms.Count == 0) return null;
            var json = new JsonObject();
            foreach (var (fold, spellings) in forms)
                json[fold] = new JsonArray(spellings.Select(s => (JsonNode?)s).ToArray());
            return json.ToJsonString();
        }
    }

    /// <summary>Adds or replaces the aliases of the given token indices.</summary>
    public void SaveAliases(string sha, IReadOnlyDictionary<int, IReadOnlyList<string>> aliases, int tokenCount)
    {
        lock (_gate)
        {
            var file = Read(sha);
            var merged = new Dictionary<int, IReadOnlyList<string>>(file.Aliases);
            foreach (var (index, spellings) in aliases) merged[index] = spellings;
            Write(sha, file with { TokenCount = tokenCount, Aliases = merged });
        }
    }

    /// <summary>Puts back the aliases read before a save that the engine refused.</summary>
    public void RestoreAliases(string sha, IReadOnlyDictionary<int, IReadOnlyList<string>> previous)
    {
        lock (_gate)
        {
            var file = Read(sha);
            Write(sha, file with { Aliases = new Dictionary<int, IReadOnlyList<string>>(previous) });
        }
    }

    public void Append(string sha, LearnScriptEntry entry)
    {
        lock (_gate)
        {
            var file = Read(sha);
            Write(sha, file with { State = file.State with { Entries = [.. file.State.Entries, entry] } });
        }
    }

    /// <summary>Dismisses a word for this script, so its row is not offered again.</summary>
    public void Skip(string sha, string fold)
    {
        lock (_gate)
        {
            var file = Read(sha);
            if (file.State.Dismissed.Contains(fold, StringComparer.Ordinal)) return;
            Write(sha, file with { State = file.State with { Dismissed = [.. file.State.Dismissed, fold] } });
        }
    }

    string PathOf(string sha) => ValidHash(sha)
        ? Path.Combine(folder, sha.ToLowerInvariant() + ".json")
        : throw new ArgumentException("Not a token hash.", nameof(sha));

    IEnumerable<string> Files() =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.json") : [];

    ScriptFile Read(string sha) => ReadPath(PathOf(sha));

    /// <summary>A missing or unreadable file reads as nothing learned.</summary>
    static ScriptFile ReadPath(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<ScriptFile>(File.ReadAllBytes(path)) is { State.Schema: LearnWordsScriptState.SchemaName } file)
                return file;
        }
        catch (JsonException)
        {
        }
        return new ScriptFile(0, [], LearnWordsScriptState.Empty);
    }

    void Write(string sha, ScriptFile file) => LearnedWordsStore.WriteAtomically(PathOf(sha), JsonSerializer.SerializeToUtf8Bytes(file));
}

/// <summary>
/// The words the reader taught, across scripts: per fold, the word, its spellings (newest last),
/// where they came from, and the model pins they were taught under. Kept in one JSON file.
/// </summary>
public sealed class LearnedWordsStore(string path)
{
    readonly Lock _gate = new();

    sealed record LearnedWord(string Word, IReadOnlyList<string> Spellings, string Source, int Takes, IReadOnlyList<string> ModelPins);

    public void Record(string fold, string word, IReadOnlyList<string> spellings, string source, int takes, string modelPin)
    {
        lock (_gate)
        {
            var words = Read();
            var pins = words.TryGetValue(fold, out var known) ? known.ModelPins : [];
            words[fold] = new LearnedWord(
                word,
                LearnWordRules.Merge(known?.Spellings ?? [], spellings),
                source,
                (known?.Takes ?? 0) + takes,
                pins.Contains(modelPin, StringComparer.Ordinal) ? pins : [.. pins, modelPin]);
            WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(words));
        }
    }

    /// <summary>New when never taught; Learned when taught under this model; Reteach when only under another.</summary>
    public LearnedWordStatus Status(string fold, string modelPin)
    {
        lock (_gate)
        {
            if (!Read().TryGetValue(fold, out var word)) return LearnedWordStatus.New;
            return word.ModelPins.Contains(modelPin, StringComparer.Ordinal) ? LearnedWordStatus.Learned : LearnedWordStatus.Reteach;
        }
    }

    /// <summary>The spellings taught for a fold, newest first.</summary>
    public IReadOnlyList<string> TopSpellings(string fold)
    {
        lock (_gate)
            return Read().TryGetValue(fold, out var word) ? word.Spellings.Reverse().ToArray() : [];
    }

    Dictionary<string, LearnedWord> Read()
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, LearnedWord>>(File.ReadAllBytes(path)) is { } words)
                return words;
        }
        catch (JsonException)
        {
        }
        return new(StringComparer.Ordinal);
    }

    /// <summary>Writes beside the target and moves over it, so a failed write keeps the old file whole.</summary>
    internal static void WriteAtomically(string target, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, target, overwrite: true);
    }
}
