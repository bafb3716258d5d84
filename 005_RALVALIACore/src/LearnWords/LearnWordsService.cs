/*
 * Connects a reading engine's script learning to the alias and lexicon stores, so a reader can
 * teach spoken spellings for words in a script. AttachAsync caches the current engine and installs
 * a payload provider that pulls aliases and learned forms from Scripts. LoadAsync attaches first,
 * then tokenizes the content through the engine and wraps the tokens, the engine's token hash and
 * a word dictionary into a LearnWordsScript. Save takes that script, writes per-occurrence
 * aliases, reloads the script to confirm the engine applied them, and rolls the aliases back if it
 * did not.
 */
using System.Collections.Frozen;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;

namespace RALVALIA.Core.LearnWords;

public sealed class LearnWordsService(
    IReadingEngine engines,
    LearnedWordsStore lexicon,
    LearnWordsScriptStore scripts,
    Func<IReadOnlySet<string>>? dictionary = null)
{
    IReadingEngine _engines = engines;
    IEngine? _engine;
    IScriptLearningEngine? _learning;
    readonly Func<IReadOnlySet<string>>? _dictionary = dictionary;

    public LearnedWordsStore Lexicon { get; } = lexicon;
    public LearnWordsScriptStore Scripts { get; } = scripts;

    /// <summary>
    /// Work is redone only when the awaited engine is a different instance. If the engine does not
    /// support script learning, or attaching throws one of the listed exceptions, _learning is left
    /// null, so LoadAsync returns null and Save throws.
    /// </summary>
    public async Task AttachAsync()
    {
        try
        {
            var engine = await _engines.Engine;
            if (engine == _engine) return;
            _engine = engine;
            _learning = engine as IScriptLearningEngine;
            if (_learning != null)
            {
                // The lambda reads the stores each time the engine invokes it, which is why later
                // saves are followed by InvalidateScriptLearning.
                _learning.LearningPayloadProvider = hash => new ScriptLearningPayload(
                    Scripts.LoadAliases(hash),
                    Scripts.LearnedFormsJson());
                _learning.InvalidateScriptLearning();
            }
        }
        catch (Exception ex) when (ex is EngineException or InvalidOperationException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            _learning = null;
        }
    }

    public async Task<LearnWordsScript?> LoadAsync(string content, string title, Func<bool> stillCurrent)
    {
        await AttachAsync();
        // Falls back to LearnWordsLexicon.Keys when no dictionary source was injected.
        var dictionary = await Task.Run(() => _dictionary?.Invoke() ?? LearnWordsLexicon.Keys);
        // stillCurrent is checked after both awaits so a load that a newer request has overtaken
        // is discarded.
        if (!stillCurrent() || _learning is null || _engine is null
            || dictionary is null || string.IsNullOrWhiteSpace(content))
            return null;
        var tokens = _engine.LoadScript(content, title);
        var learning = _learning.ScriptLearningInfo;
        // The token hash keys every alias and entry in Scripts, so a script without a valid one is
        // not offered.
        if (!LearnWordsScriptStore.ValidHash(learning?.TokensSha)) return null;
        var words = tokens.Select(t => new LearnWordToken(t.Index, t.Text ?? "", IsName(t.Text))).ToArray();
        return new LearnWordsScript(content, title, learning!.TokensSha!, learning.ModelPin, words, dictionary);
    }

    public void Save(LearnWordsScript script, UnknownWord row,
        IReadOnlyList<string> spellings, string source, Func<string, string> learned)
    {
        if (_engine is null || _learning is null)
            throw new InvalidOperationException("RALVALIA is not ready.");
        // Each occurrence gets its own spoken forms, derived from that token's original text, the
        // row's fold and the learned lookup.
        var aliases = new Dictionary<int, IReadOnlyList<string>>();
        foreach (var index in row.Indices)
        {
            var token = script.Tokens.FirstOrDefault(t => t.Index == index)
                ?? throw new ArgumentException("The script changed.", nameof(row));
            aliases[index] = spellings.Select(s => LearnWordRules.SpokenForm(token.Original, row.Fold, s, learned)).ToArray();
        }
        if (aliases.Count == 0)
            throw new ArgumentException("The word is not in this script.", nameof(row));
        // The prior aliases are kept so a failed reload can restore them.
        var previous = Scripts.Aliases(script.TokensSha);
        Scripts.SaveAliases(script.TokensSha, aliases, script.Tokens.Count);
        _learning.InvalidateScriptLearning();
        // Reloading checks that the engine reports "applied". An EngineException with code -2 is
        // ignored and the new aliases stay. Any other failure restores the prior aliases and
        // rethrows.
        try
        {
            _engine.LoadScript(script.Content, script.Title);
            if (_learning.ScriptLearningInfo?.AliasesStatus != "applied")
                throw new InvalidOperationException("RALVALIA couldn’t apply this spelling.");
        }
        catch (EngineException ex) when (ex.Code == -2) { }
        catch
        {
            try { Scripts.RestoreAliases(script.TokensSha, previous); }
            finally { _learning.InvalidateScriptLearning(); }
            throw;
        }
        // Spellings that came from "learned" are not recorded again in the lexicon.
        if (source is not "learned")
            Lexicon.Record(row.Fold, row.Word, spellings, source, 0, script.ModelPin);
        // A save counts as resolved when at least one spelling has every whitespace-separated
        // word, after folding, in the dictionary.
        var resolved = spellings.Any(s => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(w => script.Dictionary.Contains(LearnWordRules.Fold(w))));
        Scripts.Append(script.TokensSha, new LearnScriptEntry(
            row.Word, row.Fold, row.Indices, spellings, source, 0, Array.Empty<double>(),
            script.ModelPin, resolved, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Example: "Paris" is a name, but "NASA" is not because it has no lowercase letter after the
    /// first, and "x" is not because it has nothing after the first letter.
    /// </summary>
    static bool IsName(string? token) => !string.IsNullOrEmpty(token) && char.IsUpper(token[0]) && token.Skip(1).Any(char.IsLower);
}
