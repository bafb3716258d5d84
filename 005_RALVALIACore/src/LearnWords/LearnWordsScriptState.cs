using System.Text.Json;

namespace RALVALIA.Core.LearnWords;

/// <summary>
/// One learned word in the Learn Words sheet: the literal word, its take
/// indices (1-based, per fold), the spellings noted once per fold, the
/// catalogue source when the compiled-in catalogue supplied it, and the
/// measured cost — takes and seconds.
/// </summary>
public sealed record LearnScriptEntry(
    string Word,
    string Fold,
    IReadOnlyList<int> Indices,
    IReadOnlyList<string> Spellings,
    string Source,
    int Takes,
    [property: System.Text.Json.Serialization.JsonPropertyName("takeS")] IReadOnlyList<double> TakeSeconds,
    string ModelPin,
    bool CommonWord,
    DateTimeOffset At);

/// <summary>
/// The Learn Words transport state: the saved word sheet plus the words the
/// user dismissed.
/// </summary>
public sealed record LearnWordsScriptState(
    string Schema,
    IReadOnlyList<string> Dismissed,
    IReadOnlyList<LearnScriptEntry> Entries)
{
    /// <summary>JSON schema discriminator.</summary>
    public const string SchemaName = "ralvalia-f28-learn-v1";

    /// <summary>
    /// Expression-bodied, so each read builds a new instance; callers never share one. It carries
    /// the current SchemaName, and both lists are empty arrays rather than null, so callers can
    /// enumerate Dismissed and Entries with no null check.
    /// </summary>
    public static LearnWordsScriptState Empty =>
        new(SchemaName, Array.Empty<string>(), Array.Empty<LearnScriptEntry>());
}
